/*
 * Drives a preferences page for software updates: it shows a status badge and four tiles
 * (installed version, latest version, last check, startup check) drawn from UpdateService state.
 * Load fills everything from stored preferences and the service, and runs each time the control is
 * loaded. A check click starts UpdateService.CheckAsync, redraws before and after awaiting it,
 * then opens either the update sheet or a result message. The startup toggle writes and saves its
 * preference as soon as it changes, which is why Save has nothing to do.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls;

/// <summary>
/// The Preferences "Software Updates" page. It shows what is installed, what is
/// current and exposes the three update actions: check for updates, reinstall
/// that opens the installer and the startup check.
/// </summary>
public partial class SoftwareUpdatesControl : UserControl, IPreferenceSection
{
    public SoftwareUpdatesControl()
    {
        InitializeComponent();

        // Flagged for UnsavedChanges to ignore, matching Save having no pending edits.
        UnsavedChanges.SetIgnore(this, true);

        Loaded += (_, _) => Load();
        // Setting IsChecked in Load also reaches this handler when the value differs, which writes
        // the value just read back to preferences.
        StartupCheckToggle.PropertyChanged += OnStartupTogglePropertyChanged;
    }

    public void Load()
    {
        // A missing key counts as on, so startup checks are enabled until the user turns them off.
        StartupCheckToggle.IsChecked = PreferencesService.Preferences.Get<bool>(UpdateService.CheckOnStartupKey, defaultValue: true);

        ReinstallButton.IsVisible = UpdateService.CanOpenInstaller;

        UpdateStatusUi(UpdateService.Status);
        RefreshTiles();
    }

    public void Save()
    {
        // Nothing here is a pending edit: the toggle writes to preferences as
        // soon as it changes, and the update actions are actions, not settings.
    }

    private async void OnCheckClick(object? sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        ControlAssist.SetShowProgress(CheckButton, true);

        // The task is started but not awaited yet, so the badge and tiles can redraw with whatever
        // status the service holds while the check runs.
        var check = UpdateService.CheckAsync();
        UpdateStatusUi(UpdateService.Status);
        RefreshTiles();

        var result = await check;

        UpdateStatusUi(result);
        RefreshTiles();
        // Visibility is read only here and in Load, so it is refreshed after every check.
        ReinstallButton.IsVisible = UpdateService.CanOpenInstaller;

        // An UpdateAvailable result with no AppUpdate object falls through to ShowCheckResult, as
        // the badge falls back to its default case.
        if (result == UpdateCheckResult.UpdateAvailable && UpdateService.AppUpdate is not null)
        {
            UpdateFlow.ShowUpdateSheet();
        }
        else
        {
            UpdateFlow.ShowCheckResult(result);
        }

        ControlAssist.SetShowProgress(CheckButton, false);
        CheckButton.IsEnabled = true;
    }

    private async void OnReinstallClick(object? sender, RoutedEventArgs e)
    {
        ReinstallButton.IsEnabled = false;
        ControlAssist.SetShowProgress(ReinstallButton, true);

        // The finally block re-enables the button and hides progress even if the reinstall throws.
        try
        {
            await UpdateFlow.RunReinstallAsync();
        }
        finally
        {
            ControlAssist.SetShowProgress(ReinstallButton, false);
            ReinstallButton.IsEnabled = true;
        }
    }

    private void OnStartupTogglePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property of the toggle, so anything other than IsChecked
        // is ignored.
        if (e.Property != LabeledToggleSwitch.IsCheckedProperty)
        {
            return;
        }

        PreferencesService.Preferences.Set(UpdateService.CheckOnStartupKey, StartupCheckToggle.IsChecked);
        PreferencesService.Save();
        FillStartup();
    }

    private void RefreshTiles()
    {
        // FillVersion must run before FillLatest, which copies VersionValue.Text when the app is
        // up to date.
        FillVersion();
        FillLatest();
        FillLastChecked();
        FillStartup();
    }

    private void FillVersion()
    {
        var beta = AppInfo.IsBeta;

        VersionTile.Classes.Set("Beta", beta);
        VersionTile.Classes.Set("Info", !beta);
        VersionValue.Classes.Set("Beta", beta);
        VersionValue.Classes.Set("Info", !beta);

        var version = AppInfo.AppVersion;

        VersionValue.Text = string.IsNullOrEmpty(version) ? "Unknown" : UpdateInfo.Display(version);
        VersionCaption.Text = beta ? "Beta version" : "Release version";
    }

    private void FillLatest()
    {
        var update = UpdateService.AppUpdate;

        if (update is not null)
        {
            LatestValue.Text = update.DisplayVersion;
            LatestCaption.Text = "Update available";
        }
        else if (UpdateService.LastCheckedAt is not null)
        {
            LatestValue.Text = VersionValue.Text;
            LatestCaption.Text = "Up to date";
        }
        else
        {
            LatestValue.Text = "Unknown";
            LatestCaption.Text = "Not checked yet";
        }

        // Status overrides only the caption chosen above. For example, an Error after an earlier
        // successful check keeps the old value but labels it "Last known".
        if (UpdateService.Status == UpdateCheckResult.Checking)
        {
            LatestCaption.Text = "Checking...";
        }
        else if (UpdateService.Status == UpdateCheckResult.Error && UpdateService.LastCheckedAt is not null)
        {
            LatestCaption.Text = "Last known";
        }
    }

    private void FillLastChecked()
    {
        if (UpdateService.LastCheckedAt is not { } checkedAt)
        {
            CheckedValue.Text = "Never";
            CheckedCaption.Text = "No check yet";
            return;
        }

        var relative = RelativeTime.Format(checkedAt, "d MMM yyyy");

        // The first character is uppercased, with an empty result passed through unchanged so that
        // indexing cannot fail.
        CheckedValue.Text = relative.Length > 0 ? char.ToUpperInvariant(relative[0]) + relative[1..] : relative;
        // Invariant culture keeps month names and format fixed whatever the user's locale, while
        // the time is shown in local time.
        CheckedCaption.Text = checkedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void FillStartup()
    {
        var on = StartupCheckToggle.IsChecked;

        StartupValue.Text = on ? "On" : "Off";
        StartupCaption.Text = on ? "On every start" : "Manual checks only";
    }

    private void UpdateStatusUi(UpdateCheckResult status)
    {
        switch (status)
        {
            case UpdateCheckResult.Checking:
                // Neutral states pass pulse false; every other state pulses because of the default
                // argument.
                SetBadge(BadgeVariant.Default, "Checking", iconKey: null, pulse: false);
                break;

            case UpdateCheckResult.UpToDate:
                SetBadge(BadgeVariant.Success, "Up to date", "CheckMarkIcon");
                break;

            // UpdateAvailable without an AppUpdate matches no case here and shows the default "Not
            // checked" badge.
            case UpdateCheckResult.UpdateAvailable when UpdateService.AppUpdate is not null:
                SetBadge(BadgeVariant.Info, "Update available", "CheckMarkIcon");
                break;

            case UpdateCheckResult.Error:
                SetBadge(BadgeVariant.Error, "Check failed", "WarningIcon");
                break;

            default:
                SetBadge(BadgeVariant.Default, "Not checked", iconKey: null, pulse: false);
                break;
        }
    }

    /// <summary>
    /// Shows the status badge with an optional icon from resources, optionally pulsing.
    /// </summary>
    private void SetBadge(BadgeVariant variant, string statusText, string? iconKey, bool pulse = true)
    {
        // Animation is switched off before the badge's look changes.
        StatusBadge.Animate = false;
        StatusBadge.Variant = variant;
        StatusBadge.Text = statusText;
        // The icon is null when no key is given, when the key is not found for the current theme
        // variant, or when the resource is not a Geometry.
        StatusBadge.Icon = iconKey is not null && this.TryFindResource(iconKey, ActualThemeVariant, out var icon)
            ? icon as Avalonia.Media.Geometry
            : null;

        StatusBadge.IsVisible = true;

        if (pulse)
        {
            StatusBadge.Pulse(0.85);
        }
    }
}
