/*
 * Shows the running version, then fills in the new version and release notes from the update
 * service's cached result. If nothing is cached, it runs a check first with Install disabled. If
 * the check finds no update, it shows an up-to-date toast and closes its own sheet. Later just
 * closes the sheet. Install shows progress on its button while the install flow runs.
 */
namespace MeldeTix.UI.Controls
{
    using System.Threading.Tasks;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using MeldeTix.UI.Core;
    using MeldeTix.UI.Core.Updates;
    using MeldeTix.UI.Theme;

    /// <summary>Sheet content shown when a new version is available: release notes + Update now/Later.</summary>
    public partial class UpdateAvailableSheet : UserControl
    {
        public UpdateAvailableSheet()
        {
            InitializeComponent();
            // The task is not awaited, so the constructor and Loaded handler return before the
            // check finishes.
            Loaded += (_, _) => LoadAsync();
        }

        private async Task LoadAsync()
        {
            CurrentVersionText.Text = UpdateInfo.Display(AppInfo.AppVersion);

            var cached = UpdateService.AppUpdate;
            // A cached update skips the check entirely.
            if (cached is not null)
            {
                Populate(cached);
                return;
            }

            NewVersionText.Text = "Checking...";
            // Install stays disabled until Populate enables it, so it cannot be pressed during the
            // check.
            InstallButton.IsEnabled = false;
            var result = await UpdateService.CheckAsync();
            // Any other result, or a null AppUpdate despite UpdateAvailable, falls through to the
            // toast and closes the sheet.
            if (result == UpdateCheckResult.UpdateAvailable && UpdateService.AppUpdate is { } app)
            {
                Populate(app);
                return;
            }

            MeldeTixApp.ToastManager.CreateToast("You're up to date")
                .WithContent($"{UpdateInfo.Display(AppInfo.AppVersion)} is the latest version.")
                .ShowSuccess();
            SheetService.Instance.Close(this);
        }

        private void Populate(UpdateInfo update)
        {
            NewVersionText.Text = update.DisplayVersion;
            // Empty or whitespace-only notes get a placeholder instead of a blank markdown view.
            ReleaseNotesText.Markdown = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "No release notes for this version."
                : update.ReleaseNotes;
            InstallButton.IsEnabled = true;
        }

        private void OnLater(object? sender, RoutedEventArgs e) =>
            SheetService.Instance.Close(this);

        private async void OnInstall(object? sender, RoutedEventArgs e)
        {
            // Disabling first blocks a second install while one is awaited; finally restores the
            // button even if the install throws.
            InstallButton.IsEnabled = false;
            ControlAssist.SetShowProgress(InstallButton, true);
            try
            {
                await UpdateFlow.RunInstallAsync();
            }
            finally
            {
                ControlAssist.SetShowProgress(InstallButton, false);
                InstallButton.IsEnabled = true;
            }
        }
    }
}
