using System.Diagnostics;
using System.Threading;
using Avalonia.Threading;
using MeldeTix.UI.Core;
using Microsoft.Diagnostics.Runtime;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// Records the UI stack while the UI thread is blocked, then again after it recovers.
///
/// A freeze leaves nothing behind: the screen stops, the log stops with it, and the person only says
/// "it froze" with no way to tell where. This watchdog captures the managed stack of the blocked UI
/// thread from a watchdog thread, three times over the freeze, and logs it next to the recovery.
/// </summary>
public static class HangWatchdog
{
    private static Thread _thread;
    private static int _uiManagedThreadId;
    private static long _lastPongTicks;
    private static int _pingPending;
    private const int TickMs = 1000;
    private const int MaxStackFrames = 60;
    private const int StackSamples = 3;

    private static string MarkerPath =>
        Path.Combine(AppPaths.LogFolder, "hang.marker");

    /// <summary>How long the UI thread must be unresponsive before the stack is recorded.</summary>
    public static TimeSpan HangThreshold { get; set; } = TimeSpan.FromSeconds(5);

    public static void Start()
    {
        if (_thread != null)
            return;

        // Start must be called on the UI thread. This id is the one looked up in the captured
        // stacks.
        _uiManagedThreadId = Environment.CurrentManagedThreadId;
        // The old marker is read before the watchdog thread exists, so a new hang cannot overwrite
        // it first.
        ReportPreviousSessionHang();
        Interlocked.Exchange(ref _lastPongTicks, Stopwatch.GetTimestamp());

        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "MeldeTix hang watchdog",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.Start();
    }

