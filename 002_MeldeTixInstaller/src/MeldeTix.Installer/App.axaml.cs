using Avalonia;
using Avalonia.Markup.Xaml;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.Installer.Views;
using MeldeTix.UI.Core;

namespace MeldeTix.Installer;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        AppMenu.Prepare(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppBootstrap.ConfigureDesktopLifetime(ApplicationLifetime!, () => new MainWindow { DataContext = new MainViewModel() });

        // Null on a second launch: it only handed its arguments to the running installer.
        if ((ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow
            is MainWindow window)
        {
            // "Update" clicked in an app: the update starts once the catalogue is in.
            if (InstallerLaunchArgs.HasInstallTarget)
                window.StartUpdateAfterSetup();

            SelfUpdateService.CleanUpPrevious();
            InstallService.EnsureInstallerLauncher();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
