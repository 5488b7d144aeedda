using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Tracking;

/// <summary>What the crash reporter did with the last report, for the About page.</summary>
public sealed record AutoReport(DateTime At, bool Sent, bool LastSession);

/// <summary>
/// Sends automatic crash reports with the same queue mechanism as <see cref="BugReporter"/>.
///
/// A crash report cannot be sent while the app is dying, so "send top" would trust the network call
/// that always fails. Every crash is instead queued in &lt;c&gt;crashes.pending&lt;/c&gt;; the next launch
/// tries to send it and, when the network is still down, holds it until it can be sent.
///
/// Privacy: the email address the user typed in the bug reporter rides along so that reports of the
/// same crash can be joined per person without guessing: if it was ever typed into the app, it is
/// already volunteered. Hostnames, IPs and paths are redacted (<see cref="LogRedactor"/>), the log
/// is whatever the app already writes to disk, and a debugger being attached counts as
/// "no report": the person who launched it is the one watching, not the one who held the app.
/// Off switch: General settings, on the About page.
/// </summary>
public static class CrashReporter
{
    /// <summary>the queue never holds more than this many crashes; the oldest go first</summary>
    private const int MaxQueueSize = 50;

    public static string UserEmail { get; set; }

    private static string _appName = "Unknown";
    private static string _version = "Unknown";
    private static string _reportUrl;
    private static bool _initialized;

    public static bool IsInitialized => _initialized;

    /// <summary>
    /// Unindented output keeps each report on a single line, because JSON escapes newlines inside
    /// strings. The queue file depends on this: it stores one report per line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    private static readonly object ConsentLock = new();

    private static string _queuePath;
    private static readonly object QueueLock = new();

    private const string ConsentFileName = "crash-reports.json";
    private static bool? _automaticReports;

    /// <summary>
    /// Where the on/off setting lives.
    /// Deliberately its own file in the shared folder: path baking rewrites
    /// config/appsettings.json on every update (Builder.cs special-cases it), so anything
    /// stored there would be silently replaced by the build's defaults on the next update.
    /// </summary>
    internal static string ConsentPathOverride { get; set; }

    private static string ConsentPath =>
        ConsentPathOverride ?? Path.Combine(AppPaths.SharedFolder, ConsentFileName);

    /// <summary>Whether crash reports go out on their own. On by default, off for one key.</summary>
    public static bool AutomaticReportsEnabled
    {
        get
        {
            lock (ConsentLock)
            {
                // The file is read once and cached. Later edits to the file are seen only after
                // ResetConsentCache.
                return _automaticReports ??= ReadConsent();
            }
        }
        set
        {
            lock (ConsentLock)
            {
                // When the value does not change, nothing is written and the queue is left alone.
                if (_automaticReports == value)
                    return;
                _automaticReports = value;
                WriteConsent(value);
            }

            // This runs after ConsentLock is released, and only when reporting is switched off.
            if (!value)
                DeleteQueue(); // nothing held back may go out later
        }
    }

    private static bool ReadConsent()
    {
        try
        {
            if (!File.Exists(ConsentPath))
                return true;
            using var doc = JsonDocument.Parse(File.ReadAllText(ConsentPath));
            // Only a JSON literal false switches reporting off. A missing property, "false" as a
            // string, 0 or null all leave it on.
            return !doc.RootElement.TryGetProperty("automatic", out var value) ||
                   value.ValueKind != JsonValueKind.False;
        }
        catch
        {
            return true; // an unreadable setting does not switch the reporting off
        }
    }