    private static void Run()
    {
        var inHang = false;
        var lastTick = Stopwatch.GetTimestamp();

        while (true)
        {
            Thread.Sleep(TickMs);

            var now = Stopwatch.GetTimestamp();
            // A long gap between ticks is the OS suspending this process (sleep, a minimized
            // window). The UI thread could not respond to anything then, and resuming must not read
            // as a hang.
            if (Stopwatch.GetElapsedTime(lastTick, now) > TimeSpan.FromSeconds(3))
            {
                Interlocked.Exchange(ref _lastPongTicks, now);
                Interlocked.Exchange(ref _pingPending, 0);
            }
            lastTick = now;

            // Only one ping is outstanding at a time. While the UI is blocked, no further
            // callbacks pile up in the dispatcher queue.
            if (Interlocked.CompareExchange(ref _pingPending, 1, 0) == 0)
            {
                try
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        Interlocked.Exchange(ref _lastPongTicks, Stopwatch.GetTimestamp());
                        Interlocked.Exchange(ref _pingPending, 0);
                    }, DispatcherPriority.Input);
                }
                catch
                {
                    return; // dispatcher gone: the application is shutting down
                }
            }

            // This is time since the last ping was handled. With a 1 s tick, a responsive UI stays
            // around 1 s or less.
            var blocked = Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastPongTicks), now);

            if (!inHang && blocked >= HangThreshold)
            {
                inHang = true;
                ReportHang(blocked);
                // Sampling takes about 0.8 s of sleeps plus up to three captures. Resetting
                // lastTick stops that time from reading as an OS suspension on the next tick. Such
                // a suspension would reset the pong time and fake a recovery.
                lastTick = Stopwatch.GetTimestamp();
            }
            else if (inHang && blocked < TimeSpan.FromSeconds(2))
            {
                inHang = false;
                AppLogger.Log("[Hang] UI thread is responding again.");
                // The marker outlives the session only if the app is closed while frozen. That is
                // what ReportPreviousSessionHang looks for.
                try { File.Delete(MarkerPath); } catch { /* best effort */ }
            }
        }
    }

    /// <summary>The freeze is handled in the log by people reading the thick log file.</summary>
    private static void ReportHang(TimeSpan blocked)
    {
        AppLogger.Log($"[Hang] UI thread not responding for {blocked.TotalSeconds:0} s " +
                      $"(since {DateTime.Now - blocked:HH:mm:ss}). {MemoryLine()}");

        var log = new System.Text.StringBuilder();
        string lastStack = null;
        for (var i = 1; i <= StackSamples; i++)
        {
            if (i > 1)
                Thread.Sleep(TimeSpan.FromMilliseconds(400));
            var stack = CaptureUiStack();
            lastStack = stack;
            log.Append($"[Hang] UI thread stack {i}/{StackSamples}:").AppendLine()
                .Append(stack).AppendLine();
        }
        AppLogger.Log(log.ToString().TrimEnd());

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            File.WriteAllText(MarkerPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{lastStack}");
        }
        catch
        {
            // marker is best effort; this can itself be caused by the freeze (disk on a stuck share)
        }
    }

    /// <summary>
    /// Managed stack of the UI thread.
    ///
    /// Windows: a snapshot (a dump taken with MiniDumpWithThreadInfo, without full memory), which
    /// avoids suspending the UI thread while a native call is in progress. It adds about half a second.
    ///
    /// macOS: live only. A snapshot of this process has been observed never returning there (the dump
    /// is written but the call never comes back), which would leave the marker file that the next
    /// launch reads as a fresh hang, and stops nothing since the watchdog runs on its own thread.
    /// The live read can suspend the thread in native code, so it is tried only when the snapshot
    /// produced nothing usable and only where it cannot hang the way the snapshot does.
    /// </summary>
    private static string CaptureUiStack()
    {
        if (OperatingSystem.IsMacOS())
            return CaptureUiStack(live: true);

        var snapshot = CaptureUiStack(live: false);
        // The caller relies on this prefix. Other messages, such as "UI thread not found", count
        // as usable and do not trigger the live read.
        if (!snapshot.StartsWith("(stack not available", StringComparison.Ordinal))
            return snapshot;

        var live = CaptureUiStack(live: true);
        return live != null && !live.StartsWith("(stack not available", StringComparison.Ordinal)
            ? "(live read, the snapshot failed)" + Environment.NewLine + live
            : snapshot;
    }

    private static string CaptureUiStack(bool live)
    {
        try
        {
            using DataTarget target = live
                ? DataTarget.AttachToProcess(Environment.ProcessId, suspend: false)
                : DataTarget.CreateSnapshotAndAttach(Environment.ProcessId);
            using var runtime = target.ClrVersions.FirstOrDefault()?.CreateRuntime();
            if (runtime == null)
                return "(no .NET runtime found in the snapshot)";

            var thread = runtime.Threads.FirstOrDefault(t => t.ManagedThreadId == _uiManagedThreadId);
            if (thread == null)
                return "(UI thread not found in the snapshot)";

            var sb = new System.Text.StringBuilder();
            var frames = 0;
            foreach (var frame in thread.EnumerateStackTrace())
            {
                var signature = frame.Method?.Signature ?? frame.FrameName;
                // Frames without a name are skipped and do not count toward the 60-frame limit.
                if (string.IsNullOrEmpty(signature))
                    continue;
                sb.Append("    at ").AppendLine(signature);
                if (++frames >= MaxStackFrames)
                {
                    sb.AppendLine("    ...");
                    break;
                }
            }
            return frames == 0 ? "(no managed frames: the UI thread is in native code)" : sb.ToString();
        }
        catch (Exception ex)
        {
            return $"(stack not available: {ex.GetType().Name}: {ex.Message})";
        }
    }

    /// <summary>
    /// Managed heap and GC time, for separating an out-of-memory freeze from a hang that is not
    /// memory: a frozen machine with a full page file looks the same as a deadlock from inside the
    /// app, and 4 GB of working set is not OOM for the managed heap by itself.
    /// </summary>
    private static string MemoryLine()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var gc = GC.GetGCMemoryInfo();
            // 1_048_576 bytes is one MB.
            return $"Memory: working set {process.WorkingSet64 / 1_048_576} MB, " +
                   $"managed heap {GC.GetTotalMemory(false) / 1_048_576} MB, " +
                   $"memory load {gc.MemoryLoadBytes * 100 / Math.Max(1L, gc.TotalAvailableMemoryBytes)} %, " +
                   $"GC pauses {GC.GetTotalPauseDuration().TotalSeconds:0.0} s total, " +
                   $"collections {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}.";
        }
        catch (Exception ex)
        {
            return $"(memory not available: {ex.Message})";
        }
    }

    /// <summary>
    /// A forced close while frozen leaves no trace otherwise (the log simply stops mid-session),
    /// which is the situation this whole mechanism exists for.
    /// </summary>
    private static void ReportPreviousSessionHang()
    {
        try
        {
            if (!File.Exists(MarkerPath))
                return;
            var recorded = File.ReadAllText(MarkerPath);
            AppLogger.Log("[Hang] The previous session froze and was closed while frozen. Recorded:" +
                          Environment.NewLine + recorded);
            File.Delete(MarkerPath);
        }
        catch
        {
            // best effort
        }
    }
}
