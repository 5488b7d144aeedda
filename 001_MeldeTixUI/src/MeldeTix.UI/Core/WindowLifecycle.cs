using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Central place for sizing, placing, closing and remembering windows.
/// </summary>
public static class WindowLifecycle
{
    /// <summary>Runs before the UI closes: writes the project file from memory.</summary>
    public static Func<Task>? SaveOnCloseCallback { get; set; }

    /// <summary>
    /// Releases resources the OS points at the process — the tray icon above
    /// all, since a left-over tray bitmap surfaces as
    /// HRESULT_FROM_WIN32(ERROR_TIMEOUT) out of Shell_NotifyIcon on exit.
    /// </summary>
    public static Func<Task>? CleanupOnCloseCallback { get; set; }

    /// <summary>
    /// Counts as dirty only while SaveOnCloseCallback is also set. A null callback means there is
    /// nothing to save.
    /// </summary>
    public static Func<bool>? HasUnsavedChangesCallback { get; set; }

    /// <summary>
    /// Hook for the welcome screen: runs in <see cref="AttachTo"/>'s Loaded
    /// handler.
    /// </summary>
    public static Func<Window, Task>? StartupSheetsCallback { get; set; }

    /// <summary>Closes the main window through the save/close flow, so every caller gets asked about unsaved changes.</summary>
    public static Task<bool> CloseMainWindowAsync(Func<bool>? beforeClose = null)
    {
        // With no desktop lifetime or no main window there is nothing to close, so this reports
        // false.
        if (Application.Current?.ApplicationLifetime
            is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is not { } window)
            return Task.FromResult(false);
        // Not attached (tests): no Closing handler runs, so ask and close here.
        if (!Attached.TryGetValue(window, out _))
        {
            if (beforeClose != null && !beforeClose())
                return Task.FromResult(false);
            window.Close();
            return Task.FromResult(true);
        }
        // Concurrent callers share the pending outcome. A later caller's beforeClose is never run.
        if (_closeRequest != null)
            return _closeRequest.Outcome.Task;
        // Async continuations keep the requester from resuming inline inside the Closing handler
        // when EndCloseRequest completes the task.
        CloseRequest request = new(beforeClose, new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously));
        _closeRequest = request;
        window.Close();
        return request.Outcome.Task;
    }

    /// <summary>
    /// Ends a close request requested by <see cref="CloseMainWindowAsync"/>;
    /// <paramref name="closed"/> tells the requester whether we really left.
    /// </summary>
    private static void EndCloseRequest(CloseRequest? request, bool closed)
    {
        if (request == null)
            return;
        // Clears the field only if it still holds this request, so ending a stale request cannot
        // drop a newer one. TrySetResult makes a second end a no-op.
        if (_closeRequest == request)
            _closeRequest = null;
        request.Outcome.TrySetResult(closed);
    }
    // Bounds final shutdown: some code paths still spawn/block a restrained amount
    // of work, so the process is killed safely if every managed teardown path is
    // gone. The project is already saved, so this cannot lose data.
    private const int ShutdownWatchdogSeconds = 8;

    private static void StartShutdownWatchdog()
    {
        // Fire-and-forget; nothing awaits it. If the process exits normally first, the timer dies
        // with it. Exit code 0 is reported even when the watchdog fires.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(ShutdownWatchdogSeconds));
            // Logging is wrapped so a failing logger cannot stop the forced exit.
            try { AppLogger.Log($"[{nameof(WindowLifecycle)}] afsluiten hing na {ShutdownWatchdogSeconds}s; proces geforceerd beëindigd."); }
            catch { }
            Environment.Exit(0);
        });
    }

    /// <summary>Save before closing.</summary>
    private static async Task SaveBeforeClosingAsync()
    {
        // A readable toast instead of a cryptic status badge.
        ToastHandle? pending = null;
        try
        {
            pending = MeldeTixApp.ToastManager.CreateToast("Saving before closing")
                .ShowLoading(Notification.Loading);
            // Give the toast one frame to draw before the save blocks the thread.
            await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
        }
        catch { }
        // A null callback saves nothing and counts as success.
        try { await (SaveOnCloseCallback?.Invoke() ?? Task.CompletedTask); }
        catch (Exception ex)
        {
            // A failed save must not block closing, but the user decides whether to leave.
            try { pending?.Dismiss(); } catch { }
            pending = null;
            try { AppLogger.Log($"[{nameof(WindowLifecycle)}] saving before close failed: {ex}"); }
            catch { }
            // Declining throws OperationCanceledException, which both callers turn into
            // EndCloseRequest(request, false).
            if (!await DialogService.Instance.ConfirmDestructiveAsync(
                    title: "Saving failed",
                    message: $"Your changes could not be saved ({ex.Message}). Close without saving?",
                    confirmText: "Close Anyway",
                    cancelText: "Cancel"))
                throw new OperationCanceledException("Close cancelled after a failed save.", ex);
        }
        // Reached only on success or when the user chose to close anyway. The failure path has
        // already dismissed the toast and nulled it.
        try { pending?.Dismiss(); } catch { }
    }

    private sealed record CloseRequest(
        Func<bool>? BeforeClose,
        TaskCompletionSource<bool> Outcome);

    private static CloseRequest? _closeRequest;

    // Every main window needs its own guard: otherwise only the first closing
    // one would be covered by the confirmation.
    private static readonly ConditionalWeakTable<Window, object> Attached = new();

    // Save firsts, then each check: a check sees the saved state.
    public static IList<Func<Task<bool>>> CloseChecks { get; } = [];

    // Read-and-restart in one call keeps the per-phase timing lines short.
    private static long TakeLap(ref Stopwatch clock)
    {
        // For example, 120 ms on the clock returns 120 and the clock starts again from 0.
        long elapsed = clock.ElapsedMilliseconds;
        clock.Restart();
        return elapsed;
    }

    public static void AttachTo(Window window)
    {
        string windowName = window.GetType().Name;
        if (PreferencesService.Preferences.RememberWindowPositions)
            WindowPositionService.LoadWindowPosition(window, windowName);
        // The main window cancels its own first close (inside the handler
        // itself) so it can save and confirm first; idempotent main windows all
        // share the one guarded close path below.
        Attached.AddOrUpdate(window, new object());
        // One flag per attached window. The handler's own window.Close() at the end raises Closing
        // again, and this flag lets that second pass through instead of cancelling it.
        bool mainCloseHandled = false;
        window.Closing += async (_, args) =>
        {
            if (Application.Current?.ApplicationLifetime
                    is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow != window)
            {
                // Secondary windows (report, tutorial, ...) close on their own.
                if (PreferencesService.Preferences.RememberWindowPositions)
                    WindowPositionService.SaveWindowPosition(window, windowName);
                return;
            }
            if (mainCloseHandled)
                return;
            // Must be set before the first await. The event returns to its raiser at that await,
            // so a cancel set later would come too late.
            args.Cancel = true;
            Stopwatch closeClock = Stopwatch.StartNew();
            // Null for a manual close; set by CloseMainWindowAsync.
            CloseRequest? request = _closeRequest;
            UserPreferences prefs = PreferencesService.Preferences;
            bool dirty = HasUnsavedChangesCallback?.Invoke() == true
                && SaveOnCloseCallback != null;
            if (dirty && !prefs.AutoSaveOnClose)
            {
                // Three-way: the old OK/Cancel made "no" and "cancel" identical.
                SaveChangesResult answer = await DialogService.Instance.SaveChangesAsync(
                    title: "Save changes before closing?",
                    message: "You have unsaved changes. Save them before the app closes?",
                    saveText: "Save",
                    discardText: "Don't Save",
                    cancelText: "Cancel");
                if (answer == SaveChangesResult.Cancel)
                {
                    EndCloseRequest(request, false);
                    return;
                }
                if (answer == SaveChangesResult.Save)
                {
                    try { await SaveBeforeClosingAsync(); }
                    catch (OperationCanceledException) { EndCloseRequest(request, false); return; }
                }
            }
            else
            {
                // A scripted close has no asking user, so it skips the
                // confirmation the prompt below would otherwise hang on.
                if (prefs.ConfirmExit && request == null)
                {
                    // Declining here ends no request, because this branch only runs when request
                    // is null.
                    if (!await DialogService.Instance.ConfirmDestructiveAsync(
                            title: "Quit application?",
                            message: "Are you sure you want to close the application?",
                            confirmText: "Quit",
                            cancelText: "Cancel"))
                        return;
                }
                // Auto-save on close: once the user has agreed to leaving, they
                // expect the result to be on disk, not to have to answer a third
                // dialog asking if they would like to keep their work.
                if (dirty && prefs.AutoSaveOnClose)
                {
                    try { await SaveBeforeClosingAsync(); }
                    catch (OperationCanceledException) { EndCloseRequest(request, false); return; }
                }
            }
            // The dialogs above run until the user answers, which can be any
            // length of time, so the teardown timing starts only here.
            closeClock.Restart();
            // The checks run in order against a snapshot, so a check that edits CloseChecks cannot
            // break the loop. The first false stops the close.
            foreach (Func<Task<bool>> check in CloseChecks.ToList())
            {
                // One check that throws must not turn a successful save into an
                // app that cannot be closed at all.
                bool ready;
                try { ready = await check(); }
                catch { ready = true; }
                if (!ready)
                {
                    EndCloseRequest(request, false);
                    return;
                }
            }
            // A launcher choosing a project between windows: the window dies in
            // the same breath, so the answer may not be asked afterwards — it is
            // not there any more. False, or a throwing callback, is the "aborted" signal.
            if (request?.BeforeClose is { } beforeClose)
            {
                bool proceed;
                try { proceed = beforeClose(); }
                catch { proceed = false; }
                if (!proceed)
                {
                    EndCloseRequest(request, false);
                    return;
                }
            }
            // Close the app's other windows (report, tutorial, ...) before
            // tearing down the main one: a secondary window left open keeps the
            // process alive because it no longer sees the main window close.
            long checksMs = TakeLap(ref closeClock);
            FpWindow.CloseAllSecondaryWindows();
            long windowsMs = TakeLap(ref closeClock);
            // Resources the OS points at the process have to go before Exit —
            // the tray icon first — or they surface as
            // Shell_NotifyIconGetRect(ERROR_TIMEOUT) seconds later.
            if (CleanupOnCloseCallback != null)
                try { await CleanupOnCloseCallback(); }
                catch { }
            // Logs three laps, for example "checks 40 ms, other windows 12 ms, cleanup 300 ms",
            // all measured after the dialogs.
            AppLogger.Log(
                $"[CLOSE] checks {checksMs} ms, other windows {windowsMs} ms, cleanup {TakeLap(ref closeClock)} ms");
            if (prefs.RememberWindowPositions)
            {
                // Other windows first: closing the main one may take the process
                // down before they would otherwise get saved.
                FpWindow.SaveAllOpenWindowPositions();
                WindowPositionService.SaveWindowPosition(window, windowName);
            }
            // Set before Close so the re-raised Closing is let through.
            mainCloseHandled = true;
            // The requester is told true before the window is actually closed; its continuation
            // runs asynchronously.
            EndCloseRequest(request, true);
            window.Close();
            // Final guarantee even off the CloseAllSecondaryWindows path: a wedged native/SSH
            // call can keep the process alive after Window.Close(), so a watchdog force-exits it.
            StartShutdownWatchdog();
        };
        // Runs for every attached window. In beta the fixed beta colors replace the chosen theme
        // mode, matching HideWhenBeta on ThemeMode.
        if (AppInfo.IsBeta)
            ThemeApplier.ApplyBetaColors();
        else
            ThemeApplier.ApplyThemeMode();
        // The callback is captured at attach time, so assigning StartupSheetsCallback later does
        // not affect windows that are already attached.
        if (StartupSheetsCallback is { } callback)
            window.Loaded += async (_, _) =>
            {
                await callback(window);
            };
    }
}
