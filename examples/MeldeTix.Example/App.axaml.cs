using Avalonia;
using Avalonia.Markup.Xaml;
using MeldeTix.Licensing;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Example;

public partial class App : Application
{
    public const string ProductId = "MeldeTixExample";

    public static bool RequireLicense { get; } = Environment.GetCommandLineArgs().Contains("--require-license");

    // Server addresses come from settings; unset, they point at the stand-ins of stubs/ on this machine.
    private static string Setting(string name, string fallback) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    public override void Initialize()
    {
        AppBootstrap.Initialize("MeldeTix Example", appVersion: "1.0.0",
            startupArgs: Environment.GetCommandLineArgs().Skip(1).ToArray());
        CrashReporter.Initialize(Setting("MELDETIX_REPORTS_API", "http://localhost:5180/reports"), AppInfo.AppName, "1.0.0");
        // --require-license gates the app on a valid licence (the start-up gate); without it the check only shows toasts.
        LicenseService.Initialize(AppInfo.AppName, ProductId, Setting("MELDETIX_LICENSE_API", "http://localhost:5180/license"),
            requireLicense: RequireLicense);
        UpdateService.Initialize(Setting("MELDETIX_INSTALLER_API", "http://localhost:5180/installer"), ProductId, AppInfo.IsBeta);
        // The first-run setup, its "Run setup again", and the consent it asks; the house style's preview.
        OnboardingService.IsEnabled = true;
        OnboardingService.RegisterConsent(new OnboardingConsent("share-training-data", "Share training data",
            "Let MeldeTix learn from how you use the app, anonymously",
            () => PreferencesService.Preferences.ShareTrainingData, answer => PreferencesService.Preferences.ShareTrainingData = answer));
        CompanyService.PreviewFactory = () => new CompanyPreview();
        AvaloniaXamlLoader.Load(this);
        AppMenu.Prepare(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppBootstrap.ConfigureDesktopLifetime(ApplicationLifetime!, () => new MainWindow());
        base.OnFrameworkInitializationCompleted();
    }
}
