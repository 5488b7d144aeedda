using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MeldeTix.UI.Tracking;
using System.Xml;
using System.Xml.Linq;

namespace MeldeTix.UI.Core.Updates;

public static class UpdateService
{
    /// <summary>Product id passed to Initialize.</summary>
    public static string ProductId => _productId;
    private static string? _apiBaseUrl;
    private static bool _isBeta;
    private static string _productId = "";
    private static bool _initialized;

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Case-insensitive matching applies on top of the JsonPropertyName names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private const string InstallerProductId = "Installer";

    /// <summary>
    /// At most one CheckAsync request per this window, so pages calling
    /// it freely (e.g. navigating to the About tab) stay server-silent
    /// between checks.
    /// </summary>
    public static readonly TimeSpan CheckCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Startup check honours this preference; default on.</summary>
    public const string CheckOnStartupKey = "updates.checkOnStartup";

    /// <summary>
    /// A new startup check at most this often (hours); launches inside
    /// the window just re-apply the cached result.
    /// </summary>
    public static double StartupRecheckHours { get; set; } = 24;

    public static UpdateCheckResult Status { get; private set; } = UpdateCheckResult.NotChecked;
    public static UpdateInfo? AppUpdate { get; private set; }
    /// <summary>Latest installer build reported by the server, or null.</summary>
    public static UpdateInfo? InstallerUpdate { get; private set; }

    /// <summary>
    /// True when no installer is on disk and the cached check offers one
    /// to download. A page showing cached results uses this to offer
    /// fetching it. Applies even with no app update available.
    /// </summary>
    public static bool InstallerNeedsDownload =>
        _initialized && ShouldDownloadInstaller(File.Exists(AppPaths.InstallerExePath), InstallerUpdate);

    /// <summary>
    /// Downloads only when nothing is on disk; an existing installer is
    /// left alone, inside an installed app another copy is harmless and
    /// re-downloading would overwrite what the tray points at.
    /// </summary>
    internal static bool ShouldDownloadInstaller(bool installerPresent, UpdateInfo? latest)
    {
        // An existing installer is never replaced here, even when the server lists a newer build.
        if (installerPresent) return false;
        return !string.IsNullOrWhiteSpace(latest?.DownloadUrl);
    }

    /// <summary>
    /// Ticks at most once per window; app restarts keep it.
    /// </summary>
    public static DateTime? LastCheckedAt { get; private set; }

    /// <summary>
    /// Call once, with the host's (internal/public) API base URL, product
    /// id, and whether this is a beta build. Must be called before any
    /// update check runs.
    /// </summary>
    public static void Initialize(string apiBaseUrl, string productId, bool isBeta)
    {
        _apiBaseUrl = apiBaseUrl;
        _productId = productId;
        _isBeta = isBeta;
        // A second Initialize replaces all settings and re-seeds from the cache if it matches.
        _initialized = true;

        // Seed from the last check (restart within the window -> no
        // server call, status restored).
        var cached = AppDataStore.Data.UpdateCheck;
        // A cache is reused only for the same product and channel. After switching between beta
        // and release, the first check goes to the server.
        if (cached != null && cached.ProductId == _productId && cached.Channel == Channel)
            Apply(cached.App, cached.Installer, cached.CheckedAtUtc);
    }

    /// <summary>
    /// The channel goes into both the request and the cache key.
    /// </summary>
    private static string Channel => _isBeta ? "beta" : "release";

    /// <summary>
    /// Queries the Processor for this product and the installer and
    /// updates Status / AppUpdate / InstallerUpdate. Safe to call
    /// repeatedly.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // LastCheckedAt is untouched here, so the cooldown does not start without a real request.
        if (!_initialized || string.IsNullOrWhiteSpace(_apiBaseUrl))
        {
            Status = UpdateCheckResult.Error;
            return Status;
        }

        // A recent check is shown as-is; a recorded failure is retried
        // rather than re-applying the error.
        if (LastCheckedAt is { } last && Status != UpdateCheckResult.Error && DateTime.UtcNow - last < CheckCooldown)
            return Status;

