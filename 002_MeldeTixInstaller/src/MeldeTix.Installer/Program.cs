using System.Diagnostics;
using Avalonia;
using MeldeTix.Installer.Services;
using MeldeTix.Licensing;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer;

internal static class Program
{
    /// <summary>How long a relaunch waits for the installer it replaced to exit.</summary>
    private static readonly TimeSpan WaitForExitTimeout = TimeSpan.FromSeconds(30);

    [STAThread]
    public static void Main(string[] args)
    {
        InstallerLaunchArgs.Parse(args);

        // Relaunched by a self-update: the old instance still holds the single-instance claim
        // until it has exited, and this launch would otherwise only forward its arguments to it.
        if (InstallerLaunchArgs.WaitForProcessId is { } pid)
            WaitForExit(pid);

        AppBootstrap.Initialize(
            AppConfig.AppName,
            websiteUrl: AppConfig.WebsiteUrl,
            contactUrl: AppConfig.ContactUrl,
            appVersion: AppConfig.InstallerVersion,
            appIconUri: "avares://MeldeTix.Installer/Assets/AppIcons/App.ico",
            startupArgs: args,
            termsUrl: AppConfig.TermsUrl);
        CrashReporter.Initialize(AppConfig.ReportsUrl, AppConfig.AppName, AppConfig.InstallerVersion);
        // The installer closes itself once its work is done (uninstall, install, self-update): no "Quit?" question.
        PreferencesService.Preferences.ConfirmExit = false;

        // Any licence on this computer will do: the installer installs whatever products it holds.
        LicenseService.Initialize(
            AppConfig.AppName,
            AppConfig.ProductId,
            AppConfig.LicenseApiBaseUrl,
            websiteUrl: AppConfig.WebsiteUrl,
            buyLicenseUrl: AppConfig.BuyLicenseUrl,
            manageLicenseUrl: AppConfig.ManageLicenseUrl,
            contactUrl: AppConfig.ContactUrl,
            acceptAnyProduct: true);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    private static void WaitForExit(int pid)
    {
        try
        {
            using var previous = Process.GetProcessById(pid);
            previous.WaitForExit(WaitForExitTimeout);
        }
        catch (ArgumentException)
        {
            // Already gone
        }
    }
}