    private static void WriteConsent(bool value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConsentPath)!);
            AtomicFile.WriteAllText(ConsentPath, JsonSerializer.Serialize(new { automatic = value }));
        }
        catch (Exception ex)
        {
            AppLogger.Log("[CRASH] Could not save the crash report setting: " + ex.Message);
        }
    }

    /// <summary>Re-reads the setting on the next use. Tests only.</summary>
    internal static void ResetConsentCache()
    {
        lock (ConsentLock)
        {
            _automaticReports = null;
        }
    }

    /// <summary>What the last automatic report did. Null until something has been reported.</summary>
    public static AutoReport LastAutoReport { get; private set; }

    /// <summary>
    /// Raised after <see cref="LastAutoReport"/> changed, on whatever thread reported the crash.
    /// The About page listens to it so the wording follows a crash that happens while it is open.
    /// </summary>
    public static event Action AutoReportChanged;

    private static void SetAutoReport(AutoReport report)
    {
        LastAutoReport = report;
        // Handlers run synchronously on the reporting thread, which may be a background thread.
        AutoReportChanged?.Invoke();
    }

    public static void Initialize(string reportUrl, string appName, string version) =>
        Initialize(reportUrl, appName, version, AppPaths.AppFolder);

    /// <summary>Path-injectable for tests; the queue sits next to the rest of the app data.</summary>
    internal static void Initialize(string reportUrl, string appName, string version, string queueFolder)
    {
        _reportUrl = reportUrl;
        _appName = appName;
        _version = version;
        _initialized = true;
        // Until Initialize has run, _queuePath is null. Enqueueing and flushing then do nothing,
        // and a flush reports success.
        _queuePath = Path.Combine(queueFolder, "crashes.pending");
    }

    public static async Task SendCrashAsync(Exception ex)
    {
        AppLogger.Log($"[CRASH] {ex.GetType().Name}: {ex.Message}");
        AppLogger.Log($"[CRASH] {ex}"); // full detail (inner exceptions, line numbers) for the log
        // The crash is logged before this check, so it reaches the log even when nothing is
        // reported.
        if (Debugger.IsAttached) // the person who launched it is watching, and the debugger already has it
            return;
        if (!AutomaticReportsEnabled) // off mid-run: a crash from now on is not sent or queued
            return;
        // The email is not a crash detail; it lets one person be told apart from another without guessing.
        var email = PreferencesService.Preferences.Get("bugreport.email", "");
        var payload = JsonSerializer.Serialize(new
        {
            kind = "crash",
            appName = _appName,
            version = _version,
            isBeta = AppInfo.IsBeta,
            os = GetOsDescription(),
            runtime = Environment.Version.ToString(),
            message = LogRedactor.Redact(ex.Message),
            exceptionType = ex.GetType().Name,
            stackTrace = LogRedactor.Redact(ex.ToString()),
            innerException = LogRedactor.Redact(ex.InnerException?.Message),
            email = string.IsNullOrWhiteSpace(email) ? null : email,
            log = LogRedactor.RedactLines(AppLogger.GetRecentLogs())
        }, JsonOptions);

        // Queue before trying: a crash report that dies with the connection is exactly what is not wanted.
        EnqueueCrash(payload);
        // True only when the whole queue emptied, older reports included. False can therefore mean
        // that an earlier report is still stuck while this one got out.
        var sent = await TryFlushQueueAsync();
        SetAutoReport(new AutoReport(DateTime.Now, sent, false));
    }

    public static async Task SendReportAsync(BugReportType type, string description,
        string email = null, bool notifyOnResolve = false)
    {
        // Sent directly, never queued, and not gated by AutomaticReportsEnabled. If the post
        // fails, the report is lost.
        await SendAsync(new
        {
            kind = type.ToString().ToLowerInvariant(),
            appName = _appName,
            version = _version,
            isBeta = AppInfo.IsBeta,
            os = GetOsDescription(),
            runtime = Environment.Version.ToString(),
            message = description,
            email = string.IsNullOrWhiteSpace(email) ? null : email,
            notifyOnResolve,
            log = type == BugReportType.FeatureRequest
                ? new List<string>()
                : LogRedactor.RedactLines(AppLogger.GetRecentLogs())
        });
    }

    /// <summary>
    /// Feeds a report from another module through the one queue, so an external caller (FixtureTorch)
    /// inherits the queueing, the on/off switch, and the flush this class already has.
    /// The caller builds the payload: its own app name, its own version, its own fields.
    /// </summary>
    public static async Task EnqueueExternalReportAsync(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
            return;
        if (!AutomaticReportsEnabled)
        {
            await TrySendJsonAsync(payloadJson); // reached only through the user-initiated bug reporter
            return;
        }
        // The external payload is queued exactly as given, without redaction, and LastAutoReport
        // is not updated.
        EnqueueCrash(payloadJson);
        await TryFlushQueueAsync();
    }

    /// <summary>
    /// Reports a failure the user otherwise only sees as a toast: work office or the NAS (open a file,
    /// send a report, save a log) failed, even though the app as a whole kept running.
    /// Same queue as a crash (send top, keep on no network, the oldest dropped past 50), but without
    /// assuming the app is dying, so the caller's own toast still shows.
    /// Repeats from one fault collapse into one report per session.
    /// </summary>
    public static async Task SendOperationFailureAsync(string operation, Exception ex,
        IReadOnlyDictionary<string, object> context = null, string appNameOverride = null, string versionOverride = null)
    {
        try
        {
            AppLogger.Log($"[FAIL] {operation}: {ex.GetType().Name}: {ex.Message}");

            lock (ReportedOperationFailures)
            {
                // Example signature: "open|System.IO.IOException|Access denied|item=3|job=7". This
                // dedup runs before the debugger and on/off checks, so a failure seen then still
                // counts as reported for the rest of the session.
                if (!ReportedOperationFailures.Add(OperationSignature(operation, ex, context)))
                {
                    AppLogger.Log($"[FAIL] {operation}: same failure already reported this session");
                    return;
                }
            }

            if (_queuePath == null)
                return;
            if (Debugger.IsAttached) // the person who launched it is watching, and the debugger already has it
                return;
            if (!AutomaticReportsEnabled) // off mid-run: nothing queued, nothing sent
                return;

            // The description and the email go through the same redaction as the crash log. The context
            // goes in as it is: it is code-supplied (job/item/path) and the path matters to locate the
            // fault; what worth redacting in it also gets the crash log's redaction.
            var description = LogRedactor.Redact(BuildOperationDescription(operation, context));
            var email = PreferencesService.Preferences.Get("bugreport.email", "");
            var payload = JsonSerializer.Serialize(new
            {
                kind = "crash",
                appName = appNameOverride ?? _appName,
                version = versionOverride ?? _version,
                isBeta = AppInfo.IsBeta,
                os = GetOsDescription(),
                runtime = Environment.Version.ToString(),

                // Whatever API said no, the .NET exception under it, and what the user saw. The log,
                // not this payload, holds the rest of the context (job, item, the recent app events).
                message = LogRedactor.Redact(ex.Message),
                exceptionType = ex.GetType().Name,
                stackTrace = LogRedactor.Redact(ex.StackTrace),
                innerException = LogRedactor.Redact(ex.InnerException?.Message),
                description,
                email = string.IsNullOrWhiteSpace(email) ? null : email,
                log = LogRedactor.RedactLines(AppLogger.GetRecentLogs())
            }, JsonOptions);

            EnqueueCrash(payload);
            var sent = await TryFlushQueueAsync();
            SetAutoReport(new AutoReport(DateTime.Now, sent, false));
        }
        catch (Exception reportEx)
        {
            // Every failure in reporting ends here, so the caller's own error handling and toast
            // are never disturbed.
            AppLogger.Log($"[FAIL] Could not report operation '{operation}': {reportEx.Message}");
        }
    }

    private static string OperationSignature(string operation,
        Exception ex, IReadOnlyDictionary<string, object> context)
    {
        // Keys are sorted ordinally, so the same context given in a different order gives the same
        // signature.
        var contextPart = context == null
            ? ""
            : string.Join("|", context
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Key}={kv.Value}"));
        return $"{operation}|{ex.GetType().FullName}|{ex.Message}|{contextPart}";
    }

    private static string BuildOperationDescription(string operation, IReadOnlyDictionary<string, object> context)
    {
        var sb = new StringBuilder();
        sb.Append("Operation '").Append(operation).Append("' failed.");
        if (context != null)
        {
            foreach (var kv in context)
            {
                // Context is listed in the dictionary's own order, not sorted. Null values appear
                // as "null".
                sb.Append('\n').Append(kv.Key).Append(": ").Append(kv.Value?.ToString() ?? "null");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Called once at startup, on the UI thread: if a crash is still waiting to be sent, say so.
    /// </summary>
    public static void NotifyIfCrashed()
    {
        // Returns at once. The flush and the toast follow after this method has returned.
        NotifyIfCrashedInternalAsync(); // fire-and-forget; UI is already ready
    }

    private static async Task NotifyIfCrashedInternalAsync()
    {
        if (_queuePath == null || !File.Exists(_queuePath))
            return;
        if (!AutomaticReportsEnabled) // off since it was queued: a pending report is discarded, not sent
        {
            DeleteQueue();
            return;
        }

        var sent = await TryFlushQueueAsync();
        // LastSession is true because the queued report came from an earlier run.
        SetAutoReport(new AutoReport(DateTime.Now, sent, true));

        var title = sent ? "Crash report sent" : "Crash report pending";
        var body = sent
            ? "Something went wrong last session. A report was sent automatically."
            : "Something went wrong last session. The report will be sent when you're online.";
        // The toast shows whether the report went out or is still pending.
        ToastBuilderExtensions.CreateToast(MeldeTixApp.ToastManager, title)
            .WithContent(body)
            .Track()
            .ShowWarning();
    }

    private static void EnqueueCrash(string json)
    {
        if (_queuePath == null)
            return;
        lock (QueueLock)
        {
            try
            {
                var lines = ReadQueue();
                lines.Add(json);
                // Keeps the newest 50. Example: 50 queued plus 1 new gives 51, so Skip(1) drops
                // the oldest.
                if (lines.Count > MaxQueueSize)
                    lines = lines.Skip(lines.Count - MaxQueueSize).ToList();
                // The read, trim and write all happen under QueueLock, so two crashes reported at
                // once cannot overwrite each other's lines.
                AtomicWrite(_queuePath, lines);
            }
            catch
            {
                // ignore — better to lose a crash than to crash again while reporting one
            }
        }
    }

    /// <returns>True when the queue is now empty (every report got out); false while crashes are still waiting.</returns>
    private static async Task<bool> TryFlushQueueAsync()
    {
        if (_queuePath == null)
            return true;

        List<string> snapshot;
        lock (QueueLock)
        {
            if (!File.Exists(_queuePath))
                return true;
            snapshot = ReadQueue();
        }

        if (snapshot.Count == 0)
        {
            // A file holding only blank lines is treated as an empty queue and removed.
            DeleteQueue();
            return true;
        }

        // Send without holding the lock: the network may be slow, especially while the app is dying.
        var failed = new List<string>();
        // Reports are sent one at a time, in queue order. Each can wait up to the 10 s client
        // timeout.
        foreach (var json in snapshot)
        {
            if (!await TrySendJsonAsync(json))
                failed.Add(json);
        }

        lock (QueueLock)
        {
            // Anything a concurrent caller queued while we were sending must survive, too.
            var remaining = ReadQueue();
            // Remove takes out only the first equal line, so two identical queued reports are
            // matched one for one. Lines that were queued during the send are not in the snapshot,
            // so they stay.
            foreach (var json in snapshot)
                remaining.Remove(json);
            // Failed reports go back in front of anything queued meanwhile, so the oldest still
            // come first and are the first dropped at the limit.
            remaining.InsertRange(0, failed);
            if (remaining.Count == 0)
            {
                DeleteQueue();
            }
            else
            {
                AtomicWrite(_queuePath, remaining);
            }
        }

        // An earlier report recorded as unsent becomes sent once any later flush empties the
        // queue. The change goes through SetAutoReport, so listeners hear about it.
        if (failed.Count == 0 && LastAutoReport is { Sent: false } pending)
            SetAutoReport(pending with { Sent = true });

        return failed.Count == 0;
    }

    private static List<string> ReadQueue()
    {
        if (_queuePath == null || !File.Exists(_queuePath))
            return new List<string>();
        try
        {
            return [..File.ReadAllLines(_queuePath).Where(l => !string.IsNullOrWhiteSpace(l))];
        }
        catch
        {
            return new List<string>();
        }
    }

    private static void DeleteQueue()
    {
        if (_queuePath == null)
            return;
        try
        {
            File.Delete(_queuePath);
        }
        catch
        {
            // ignore
        }
    }

    private static void AtomicWrite(string path, List<string> lines)
    {
        AtomicFile.WriteAllLines(path, lines, Encoding.UTF8);
    }

    private static async Task<bool> TrySendJsonAsync(string json)
    {
        if (!_initialized || string.IsNullOrWhiteSpace(_reportUrl))
            return false;
        // Returning false, rather than dropping the report, leaves it in the queue for the next
        // run without a debugger.
        if (Debugger.IsAttached)
            return false;

        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await client.PostAsync(_reportUrl, content);
            // Only a 2xx status counts. A 500 or a 404 keeps the report queued for another
            // attempt.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Sends one report to the configured URL. Silent on failure: never report the reporter erroring.
    private static async Task SendAsync(object payload)
    {
        if (!_initialized || string.IsNullOrWhiteSpace(_reportUrl))
            return;
        if (Debugger.IsAttached) // developers run from sources: their crashes are debug info, not reports
            return;
        try
        {
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            await client.PostAsync(_reportUrl, content);
        }
        catch
        {
            // Silent failure
        }
    }

    /// <summary>
    /// Entries are never removed, so the dedup lasts for the whole process lifetime.
    /// </summary>
    private static readonly HashSet<string> ReportedOperationFailures = new();

    private static string GetOsDescription()
    {
        var os = Environment.OSVersion.Version;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows 11 builds start at 22000. The major and minor version read 10.0 on both.
            var name = os.Build >= 22000 ? "Windows 11" : "Windows 10";
            return $"{name} ({os})";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return $"macOS {os.Major}.{os.Minor} ({os})";

        // Any platform that is neither Windows nor macOS is labelled Linux.
        return $"Linux {os}";
    }
}
