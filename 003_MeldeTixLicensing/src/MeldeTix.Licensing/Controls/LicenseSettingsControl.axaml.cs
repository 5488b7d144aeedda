/*
 * Shows the current license in a settings panel and lets the user enter, check or remove one. On
 * load the control subscribes to LicenseService.LicenseChanged and calls Refresh, which rebuilds
 * the status badge, holder block and four tiles (validity, seats, plan, last check) from
 * LicenseService.Instance.CurrentLicense. Unloading removes that handler, so Loaded and Unloaded
 * must stay paired. Each button handler checks IsInitialized again before calling the service. A
 * check shows one toast per outcome, and removal asks for confirmation first.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Licensing.Controls;

public partial class LicenseSettingsControl : UserControl
{
    public LicenseSettingsControl()
    {
        InitializeComponent();
        MeldeTix.UI.Interactions.UnsavedChanges.SetIgnore(this, true);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Refresh runs once right away so the panel matches the license at attach time, then again
        // on every LicenseChanged.
        LicenseService.LicenseChanged += Refresh;
        Refresh();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        LicenseService.LicenseChanged -= Refresh;
    }

    private void Refresh()
    {
        // While the service is not initialized the whole control stays hidden, and CurrentLicense
        // is never read.
        if (!LicenseService.IsInitialized)
        {
            IsVisible = false;
            return;
        }

        IsVisible = true;
        LicenseService svc = LicenseService.Instance;
        LicenseInfo? lic = svc.CurrentLicense;

        // These three panels are set before the null check, so they switch correctly in both
        // directions.
        HolderPanel.IsVisible = lic != null;
        TilesGrid.IsVisible = lic != null;
        NoLicensePanel.IsVisible = lic == null;

        if (lic == null)
        {
            SetBadge(BadgeVariant.Error, "No license", null);
            EnterButton.Content = "Enter license";
            RemoveButton.IsVisible = false;
            CheckButton.IsVisible = false;
            return;
        }

        // An invalid demo license falls through to the warning badge, so it also reads "Expired".
        bool valid = svc.HasValidLicense;
        if (valid && lic.IsDemo)
        {
            SetBadge(BadgeVariant.Info, "Demo", "CheckMarkIcon");
        }
        else if (valid)
        {
            SetBadge(BadgeVariant.Success, "Licensed", "CheckMarkIcon");
        }
        else
        {
            SetBadge(BadgeVariant.Warning, "Expired", "WarningIcon");
        }

        string maskedCode = LicenseInfo.MaskCode(lic.Code);

        // Holder block: who the license is for. Without a name, the masked code heads the block.
        string who = string.IsNullOrWhiteSpace(lic.CompanyName)
            ? lic.Name
            : lic.Name + " · " + lic.CompanyName;
        string? email = string.IsNullOrWhiteSpace(lic.Email) ? null : lic.Email;
        // The title is "Name · CompanyName" when a company is set, for example "Ana · Acme". When
        // the name text is blank, the masked code becomes the title and CodeBadge is hidden so the
        // code is not shown twice.
        bool codeAsTitle = string.IsNullOrWhiteSpace(who);
        HolderTitle.Text = codeAsTitle ? maskedCode : who;
        HolderDetail.Text = email ?? "";
        // The dot is only a separator, so it is hidden together with the missing email.
        HolderDetail.IsVisible = email != null;
        HolderDot.IsVisible = email != null;
        CodeBadge.Text = maskedCode;
        CodeBadge.IsVisible = !codeAsTitle;

        // The channel styling is applied before the tiles are filled, and it does not depend on
        // the license.
        ApplyChannel();

        // Valid until
        FillValidUntil(lic);

        // Devices / users
        FillSeats(lic);

        // Plan (tile only; the channel badge and text color show it too)
        FillPlan(lic);

        // Last checked
        FillLastChecked(lic);

        EnterButton.Content = "Change license";
        // Demo licenses cannot be removed from here, so only their Enter and Check buttons remain.
        RemoveButton.IsVisible = !lic.IsDemo;
        CheckButton.IsVisible = true;
    }

    // === Tiles ===

    // A date in the local timezone, always as "d MMM yyyy" in English ("1 Jul 2026"), so it
    // holds in fallback locales too.
    private static string Date(DateTime utc) =>
        utc.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Gives "1 day" for one and "n days" for every other count, including 0.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    /// <summary>
    /// Only the first character is uppercased, and an empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;

    private void FillValidUntil(LicenseInfo lic)
    {
        ValidValue.Classes.Set("Error", false);

        if (lic.ExpiresAt is not { } expires)
        {
            ValidLabel.Text = "Valid until";
            ValidValue.Text = "No expiry";
            ValidCaption.Text = "";
            return;
        }

        // Days counts local calendar dates, not elapsed hours. For an expiry tomorrow at 01:00
        // checked today at 23:00, days is 1.
        int days = (expires.ToLocalTime().Date - DateTime.Today).Days;
        // The expired test uses the exact UTC instant. An expiry earlier today therefore gives
        // days 0 and the caption "Today".
        if (expires < DateTime.UtcNow)
        {
            ValidLabel.Text = "Expired on";
            ValidValue.Text = Date(expires);
            ValidValue.Classes.Set("Error", true);
            // Days is negative once a date has passed. An expiry three days back gives -3, shown
            // as "3 days ago".
            ValidCaption.Text = days >= 0 ? "Today" : Days(-days) + " ago";
            return;
        }

        ValidLabel.Text = "Valid until";
        ValidValue.Text = Date(expires);
        // Days is 0 when the license ends later today, so the caption reads "Last day".
        ValidCaption.Text = days <= 0 ? "Last day" : Days(days) + " left";
    }

    private static bool IsTeams(LicenseInfo lic)
    {
        // Both team types count, compared without regard to case. Seats then count users instead
        // of devices, and a role appears in the plan caption.
        return lic.Type.Equals("teams", StringComparison.OrdinalIgnoreCase)
               || lic.Type.Equals("beta_teams", StringComparison.OrdinalIgnoreCase);
    }

    private void FillSeats(LicenseInfo lic)
    {
        bool teams = IsTeams(lic);
        SeatsLabel.Text = teams ? "Users" : "Devices";

        if (lic.IsDemo)
        {
            SeatsValue.Text = "Managed by MeldeTix";
            SeatsCaption.Text = "";
            return;
        }

        // For example, used 2 and max 5 give "2 of 5" and "3 free". Used 5 or 6 with max 5 gives
        // "All in use", because the difference is not positive.
        int? used = teams ? lic.CurrentUsers : lic.CurrentDevices;
        int? max = teams ? lic.MaxUsers : lic.MaxDevices;

        if (used != null && max != null)
        {
            SeatsValue.Text = $"{used} of {max}";
            SeatsCaption.Text = max - used > 0 ? $"{max - used} free" : "All in use";
        }
        else if (used != null)
        {
            SeatsValue.Text = "Unlimited";
            SeatsCaption.Text = $"{used} in use";
        }
        else if (max != null)
        {
            SeatsValue.Text = $"Up to {max}";
            SeatsCaption.Text = "";
        }
        else
        {
            SeatsValue.Text = "Unknown";
            // The hint appears only when the license has never been validated, since the seat
            // counts may come from that check.
            SeatsCaption.Text = lic.ValidatedAt == default ? "Check license to update" : "";
        }
    }

    private void ApplyChannel()
    {
        // The Beta and Info classes are always set as opposites, so exactly one style is active on
        // each element.
        bool beta = AppInfo.IsBeta;
        PlanTile.Classes.Set("Beta", beta);
        PlanTile.Classes.Set("Info", !beta);
        PlanValue.Classes.Set("Beta", beta);
        PlanValue.Classes.Set("Info", !beta);
        CodeBadge.Variant = beta ? BadgeVariant.Beta : BadgeVariant.Info;
    }

    private void FillPlan(LicenseInfo lic)
    {
        string channel = AppInfo.IsBeta ? "Beta version" : "Release version";

        if (lic.IsDemo)
        {
            PlanValue.Text = "Demo";
            PlanCaption.Text = channel;
            return;
        }

        // The type is lowercased first, so "INDIVIDUAL" shows "Personal". Unknown types are
        // capitalized, so "enterprise" shows "Enterprise", and an empty type shows "License".
        PlanValue.Text = lic.Type.ToLowerInvariant() switch
        {
            "individual" => "Personal",
            "teams" => "Teams",
            "beta" => "Beta",
            "beta_teams" => "Beta Teams",
            "" => "License",
            var type => Capitalize(type),
        };

        // A role is shown only for team licenses. A null or unknown role gives null, and the
        // caption is then just the channel, for example "Admin · Beta version" or "Release
        // version".
        string? role = IsTeams(lic) ? lic.Role?.ToLowerInvariant() switch
        {
            "admin" => "Admin",
            "user" => "User",
            _ => null,
        } : null;

        PlanCaption.Text = role == null ? channel : $"{role} · {channel}";
    }

    private void FillLastChecked(LicenseInfo lic)
    {
        // A default ValidatedAt means no check has been recorded.
        if (lic.ValidatedAt == default)
        {
            CheckedValue.Text = "Never";
            CheckedCaption.Text = "Check license to update";
            return;
        }

        // Local time with a 24-hour clock and an English date, so it holds in fallback locales.
        CheckedValue.Text = Capitalize(RelativeTime.Format(lic.ValidatedAt, "d MMM yyyy"));
        // The value holds RelativeTime's text, capitalized. The caption always holds the exact
        // local timestamp with a 24-hour clock.
        CheckedCaption.Text = lic.ValidatedAt.ToLocalTime()
            .ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
    }

    private void SetBadge(BadgeVariant variant, string text, string? iconKey)
    {
        StatusBadge.Variant = variant;
        StatusBadge.Text = text;
        // The icon is looked up for the current theme variant. A null key, a missing resource or a
        // non-Geometry value leaves the badge without an icon.
        StatusBadge.Icon = iconKey != null
            && this.TryFindResource(iconKey, ActualThemeVariant, out object? value)
            && value is Avalonia.Media.Geometry geometry
            ? geometry
            : null;
    }

    private void OnEnter(object? sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsInitialized) return;
        // Refresh is passed to the sheet as a callback.
        LicenseService.Instance.ShowSheet(Refresh);
    }

    private async void OnCheck(object? sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsInitialized) return;

        // The button is disabled while the check runs so it cannot be started twice. The finally
        // block turns it back on after every outcome, including exceptions.
        CheckButton.IsEnabled = false;
        ControlAssist.SetShowProgress(CheckButton, true);
        try
        {
            LicenseCheckResult result = await LicenseService.Instance.CheckNowAsync();
            switch (result.Outcome)
            {
                case LicenseCheckOutcome.UpToDate:
                    // The expiry is read after the check, so it reflects any update the check
                    // applied.
                    DateTime? expiresAt = LicenseService.Instance.CurrentLicense?.ExpiresAt;
                    MeldeTixApp.ToastManager!.CreateToast("License up to date")
                        .WithContent(expiresAt is { } expires ? $"Valid until {expires.ToLocalTime():d MMM yyyy}." : "Your license has no expiry date.")
                        .ShowSuccess();
                    break;
                case LicenseCheckOutcome.Updated:
                    var updated = MeldeTixApp.ToastManager!.CreateToast("License updated");
                    // Changes are joined with " · ". An empty list leaves the toast with only its
                    // title.
                    if (result.Changes.Count > 0)
                        updated = updated.WithContent(string.Join(" · ", result.Changes));
                    updated.ShowSuccess();
                    break;
                case LicenseCheckOutcome.TooSoon:
                    MeldeTixApp.ToastManager!.CreateToast("License just checked")
                        .WithContent(result.Message ?? "Try again in a moment.")
                        .ShowInfo();
                    break;
                case LicenseCheckOutcome.NotReachable:
                // Both outcomes share one warning toast, which shows the service message only when
                // it is not blank.
                case LicenseCheckOutcome.Failed:
                    var toast = MeldeTixApp.ToastManager!.CreateToast("License not checked");
                    if (!string.IsNullOrWhiteSpace(result.Message))
                        toast = toast.WithContent(result.Message);
                    toast.ShowWarning();
                    break;
            }
        }
        catch (Exception ex)
        {
            // This handler is async void, so any exception is caught here, logged and reported as
            // a generic warning.
            AppLogger.Log("[License] Check failed: " + ex.Message);
            MeldeTixApp.ToastManager!.CreateToast("License not checked")
                .WithContent("Something went wrong while checking the license. Try again later.")
                .ShowWarning();
        }
        finally
        {
            ControlAssist.SetShowProgress(CheckButton, false);
            CheckButton.IsEnabled = true;
        }
    }

    private async void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (!LicenseService.IsInitialized) return;

        // The first sentence depends on RequireLicense. The rest of the text is the same in both
        // cases.
        string detail = (LicenseService.Instance.RequireLicense
                ? "You will need to enter a license code right away to keep using the app. "
                : "Online features stop working until you enter a license code again. ")
            + "This frees the device slot right away. You can activate this computer again at any time, unless the license is moved to another device first; then this computer has to wait 24 hours. "
            + "The license itself stays valid.";

        bool confirmed = await DialogService.Instance.ConfirmDestructiveAsync(
            "Remove license from this computer?",
            detail,
            "Delete",
            "Cancel");
        // A cancelled dialog leaves the license untouched.
        if (!confirmed) return;

        try
        {
            LicenseService.RemoveLicenseResult result = await LicenseService.Instance.RemoveLicenseAsync();
            // A toast appears only when the local removal succeeded but the server release did
            // not. A full success shows nothing here.
            if (!result.ReleasedOnServer)
            {
                MeldeTixApp.ToastManager!.CreateToast("Device not released on the server")
                    .WithContent("The license was removed from this computer, but the device could not be released online. It stays counted until you remove it on the manage page.")
                    .ShowWarning();
            }
        }
        catch (Exception ex)
        {
            // A failed removal is only logged. Unlike a failed check, it shows no toast.
            AppLogger.Log("[License] Remove failed: " + ex.Message);
        }
    }
}
