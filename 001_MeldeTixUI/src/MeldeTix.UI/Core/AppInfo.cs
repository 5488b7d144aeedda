using System;
using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Platform;

namespace MeldeTix.UI.Core;

public static class AppInfo
{
    /// <summary>
    /// An empty name means Initialize has not run. IsInitialized and EnsureInitialized depend on
    /// this.
    /// </summary>
    internal static string _appName = "";
    internal static string? _appVersion;
    internal static bool _isBeta;
    internal static string? _websiteUrl;
    internal static string? _contactUrl;
    internal static string? _publisher;
    internal static string? _termsUrl;
    internal static string? _appIconUri;
    private static WindowIcon? _appIconCache;
    /// <summary>
    /// Read once per process. With no entry assembly or no DebuggableAttribute the value is false.
    /// </summary>
    private static readonly Lazy<bool> _isDebugBuild = new(() =>
    {
        var attr = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<DebuggableAttribute>();
        return attr?.IsJITOptimizerDisabled ?? false;
    });

    private static string? _projectName;
    internal static string? _startupProjectPath;
    private static bool _startupPathTaken;
    internal static string[]? _startupArgs;

    /// <summary>True after AppBootstrap.Initialize() has been called.</summary>
    public static bool IsInitialized => !string.IsNullOrEmpty(_appName);
    public static string AppName => _appName;
    /// <summary>
    /// For example, "1.2.0" with isBeta gives "1.2.0-beta". A null version stays null even for a
    /// beta.
    /// </summary>
    public static string? AppVersion => _isBeta && _appVersion is not null
                                ? $"{_appVersion}-beta"
                                : _appVersion;
    public static bool IsBeta => _isBeta;
    /// <summary>True in een Debug-build: toont "Beta" in de titelbalk en de Help &gt; About-dialog.
    /// In een Release-build onzichtbaar, zelfs met IsBeta: true.</summary>
    public static bool IsDebugBuild => _isDebugBuild.Value;
    public static string? WebsiteUrl => _websiteUrl;
    public static string? ContactUrl => _contactUrl;
    /// Leverancier zoals getoond in "Relevante instellingen", de about-dialog en de updater:
    /// Publisher wanneer gezet, anders AppName.
    public static string Publisher =>
        string.IsNullOrWhiteSpace(_publisher) ? _appName : _publisher;
    public static string? TermsUrl => _termsUrl;

    /// Custom app icon URI (e.g. "avares://MyApp/Assets/LogoIco.ico");
    /// null if not set.
    public static string? AppIconUri => _appIconUri;

    /// WindowIcon for the title bar; loaded on first use, cached.
    public static WindowIcon? AppIcon
    {
        get
        {
            // Only a successful load is cached. A missing or bad URI returns null and is tried
            // again on the next get.
            if (_appIconCache is not null) return _appIconCache;
            if (string.IsNullOrEmpty(_appIconUri)) return null;
            try
            {
                using var stream = AssetLoader.Open(new Uri(_appIconUri));
                return _appIconCache = new WindowIcon(stream);
            }
            catch { return null; }
        }
    }

    /// <summary>Name of the open project, null when none.</summary>
    public static string? ProjectName => _projectName;

    /// <summary>Raised when the title and recent list must update.</summary>
    public static event Action? ProjectNameChanged;

    /// <summary>.fpproj path opened via project icon (e.g. projectname.fpproj).</summary>
    public static string? StartupProjectPath => _startupProjectPath;

    /// <summary>Called by the hosting app once the startup file has been loaded.</summary>
    public static void ClearStartupProjectPath()
    {
        _startupProjectPath = null;
        // This flag is never reset. From here on, RequestOpenProject raises
        // SecondInstanceArgsReceived instead of writing the startup path.
        _startupPathTaken = true;
    }

    /// <summary>
    /// A project was opened by the OS (dropped on the icon, double-clicked, second instance).
    /// Safe to call any time once the app is initialized: the first call before the UI has
    /// taken the startup path queues it there, later calls fire
    /// <see cref="SecondInstanceArgsReceived"/> and bring the window forward.
    /// </summary>
    public static void RequestOpenProject(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!string.Equals(System.IO.Path.GetExtension(path), ".fpproj", StringComparison.OrdinalIgnoreCase)) return;
        if (!System.IO.File.Exists(path)) return;

        var full = System.IO.Path.GetFullPath(path);
        // Until the path is taken, each request overwrites the previous one, so only the last path
        // stays queued.
        if (!_startupPathTaken)
            _startupProjectPath = full;
        else
            RaiseSecondInstanceArgs(new[] { full });
    }

    /// <summary>Process arguments as passed to the app.</summary>
    public static string[]? StartupArgs => _startupArgs;

    /// <summary>
    /// Fires when a second launch hands its arguments to the running instance
    /// (e.g. .fpproj opened via project icon while the app is already running).
    /// </summary>
    public static event Action<string[]>? SecondInstanceArgsReceived;

    public static void RaiseSecondInstanceArgs(string[] args) =>
        SecondInstanceArgsReceived?.Invoke(args);

    public static void SetProjectName(string? projectName)
    {
        // Setting the same name again (ordinal compare, null included) raises no event.
        if (_projectName == projectName) return;
        _projectName = projectName;
        ProjectNameChanged?.Invoke();
    }

    internal static void EnsureInitialized()
    {
        if (!IsInitialized)
            throw new InvalidOperationException(
                "AppInfo is niet geïnitialiseerd. Roep AppBootstrap.Initialize() aan bij app-startup.");
    }
}
