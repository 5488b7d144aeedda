using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

public static class AppBootstrap
{
    /// <summary>
    /// Re-entry guard. If logging or showing the toast throws back onto the dispatcher, the nested
    /// call returns at once instead of recursing.
    /// </summary>
    private static bool s_inUiError;

    public static void Initialize(
        string appName,
        bool singleInstance = true,
        string? websiteUrl = null,
        string? contactUrl = null,
        string? appVersion = null,
        bool isBeta = false,
        string? appIconUri = null,
        string[]? startupArgs = null,
        string? publisher = null,
        string? termsUrl = null)
    {
        if (string.IsNullOrWhiteSpace(appName))
            throw new ArgumentException("App name cannot be empty.", nameof(appName));

        AppInfo._appName            = appName;
        AppInfo._appVersion         = appVersion;
        AppInfo._isBeta             = isBeta;
        AppInfo._websiteUrl         = websiteUrl;
        AppInfo._contactUrl         = contactUrl;
        AppInfo._appIconUri         = appIconUri;
        AppInfo._publisher          = publisher;
        AppInfo._termsUrl           = termsUrl;
        AppInfo._startupArgs        = startupArgs;

        // Open project via project-icon: path as first argument
        if (startupArgs is { Length: > 0 })
        {
            // Only the first argument is looked at. The startup path is set only when it has the
            // .fpproj extension (any case) and the file exists.
            var first = startupArgs[0];
            if (!string.IsNullOrWhiteSpace(first) &&
                string.Equals(System.IO.Path.GetExtension(first), ".fpproj", StringComparison.OrdinalIgnoreCase) &&
                System.IO.File.Exists(first))
            {
                // Stored as a full path, so a path relative to the launch directory still resolves
                // later.
                AppInfo._startupProjectPath = System.IO.Path.GetFullPath(first);
            }
        }
        SingleInstanceGuard._singleInstance = singleInstance;
        AppPaths.EnsureDirectories();
        AppDataStore.Load();
    }

    public static void ConfigureDesktopLifetime(
        IApplicationLifetime lifetime,
        Func<Window> createMainWindow)
    {
        // Last line of defence: a background crash (fire-and-forget upload task,
        // notification handler) must be recorded and SENT, not just logged to a
        // file no customer ever opens.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // AppDomain.UnhandledException is by definition the last line of defence and
            // the process is about to die: await the log upload, or the report of the crash
            // is lost in exactly the cases it matters most for.
            if (e.ExceptionObject is Exception ex)
                try { Task.Run(() => CrashReporter.SendCrashAsync(ex)).Wait(TimeSpan.FromSeconds(5)); }
                catch { }
        };
        // And the one step above that: an exception thrown in an event handler
        // (Click, key press) reaches the dispatcher and would crash the app.
        // Log it and show a toast instead - the app keeps running.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            if (s_inUiError)
                return;
            s_inUiError = true;
            try
            {
                AppLogger.Log($"[UI] unhandled exception on the UI thread: {e.Exception}");
                _ = CrashReporter.SendCrashAsync(e.Exception);
                MeldeTixApp.ToastManager.CreateToast("Something went wrong")
                    .WithContent(e.Exception.Message + " The app keeps running; it is in the log.")
                    .ShowError();
                // Reached only when the toast was shown without throwing. If anything above
                // throws, Handled stays false and the dispatcher keeps its default handling.
                e.Handled = true;
            }
            catch { }
            finally { s_inUiError = false; }
        };
        // A failed network task that nobody awaits must never kill the app either.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marking the exception observed first keeps the runtime from escalating it. The
            // report is then sent without being awaited.
            e.SetObserved();
            _ = CrashReporter.SendCrashAsync(e.Exception);
        };

        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // When Ensure returns false the whole method returns. No window is created and no
            // activation handler is added.
            if (!SingleInstanceGuard.Ensure(desktop)) return;

            DisableDataAnnotationValidation();
            HangWatchdog.Start();
            AvaloniaLogBridge.Install();

            var mainWindow = createMainWindow();
            WindowLifecycle.AttachTo(mainWindow);
            desktop.MainWindow = mainWindow;
            AppMenu.Attach(mainWindow);
        }

        // This runs for any lifetime type, not only the classic desktop one.
        if (Application.Current?
                .TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
        {
            activatable.Activated += OnActivated;
        }
    }

    private static void OnActivated(object? sender, ActivatedEventArgs e)
    {
        // OS open (.fpproj file type): Finder / Explorer passes the file here
        if (e.Kind != ActivationKind.File || e is not FileActivatedEventArgs fileEvent) return;

        foreach (var file in fileEvent.Files)
        {
            var path = file.TryGetLocalPath();
            if (path is not null &&
                string.Equals(System.IO.Path.GetExtension(path), ".fpproj", StringComparison.OrdinalIgnoreCase))
            {
                AppInfo.RequestOpenProject(path);
                // Only the first local .fpproj in the batch is opened; the other files are
                // ignored.
                break;
            }
        }
    }

    private static void DisableDataAnnotationValidation()
    {
        // ToArray copies the matches first, so removing them doesn't change the collection being
        // enumerated.
        foreach (var plugin in BindingPlugins.DataValidators
                     .OfType<DataAnnotationsValidationPlugin>()
                     .ToArray())
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
