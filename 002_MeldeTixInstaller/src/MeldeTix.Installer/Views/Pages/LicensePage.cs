using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using MeldeTix.Licensing;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;
using MeldeTix.Installer.Services;

namespace MeldeTix.Installer.Views.Pages;

/// <summary>
/// First page: activates a typed license key, or shows the license already kept by
/// <see cref="LicenseService"/>. Continue advances with an active license; Activate validates a
/// typed code or the kept key. Appearance is entirely in LicensePage.axaml.
/// </summary>
public partial class LicensePage : UserControl
{
    private const string ActivateTitle = "Activate your license";
    private const string ActivateSubtitle = "Enter your license key to continue";

    private bool _hasLicense;
    private string? _busyTitle;
    private string? _busyDetail;
    private string? _keptCode;

    public event EventHandler<LicenseActivatedEventArgs>? Activated;
    public event EventHandler? ContinueRequested;

    /// <summary>Current title and subtitle, kept in sync so the busy view can restore them.</summary>
    private string _title = ActivateTitle;
    private string _subtitle = ActivateSubtitle;

    public LicensePage()
    {
        InitializeComponent();

        OtpInput.CodeChanged += (_, _) => UpdateActivateButton();

        ActivateButton.Click += async (_, _) => await ValidateEnteredCodeAsync();
        OtpInput.Submitted += async (_, _) =>
        {
            // Submitted validates only while Activate is shown and enabled, so a code completed
            // during a request does not start a second one.
            if (ActivateButton.IsVisible && ActivateButton.IsEnabled)
                await ValidateEnteredCodeAsync();
        };

        // Enter anywhere on the page validates — unless it is the button's own keypress (a
        // Primary button's bubbled Enter would submit twice), the field already holds a complete
        // code (its Submitted event validates it), or the activate button is not in play.
        AddHandler(KeyDownEvent, async (_, e) =>
        {
            // Enter with a modifier, such as Shift+Enter, is left alone.
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
            if (e.Source is Button) return;
            if (OtpInput.IsKeyboardFocusWithin && OtpInput.IsComplete) return;
            if (!ActivateButton.IsVisible || !ActivateButton.IsEnabled) return;
            e.Handled = true;
            await ValidateEnteredCodeAsync();
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        ManageLink.Tapped += (_, _) => Links.Open(AppConfig.ManageLicenseUrl);
        ContinueButton.Click += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);
        BuyLink.Tapped += (_, _) => Links.Open(AppConfig.BuyLicenseUrl);

        UpdateActivateButton();
    }

    /// <summary>
    /// Validates the kept license against the server when it is stale or carries no products;
    /// while this runs the page shows its progress view. Returns the validated license, or null —
    /// in which case the page is back on the inactive state with an error message.
    /// </summary>
    public async Task<LicenseInfo?> TryAutoValidateAsync()
    {
        if (!LicenseService.IsInitialized) return null;
        var service = LicenseService.Instance;
        var cached = service.CurrentLicense;
        if (cached == null) return null;

        // A current cache that still carries the validated product data needs no round trip at
        // all. A cache whose last validation stored nothing goes to the server again.
        if (service.IsCurrentLicenseFresh && cached.Products is { Length: > 0 })
        {
            AppLogger.Log($"[Installer] Auto-validate: using cache ({cached.Products.Length} products)");
            return cached;
        }
        if (cached.Products is not { Length: > 0 })
            AppLogger.Log("[Installer] Auto-validate: cache has no products, forcing online revalidation");

        // The active state is set first so the busy view saves its title and subtitle, and
        // restores them when it clears.
        ShowActive(cached);
        ShowBusy("Checking your license...");
        var key = cached.Code;
        LicenseResult? result = null;
        try
        {
            result = await service.ValidateAsync(key, @explicit: false);
        }
        finally
        {
            // Without a validated license the progress view goes away, also when the call threw.
            if (result is not { HasLicense: true, License: not null })
                ShowBusy(null);
        }

        if (result is { HasLicense: true, License: { } license })
            return license;

        // A missing result is treated as a network error.
        var status = result?.Status ?? LicenseStatus.NetworkError;
        var rejectedBy = service.SettleRejected(cached, status);
        ShowInactive();
        // When SettleRejected returns true, the key is kept and shown masked, so Activate can
        // retry it without retyping.
        if (rejectedBy)
        {
            _keptCode = key;
            OtpInput.Placeholder = Masked(key);
        }
        // NetworkError and Unknown get a connection hint. Other statuses show the server's
        // message, or a prompt for the key.
        if (status is LicenseStatus.NetworkError or LicenseStatus.Unknown)
            ShowError("Could not reach the license server. Check your internet connection and press Activate to try again.");
        else
            ShowError(result?.ErrorMessage ?? "Your license could not be verified. Enter your license key.");
        UpdateActivateButton();
        return null;
    }

    /// <summary>A license is active: license icon, green, and the details readout.</summary>
    public void ShowActive(LicenseInfo license)
    {
        _hasLicense = true;
        // An active license drops any kept key, so UsesKeptCode is false from here on.
        _keptCode = null;
        KeyIconPath.Classes.Set("Success", true);
        _title = "Your license is active";
        var person = string.IsNullOrWhiteSpace(license.CompanyName)
            ? license.Name
            : $"{license.Name} · {license.CompanyName}";
        _subtitle = JoinParts(TypeLabel(license.Type), person);
        OtpInput.Clear();
        OtpInput.Placeholder = Masked(license.Code);
        InfoText.Text = JoinParts(
            license.ExpiresAt is { } ex ? $"Expires {TermsService.FormatDate(ex.ToLocalTime())}" : null,
            license is { CurrentDevices: { } cur, MaxDevices: { } max } ? $"{cur} of {max} devices" : null);
        // The separator appears only when there is expiry or device text to separate.
        InfoSeparator.IsVisible = InfoText.Text.Length > 0;
        InfoRow.IsVisible = true;
        // The badge shows for 0 to 30 days inclusive. Past dates give a negative count and hide
        // it.
        ExpiresSoonBadge.IsVisible = license.ExpiresAt is { } expires
            && (ordinalDays(expires) is { } days && days is >= 0 and <= 30);
        ExpiresSoonBadge.Text = ordinalDays(license.ExpiresAt) switch
        {
            0 => "Expires today",
            1 => "1 day left",
            var count => $"{count} days left",
        };
        ErrorAlert.IsVisible = false;
        Refresh();

        // Counts local calendar days, not 24-hour spans: an expiry at 00:30 tomorrow gives 1, "1
        // day left".
        int? ordinalDays(DateTime? value) =>
            value is { } e ? (e.ToLocalTime().Date - DateTime.Today).Days : null;
    }

    private void ShowInactive()
    {
        _hasLicense = false;
        KeyIconPath.Classes.Set("Success", false);
        _title = ActivateTitle;
        _subtitle = ActivateSubtitle;
        OtpInput.Placeholder = null;
        InfoRow.IsVisible = false;
        Refresh();
    }

    /// <summary>
    /// Shows (or, with a null message, clears) the progress view: title → message, subtitle →
    /// detail, key icon → spinner, field and buttons out of the way.
    /// </summary>
    public void ShowBusy(string? message, string? detail = null)
    {
        _busyTitle = message;
        _busyDetail = detail;
        Refresh();
    }

    /// <summary>Applies current state: busy view, header, info row and button visibility.</summary>
    private void Refresh()
    {
        // Busy depends on the title alone; a detail passed with a null message is ignored.
        var busy = _busyTitle != null;
        TitleText.Text = _busyTitle ?? _title;
        // With no detail, the busy view keeps the normal subtitle.
        SubtitleText.Text = busy ? (_busyDetail ?? _subtitle) : _subtitle;
        KeyIconPath.IsVisible = !busy;
        BusyIcon.IsVisible = busy;
        OtpInput.IsEnabled = !busy;
        // An error is hidden when busy starts and is not shown again when it ends.
        if (busy) ErrorAlert.IsVisible = false;
        BuyRow.IsVisible = !busy && !_hasLicense;
        ActiveFooter.IsVisible = !busy;
        UpdateActivateButton();
    }

    /// <summary>Variant and label for a license type.</summary>
    public static (BadgeVariant Variant, string Label) TypeOf(string? type) => type?.ToLowerInvariant() switch
    {
        "beta" => (BadgeVariant.Outline, "Beta"),
        "teams" => (BadgeVariant.Info, "Teams"),
        "individual" => (BadgeVariant.Secondary, "Individual"),
        _ => (BadgeVariant.Secondary, "License"),
    };

    /// <summary>Badge label for a known type, null for any other.</summary>
    private static string? TypeLabel(string? type) => type?.ToLowerInvariant() is "beta" or "teams" or "individual"
        ? TypeOf(type).Label
        : null;

    private static string Masked(string code) => LicenseInfo.MaskCode(code);

    /// <summary>A kept key and nothing typed over it.</summary>
    private bool UsesKeptCode => _keptCode != null && string.IsNullOrEmpty(OtpInput.Code);

    /// <summary>Joins the non-empty parts to one sentence with middots.</summary>
    private static string JoinParts(params string?[] parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// The Activate button is enabled with a complete code or an untouched kept key. It is hidden
    /// while busy and when a license is active with no complete code typed; Continue takes its
    /// place then.
    /// </summary>
    private void UpdateActivateButton()
    {
        ActivateButton.IsEnabled = OtpInput.IsComplete || UsesKeptCode;
        // With an active license, Activate appears only once a complete new code is typed, so a
        // different license can replace the active one.
        ActivateButton.IsVisible = _busyTitle == null && (!_hasLicense || OtpInput.IsComplete);
        ContinueButton.IsVisible = _hasLicense && !ActivateButton.IsVisible;
    }

    private async Task ValidateEnteredCodeAsync()
    {
        if (!LicenseService.IsInitialized) return;
        if (!OtpInput.IsComplete && !UsesKeptCode) return;   // nothing valid: Activate is disabled, no hints
        var code = UsesKeptCode ? _keptCode! : OtpInput.Code;
        ErrorAlert.IsVisible = false;
        // Stay non-interactive for the whole round trip — a second submit (Enter, auto-submit)
        // while a request is in flight would race the running one.
        ActivateButton.IsEnabled = false;
        ControlAssist.SetShowProgress(ActivateButton, true);
        try
        {
            var result = await LicenseService.Instance.ValidateAsync(code, @explicit: true);
            if (result is { HasLicense: true, License: { } license })
            {
                OtpInput.Clear();
                Activated?.Invoke(this, new LicenseActivatedEventArgs(license, activatedNow: true));
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Validation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] License activation failed: " + ex.Message);
            ShowError("Something went wrong. " + ErrorText.Hint(ex));
        }
        finally
        {
            ControlAssist.SetShowProgress(ActivateButton, false);
            UpdateActivateButton();
        }
    }

    private void ShowError(string message)
    {
        ErrorAlert.Message = message;
        ErrorAlert.IsVisible = true;
    }
}
