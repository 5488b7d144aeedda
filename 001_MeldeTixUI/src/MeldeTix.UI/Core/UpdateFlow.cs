using MeldeTix.UI.Controls;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// What the app shows around <see cref="UpdateService"/>: the menu's check, the update sheet, and
/// the hand-over to the installer with a toast when it does not start.
/// </summary>
public static class UpdateFlow
{
    /// <summary>"Check for updates...": opens the update sheet, or says why not.</summary>
    public static async Task CheckNowAsync() => ShowCheckResult(await UpdateService.CheckAsync());

    /// <summary>Shows the outcome of a check: the update sheet, or a toast.</summary>
    public static void ShowCheckResult(UpdateCheckResult result)
    {
        // Any other result shows nothing.
        switch (result)
        {
            case UpdateCheckResult.UpdateAvailable:
                ShowUpdateSheet();
                break;
            case UpdateCheckResult.UpToDate:
                MeldeTixApp.ToastManager.CreateToast("You're up to date")
                    .WithContent($"{UpdateInfo.Display(AppInfo.AppVersion)} is the latest version.")
                    .ShowSuccess();
                break;
            case UpdateCheckResult.Error:
                MeldeTixApp.ToastManager.CreateToast("Could not check for updates")
                    .WithContent("Check your internet connection and try again.")
                    .ShowError();
                break;
        }
    }

    /// <summary>Opens the sheet with the new version's notes and "Update now".</summary>
    public static void ShowUpdateSheet() =>
        SheetService.Instance.ShowSheet(new UpdateAvailableSheet()).Dismissible().Show();

    /// <summary>Hands the update over to the installer; the app closes when it starts.</summary>
    public static async Task RunInstallAsync() => ShowOutcome(await UpdateService.InstallUpdateAsync());

    /// <summary>Opens the installer to reinstall this app.</summary>
    public static async Task RunReinstallAsync() => ShowOutcome(await UpdateService.OpenInstallerForReinstallAsync());

    private static void ShowOutcome(UpdateInstallOutcome outcome)
    {
        var message = outcome switch
        {
            UpdateInstallOutcome.Launched or UpdateInstallOutcome.Cancelled => null,
            UpdateInstallOutcome.NoUpdate => "There is no update to install.",
            UpdateInstallOutcome.InstallerDownloadFailed or UpdateInstallOutcome.InstallerMissing
                => "Could not get the installer. Check your internet connection and try again.",
            UpdateInstallOutcome.VerificationFailed => UpdateManifest.FailedMessage,
            _ => "Could not open the installer. Please try again.",
        };
        if (message is null) return;

        // Only failed hand-overs are logged.
        AppLogger.Log($"[UPDATE] Installer hand-over: {outcome}");
        MeldeTixApp.ToastManager.CreateToast("Update not started")
            .WithContent(message)
            .ShowError();
    }
}
