/*
 * Shows the notice that the current app is no longer covered by the user's license, names the apps
 * the license now covers, and offers to open the installer or use another license. Setting AppName
 * or LicensedApps re-runs UpdateTexts, which rewrites the sheet title, subtitle and info text, so
 * the properties can be assigned in any order. The host supplies the OpenInstallerAsync and
 * UseAnotherLicense callbacks. While the installer callback is awaited both buttons are disabled,
 * and they come back only when the installer did not launch.
 */
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia.Input;
using System.Diagnostics.CodeAnalysis;
using MeldeTix.UI.Theme;

namespace MeldeTix.Licensing;

/// <summary>
/// "This app is no longer on your license" sheet.
/// </summary>
public partial class AppSwitchedSheet : UserControl
{
    /// <summary>
    /// Starts empty so the UpdateTexts call in the constructor can run before LicensedApps is
    /// assigned.
    /// </summary>
    private IReadOnlyList<LicensedApp> _licensedApps = Array.Empty<LicensedApp>();
    private string _appName = string.Empty;
    private string? _manageLicenseUrl;

    public AppSwitchedSheet()
    {
        InitializeComponent();
        // Fills in texts straight away, so a bare sheet reads "This app is no longer on your
        // license" and "Your license is now for another app".
        UpdateTexts();
    }

    public string AppName
    {
        get => _appName;
        set
        {
            // A null name becomes empty, which makes UpdateTexts fall back to the generic "This
            // app" title.
            _appName = value ?? string.Empty;
            UpdateTexts();
        }
    }

    public IReadOnlyList<LicensedApp> LicensedApps
    {
        get => _licensedApps;
        set
        {
            _licensedApps = value ?? Array.Empty<LicensedApp>();
            UpdateTexts();
        }
    }

    public string? ManageLicenseUrl
    {
        get => _manageLicenseUrl;
        set
        {
            _manageLicenseUrl = value;
            // The manage-license link is shown only when there is a non-empty URL to open.
            ManageLicenseLink.IsVisible = !string.IsNullOrEmpty(value);
        }
    }

    /// <summary>
    /// Opens the installer; the outcome decides what the sheet shows next.
    /// </summary>
    public Func<Task<UpdateInstallOutcome>>? OpenInstallerAsync { get; set; }

    /// <summary>
    /// Called after the user chooses to use a different license.
    /// </summary>
    public Action? UseAnotherLicense { get; set; }

    /// <summary>
    /// Joins display names for the message, in their given order with ", " and " and " before the last.
    /// </summary>
    internal static string JoinNames(IReadOnlyList<LicensedApp> apps)
    {
        // Blank names become "another app" and the rest are trimmed; duplicates are dropped
        // ignoring case, and the first spelling is kept. For example, ["Alpha", " beta ", "ALPHA",
        // "Gamma"] gives "Alpha, beta and Gamma".
        var names = apps
            .Select(a => string.IsNullOrWhiteSpace(a.ProductName) ? "another app" : a.ProductName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An empty list still yields readable text, "another app".
        return names.Count switch
        {
            0 => "another app",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1],
        };
    }

    /// <summary>
    /// Maps an installer outcome to the message shown under the status, or null for no message.
    /// </summary>
    internal static string? MessageFor(UpdateInstallOutcome outcome) => outcome switch
    {
        UpdateInstallOutcome.Launched or UpdateInstallOutcome.Cancelled => null,
        UpdateInstallOutcome.InstallerDownloadFailed or UpdateInstallOutcome.InstallerMissing
            => "Could not get the installer. Check your internet connection and try again.",
        UpdateInstallOutcome.VerificationFailed
            => "Update could not be verified. Please try again later.",
        _ => "Could not open the installer. Please try again.",
    };

    private void UpdateTexts()
    {
        var names = JoinNames(_licensedApps);

        Sheet.SetTitle(this, string.IsNullOrWhiteSpace(_appName)
            ? "This app is no longer on your license"
            : _appName + " is no longer on your license");
        Sheet.SetSubtitle(this, "Your license is now for " + names);

        // The pronoun depends on the number of entries in the list, so two entries give "Install
        // them".
        var pronoun = _licensedApps.Count > 1 ? "them" : "it";
        InfoAlert.Message = "Install " + pronoun
            + " with the MeldeTix Installer. Your projects, libraries and settings stay on this computer.";
    }

    private async void OnOpenInstallerClick(object? sender, RoutedEventArgs e)
    {
        // Without a callback, the click does nothing and the buttons stay enabled.
        if (OpenInstallerAsync is null) return;

        // Hides the error from any earlier attempt before the new one starts.
        ErrorAlert.IsVisible = false;
        SetBusy(true);

        UpdateInstallOutcome outcome;
        try
        {
            outcome = await OpenInstallerAsync();
        }
        catch (Exception ex)
        {
            // An exception is turned into Failed. That falls to the default arm of MessageFor, so
            // the user sees "Could not open the installer" and the buttons are enabled again.
            PackageLog.Error("License", "App switch: opening the installer failed", ex);
            outcome = UpdateInstallOutcome.Failed;
        }
        PackageLog.Debug("License", $"App switch: open installer - {outcome}");

        // On Launched the sheet stays busy, with both buttons disabled and the progress indicator
        // still shown.
        if (outcome == UpdateInstallOutcome.Launched) return;

        SetBusy(false);
        var message = MessageFor(outcome);
        // Cancelled maps to null, so it only re-enables the buttons and shows no error.
        if (message != null) ShowError(message);
    }

    private void OnUseAnotherLicenseClick(object? sender, RoutedEventArgs e)
    {
        PackageLog.Debug("License", "App switch: use another license");
        UseAnotherLicense?.Invoke();
    }

    private void OnManageLicenseClick(object? sender, TappedEventArgs e) =>
        UrlOpener.Open(ManageLicenseUrl);

    private void SetBusy(bool busy)
    {
        ControlAssist.SetShowProgress(OpenInstallerButton, busy);
        OpenInstallerButton.IsEnabled = !busy;
        UseAnotherLicenseButton.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        ErrorAlert.Message = message;
        ErrorAlert.IsVisible = true;
        // The alert adds height, so the enclosing overlay, if there is one, is resized to fit.
        this.FindAncestorOfType<SheetOverlay>()?.FitHeightToContent();
    }
}