        // Any exception, including cancellation, ends in Error below. That way Checking does not
        // outlive the call, and the next call skips the cooldown and retries.
        Status = UpdateCheckResult.Checking;
        try
        {
            var payload = JsonSerializer.Serialize(
                new
                {
                    productIds = new[] { _productId, InstallerProductId },
                    platform = GetPlatformKey(),
                    channel = Channel,
                });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");

            var response = await Http.PostAsync($"{_apiBaseUrl}/getProducts", content, ct);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct);

            var (latestApp, latestInstaller) = MapGetProductsResponse(json, _productId);
            var checkedAt = DateTime.UtcNow;
            Apply(latestApp, latestInstaller, checkedAt);
            // Only successful checks are persisted. A failure leaves the previous cache on disk
            // for the next launch.
            Remember(latestApp, latestInstaller, checkedAt);

            return Status;
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[UPDATE] Check failed: {ex.Message}");
            Status = UpdateCheckResult.Error;
            return Status;
        }
    }

    /// <summary>
    /// Startup check, honouring the preference and the recheck interval.
    /// Returns the available app update's version, or null when there is
    /// none or the check is off or failed.
    /// </summary>
    public static async Task<string?> RunStartupCheckAsync()
    {
        try
        {
            // The preference defaults to true when it was never set.
            if (!PreferencesService.Preferences.Get(CheckOnStartupKey, true))
                return null;

            // Past the interval, ask the server; inside it, the cached
            // result (already applied by Initialize) stands.
            if (ShouldCheckServer(LastCheckedAt, DateTime.UtcNow, StartupRecheckHours))
                await CheckAsync();

            // A failed server check does not clear AppUpdate, so the version from the last
            // successful Apply is still returned.
            return AppUpdate?.Version;
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[UPDATE] Startup check failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Whether a new server check may run, judged from the last check's
    /// tick. Never throws.
    /// </summary>
    private static bool ShouldCheckServer(DateTime? lastCheck, DateTime nowUtc, double intervalHours)
    {
        if (lastCheck is not { } last)
            return true;
        // An interval of zero or less always allows a check. A last tick later than now gives a
        // negative span, so no check runs until the interval has passed after that tick.
        return nowUtc - last >= TimeSpan.FromHours(intervalHours);
    }

    /// <summary>
    /// Records a check result: the product update is cleared when it's
    /// not actually newer than the version running.
    /// </summary>
    private static void Apply(UpdateInfo? latestApp, UpdateInfo? latestInstaller, DateTime checkedAtUtc)
    {
        // AppUpdate is re-judged against the running version on every Apply, including cached
        // results, so a cached offer drops out once that version is installed. A null AppVersion
        // becomes "", and IsNewerVersion returns true for any non-blank remote version.
        AppUpdate = latestApp is not null && IsNewerVersion(AppInfo.AppVersion ?? "", latestApp.Version) ? latestApp : null;
        InstallerUpdate = latestInstaller;
        LastCheckedAt = checkedAtUtc;
        // Installer availability never affects Status; only the app update does.
        Status = AppUpdate is not null ? UpdateCheckResult.UpdateAvailable : UpdateCheckResult.UpToDate;
    }

    private static void Remember(UpdateInfo? latestApp, UpdateInfo? latestInstaller, DateTime checkedAtUtc)
    {
        AppDataStore.Data.UpdateCheck = new UpdateCheckCache
        {
            ProductId = _productId,
            Channel = Channel,
            CheckedAtUtc = checkedAtUtc,
            App = latestApp,
            Installer = latestInstaller,
        };
        AppDataStore.Save();
    }

    /// <summary>
    /// True when the remote version is strictly newer than the current one.
    /// </summary>
    public static bool IsNewerVersion(string current, string remote)
    {
        if (string.IsNullOrWhiteSpace(remote)) return false;
        // An unreadable installed version loses to any presented one, so a
        // missing installer is always reported as updatable.
        if (string.IsNullOrWhiteSpace(current)) return true;

        var cur = Normalize(current);
        var rem = Normalize(remote);

        // Version.TryParse needs two to four numeric parts, so "7" or "1.x" on either side gives
        // false. A missing part sorts below zero: remote "1.2.0" counts as newer than current
        // "1.2".
        return Version.TryParse(cur, out var curV) &&
               Version.TryParse(rem, out var remV) &&
               remV > curV;
    }

    private static string Normalize(string version)
    {
        // Strip a leading "v" and any pre-release suffix like "-beta".
        var normalized = version.Trim();
        if (normalized.StartsWith('v') || normalized.StartsWith('V'))
            normalized = normalized[1..];

        var dash = normalized.IndexOf('-');
        // Only a dash after the first character cuts the suffix, e.g. "v2.0.1-beta.3" becomes
        // "2.0.1". So a pre-release and its release compare equal, and neither counts as newer
        // than the other.
        return dash > 0 ? normalized[..dash] : normalized;
    }

    /// <summary>
    /// The currently installed installer build (platform binary version),
    /// or null when missing/unreadable. Always from the file at call time.
    /// Windows reads the embedded FileVersion; macOS reads the .app's
    /// Info.plist.
    /// </summary>
    public static string? GetInstalledInstallerVersion()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                return ReadBundleVersion(Path.Combine(AppPaths.InstallerBundlePath, "Contents", "Info.plist"));
            var path = AppPaths.InstallerExePath;
            // Platforms other than Windows and macOS always get null.
            if (!OperatingSystem.IsWindows() || !File.Exists(path))
                return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // FileVersion is preferred; ProductVersion is used only when FileVersion is null.
            var version = info.FileVersion ?? info.ProductVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Version string inside an .app's Info.plist, or null when
    // absent/binary/unreadable.
    internal static string? ReadBundleVersion(string infoPlistPath)
    {
        if (!File.Exists(infoPlistPath)) return null;
        try
        {
            // Binary plists start with "bplist" - they are not parsed.
            using (var stream = File.OpenRead(infoPlistPath))
            {
                var head = new byte[6];
                // A file shorter than six bytes is not taken as binary and goes on to the XML
                // parse.
                if (stream.Read(head, 0, head.Length) == head.Length
                    && Encoding.ASCII.GetString(head) == "bplist")
                    return null;
            }
            // Info.plist files carry a DOCTYPE, and XmlReader rejects DTDs by default, so Ignore
            // is what lets them load at all; with no resolver, nothing outside the file is
            // fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using var reader = XmlReader.Create(infoPlistPath, settings);
            var dict = XDocument.Load(reader).Root?.Element("dict");
            if (dict is null) return null;
            // The short version is preferred; CFBundleVersion is the fallback.
            return FromKey("CFBundleShortVersionString", dict) ?? FromKey("CFBundleVersion", dict);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            return null;
        }
    }

    private static string? FromKey(string key, XElement dict)
    {
        // The first matching key wins. A value that is not a <string> element yields null, so the
        // caller falls back to the next key.
        var keyElement = dict.Elements("key").FirstOrDefault(k => k.Value == key);
        // The value is the next sibling element; take the first element
        // (not the first node) and trim it.
        var value = keyElement?.ElementsAfterSelf().FirstOrDefault();
        var text = value?.Name == "string" ? value.Value.Trim() : null;
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Downloads the newest installer build to the data directory.
    /// Reports percent (0-100) via progress. Returns true on success.
    /// </summary>
    public static async Task<bool> DownloadInstallerAsync(
        IProgress<int>? progress = null, CancellationToken ct = default)
        => await DownloadInstallerCoreAsync(progress, ct) == InstallerDownload.Ok;

    /// <summary>
    /// Unverified is kept apart from Failed so callers can return VerificationFailed.
    /// </summary>
    private enum InstallerDownload { Ok, Failed, Unverified }

    private static async Task<InstallerDownload> DownloadInstallerCoreAsync(
        IProgress<int>? progress, CancellationToken ct)
    {
        var update = InstallerUpdate;
        if (update is not { DownloadUrl: { } url } || string.IsNullOrWhiteSpace(url))
            return InstallerDownload.Failed;

        // Nothing is swapped until the manifest verifies - a failed check must
        // never replace the installer the app points at.
        BuildManifest manifest;
        try
        {
            // Verification happens before any bytes are fetched. A manifest that doesn't match
            // this installer id and version stops the download with nothing written.
            manifest = UpdateManifest.Verify(
                update.SignedManifest, InstallerProductId, update.Version);
        }
        catch (UpdateVerificationException ex)
        {
            ReportUnverifiedInstaller(ex, update.Version);
            return InstallerDownload.Unverified;
        }

        // The URL path is unescaped before the extension test, and the query string is not
        // considered. A URL that isn't absolute is treated as a non-dmg file.
        var isDmg = Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
            Uri.UnescapeDataString(parsed.AbsolutePath).EndsWith(".dmg", StringComparison.OrdinalIgnoreCase);

        try
        {
            Directory.CreateDirectory(AppPaths.InstallerFolder);
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // When the server sends no length, no intermediate progress is reported; only the
            // final 100 arrives. Example: 5,000,000 of 20,000,000 bytes reports 25. The product is
            // computed in long.
            var totalBytes = response.Content.Headers.ContentLength ?? -1L;
            var downloaded = 0L;
            // dmg images live in the temp directory until extracted - only
            // the finished app is kept.
            var downloadPath = isDmg
                ? Path.Combine(Path.GetTempPath(), $"fp-installer-{Guid.NewGuid():N}.dmg")
                : AppPaths.InstallerExePath + ".tmp";

            // Both streams are disposed at the end of this block, so the file is complete and
            // closed before VerifyFile hashes it and before it is moved or attached.
            await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                var buffer = new byte[8192];
                int read;
                while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    downloaded += read;
                    if (totalBytes > 0)
                        progress?.Report((int)(downloaded * 100 / totalBytes));
                }
            }

            // The file on disk must be exactly the file that was signed - this
            // runs before the download is ever executed (isDmg hdiutil attach).
            UpdateManifest.VerifyFile(manifest, downloadPath);

            if (isDmg)
            {
                await Task.Run(() => ExtractInstallerFromDmg(downloadPath), ct);
                File.Delete(downloadPath);
            }
            else
            {
                // Sets mode 755 so the moved file can be executed; Windows has no such bits.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(downloadPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                                     | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                                     | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                // File.Move without overwrite throws when the target exists, hence the delete
                // first.
                if (File.Exists(AppPaths.InstallerExePath))
                    File.Delete(AppPaths.InstallerExePath);
                File.Move(downloadPath, AppPaths.InstallerExePath);
            }
            progress?.Report(100);
            return InstallerDownload.Ok;
        }
        catch (UpdateVerificationException ex)
        {
            ReportUnverifiedInstaller(ex, update.Version);
            return InstallerDownload.Unverified;
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[UPDATE] Installer download failed: {ex.Message}");
            CrashReporter.SendOperationFailureAsync("installer-download", ex, new Dictionary<string, object?>
            {
                ["step"] = "download-installer",
                ["url"] = url,
            });
            return InstallerDownload.Failed;
        }
    }

    // A manifest that doesn't verify isn't an outage - it's either an attack
    // or a signing/wire-format mismatch that would otherwise be invisible. So
    // it's reported; the download still stays off the disk.
    private static void ReportUnverifiedInstaller(UpdateVerificationException ex, string version)
    {
        AppLogger.Log($"[UPDATE] Installer download not verified: {ex.Message}");
        CrashReporter.SendOperationFailureAsync("installer-download", ex, new Dictionary<string, object?>
        {
            ["step"] = "verify",
            ["version"] = version,
            ["platform"] = UpdateManifest.CurrentPlatform,
        });
    }

    // Pulls the installer .app out of an attached image into the
    // bundle folder, replacing any previous copy only after the new one
    // extracted fully.
    private static void ExtractInstallerFromDmg(string dmgPath)
    {
        // A fresh GUID folder per call avoids colliding with an earlier mount point.
        var mountPoint = Path.Combine(Path.GetTempPath(), $"fp-installer-{Guid.NewGuid():N}");
        Directory.CreateDirectory(mountPoint);
        // -nobrowse keeps the volume out of Finder, and -readonly keeps the image unchanged while
        // it is copied.
        RunTool("hdiutil", $"attach \"{dmgPath}\" -nobrowse -readonly -mountpoint \"{mountPoint}\"", throwOnError: true);
        try
        {
            var sourceApp = Directory.GetDirectories(mountPoint, "*.app").FirstOrDefault()
                            ?? throw new FileNotFoundException("No .app found in the installer image.");

            var target = AppPaths.InstallerBundlePath;
            var staging = target + ".new";
            // A leftover staging folder from an interrupted run is removed first, so its files
            // cannot mix into the new copy.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);

            // ditto preserves symlinks, the executable bit and metadata.
            RunTool("ditto", $"\"{sourceApp}\" \"{staging}\"", throwOnError: true);

            // The old bundle is deleted only after ditto succeeded; if ditto throws, the previous
            // bundle stays in place.
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(staging, target);
        }
        finally
        {
            RunTool("hdiutil", $"detach \"{mountPoint}\" -quiet", throwOnError: false);
            // The delete is not recursive. If the detach did not take effect, the folder is not
            // empty, and the IOException is ignored.
            try { Directory.Delete(mountPoint); } catch (IOException) { }
        }
    }

    private static void RunTool(string file, string arguments, bool throwOnError)
    {
        var psi = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };
        using var proc = Process.Start(psi);
        if (proc is null)
        {
            if (throwOnError) throw new InvalidOperationException($"{file} could not be started.");
            return;
        }
        // Reading stderr before WaitForExit avoids a pipe-buffer deadlock.
        var err = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        // With throwOnError false, a non-zero exit is ignored.
        if (proc.ExitCode != 0 && throwOnError)
            throw new InvalidOperationException($"{file} failed ({proc.ExitCode}): {err.Trim()}");
    }

    /// <summary>
    /// Downloads the latest installer build if needed, then launches it in
    /// update mode and shuts the running app down. Returns NoUpdate when
    /// no app update is known.
    /// </summary>
    public static async Task<UpdateInstallOutcome> InstallUpdateAsync()
    {
        if (AppUpdate is not { } update)
            return UpdateInstallOutcome.NoUpdate;

        var args = $"--install \"{AppInfo.AppName}\" --product-id \"{_productId}\" --version \"{update.Version}\"";
        return await LaunchInstallerAsync(args, operation: "app-update", version: update.Version);
    }

    /// <summary>
    /// True when an installer to run exists or can be downloaded - the
    /// modes that work from an installed copy are hidden otherwise.
    /// </summary>
    public static bool CanOpenInstaller =>
        _initialized && (File.Exists(AppPaths.InstallerExePath) || InstallerUpdate != null);

    /// <summary>
    /// Opens the installer in reinstall mode for this product. Fetches
    /// the installer first when none is on disk.
    /// </summary>
    public static Task<UpdateInstallOutcome> OpenInstallerForReinstallAsync()
    {
        var args = $"--reinstall \"{_productId}\"";
        return LaunchInstallerAsync(args, operation: "app-reinstall", version: AppInfo.AppVersion);
    }

    /// <summary>
    /// Opens the installer in switch mode, switching from the given product.
    /// </summary>
    public static Task<UpdateInstallOutcome> OpenInstallerForSwitchAsync(string productId)
    {
        var args = $"--switch-from \"{productId}\"";
        return LaunchInstallerAsync(args, operation: "app-switch", version: AppInfo.AppVersion);
    }

    // Shared by install/reinstall/switch: make sure the installer exists
    // (download if needed), launch it while the main window closes, and
    // report a failed launch.
    private static async Task<UpdateInstallOutcome> LaunchInstallerAsync(
        string arguments, string operation, string? version)
    {
        try
        {
            // First install / reinstall may need to fetch the installer.
            // verify-then-swap: a hash/signature mismatch leaves the old
            // file untouched.
            if (InstallerNeedsDownload)
            {
                // Ok falls through to the existence check below, like the no-download path.
                switch (await DownloadInstallerCoreAsync(progress: null, ct: CancellationToken.None))
                {
                    case InstallerDownload.Failed:
                        return UpdateInstallOutcome.InstallerDownloadFailed;
                    case InstallerDownload.Unverified:
                        return UpdateInstallOutcome.VerificationFailed;
                }
            }

            // This is reached when the download succeeded, or when no download was wanted because
            // there is no URL to fetch from.
            if (!File.Exists(AppPaths.InstallerExePath))
                return UpdateInstallOutcome.InstallerMissing;

            AppLogger.Log($"[UPDATE] Starting installer {GetInstalledInstallerVersion() ?? "(version unknown)"}");

            // Close the window first so the installer can replace the files;
            // a cancel keeps us running.
            Exception? startError = null;
            var closed = await WindowLifecycle.CloseMainWindowAsync(() =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = AppPaths.InstallerExePath,
                        Arguments = arguments,
                        UseShellExecute = true,
                    });
                    return true;
                }
                catch (Exception ex)
                {
                    // The exception is kept rather than rethrown inside the close callback. It is
                    // then reported below as Failed instead of surfacing as Cancelled.
                    startError = ex;
                    return false;
                }
            });
            // A failed start must surface rather than exit silently.
            if (startError is { } launchEx)
                return ReportLaunchFailure(launchEx, operation, version);
            // closed is false when the window close was cancelled. In that case the installer was
            // not started, because startError is null here.
            return closed ? UpdateInstallOutcome.Launched : UpdateInstallOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            return ReportLaunchFailure(ex, operation, version);
        }
    }

    private static UpdateInstallOutcome ReportLaunchFailure(Exception ex, string operation, string? version)
    {
        AppLogger.Log($"[UPDATE] Installer launch failed: {ex.Message}");
        CrashReporter.SendOperationFailureAsync(operation, ex, new Dictionary<string, object?>
        {
            ["step"] = "launch-installer",
            ["version"] = version,
        });
        return UpdateInstallOutcome.Failed;
    }

    private static (UpdateInfo? App, UpdateInfo? Installer) MapGetProductsResponse(
        string json, string productId)
    {
        UpdateInfo? app = null;
        UpdateInfo? installer = null;

        // A body of "null", or one with no products, leaves both null, which Apply records as
        // UpToDate.
        var dto = JsonSerializer.Deserialize<GetProductsResponse>(json, JsonOptions);
        if (dto?.Products is not null)
        {
            foreach (var product in dto.Products)
            {
                // A product with no releases yet reports no version.
                if (string.IsNullOrEmpty(product.LatestVersion)) continue;

                var info = ToUpdateInfo(product);
                // Duplicate entries for one product id keep the last one. If the product id equals
                // InstallerProductId, the entry goes to app only.
                if (product.ProductId == productId)
                    app = info;
                else if (product.ProductId == InstallerProductId)
                    installer = info;
            }
        }

        return (app, installer);
    }

    /// <summary>
    /// Version is never null; a missing LatestVersion becomes "".
    /// </summary>
    private static UpdateInfo ToUpdateInfo(GetProductsResponseProduct p) => new()
    {
        Version = p.LatestVersion ?? "",
        DownloadUrl = p.DownloadUrl,
        ReleaseNotes = p.ReleaseNotes,
        PublishedAt = p.PublishedAt,
        SignedManifest = p.SignedManifest,
    };

    private static string GetPlatformKey() => PlatformInfo.DownloadKey;

    private sealed class GetProductsResponse
    {
        [JsonPropertyName("products")] public List<GetProductsResponseProduct>? Products { get; set; }
    }

    private sealed class GetProductsResponseProduct
    {
        [JsonPropertyName("productId")]     public string ProductId { get; set; } = "";
        [JsonPropertyName("latestVersion")] public string? LatestVersion { get; set; }
        [JsonPropertyName("downloadUrl")]   public string? DownloadUrl { get; set; }
        [JsonPropertyName("releaseNotes")]     public string? ReleaseNotes { get; set; }
        [JsonPropertyName("publishedAt")]      public DateTime? PublishedAt { get; set; }
        [JsonPropertyName("signedManifest")]   public string? SignedManifest { get; set; }
    }
}
