using Avalonia.Threading;
using MeldeTix.Licensing.Controls;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;

namespace MeldeTix.Licensing;

/// <summary>
/// License service singleton. Keeps the cached license fresh with a lighter check.
///
/// Architecture:
/// - Cache (fresh window): No API call needed, immediate startup
/// - If cache expires: Call ValidateAsync() to refresh cache
/// - API: Full validation on explicit request or cache expiration
/// </summary>
public class LicenseService
{
    private static LicenseService? _instance;
    private readonly LicenseValidator _validator;
    private readonly LicenseStorage _storage;
    private TaskCompletionSource<LicenseResult>? _tcs;
    private SheetHandle? _sheetHandle;
    private string? _onlineConfirmedCode;
    private bool _backgroundRecheckRunning;
    private DateTime? _lastCheckNowUtc;

    public const string DefaultLicenseApiBaseUrl = "https://license-api.example";

    /// <summary>Singleton instance.</summary>
    public static LicenseService Instance =>
        _instance ?? throw new InvalidOperationException("LicenseService not initialized. Call LicenseService.Initialize() in AppConfig first.");

    /// <summary>True once <see cref="Initialize"/> has run and wired the MeldeTix.UI license-proof and user-identity providers.</summary>
    public static bool IsInitialized => _instance != null;

    /// <summary>
    /// Initialize the license service. Call this once in AppConfig.
    ///
    /// <para><paramref name="productId"/>: this app's own product id, sent with every validation outside accept-any mode.</para>
    /// <para><paramref name="licenseApiBaseUrl"/>: base of the license API. Defaults to <see cref="DefaultLicenseApiBaseUrl"/>.</para>
    /// <para><paramref name="acceptAnyProduct"/>: validates with <c>productId "*"</c> (any product on the license) instead of <c>productId</c>.</para>
    /// <para><paramref name="requireLicense"/>: when true the app is gated on a valid license - the license sheet is reopened until a valid license exists. Defaults to false: the app runs without a license until a sheet asks for one.</para>
    /// </summary>
    public static void Initialize(
        string appName,
        string productId,
        string? licenseApiBaseUrl = null,
        string? websiteUrl = null,
        string? buyLicenseUrl = null,
        string? manageLicenseUrl = null,
        string? contactUrl = null,
        string? catalogUrl = null,
        bool acceptAnyProduct = false,
        bool requireLicense = false)
    {
        // Replaces any existing instance; calling this again rewires all providers below to the
        // new one.
        _instance = new LicenseService(appName, productId, licenseApiBaseUrl ?? DefaultLicenseApiBaseUrl, websiteUrl, buyLicenseUrl, manageLicenseUrl, contactUrl, catalogUrl, acceptAnyProduct, requireLicense);

        // Wire up the license proof provider
        MeldeTix.UI.Core.LicenseProof.Provider = () =>
        {
            // Reads _instance on every call, so a later Initialize is picked up without rewiring.
            var service = _instance;
            var license = service?.CurrentLicense;
            // The signed proof is handed out only while the license grants access; held, expired
            // or unverified licenses yield null.
            return service != null && license != null && service.HasValidLicense ? license.Signed : null;
        };

        // Wire up the user identity provider
        MeldeTix.UI.Core.UserIdentity.Provider = () =>
        {
            var license = _instance?.CurrentLicense;
            return license == null ? (null, null) : (license.Name, license.Email);
        };

        // License-bound data lives beside the stored license
        MeldeTix.UI.Core.LicenseBoundData.Current = new LicenseBoundDataStore(_instance._storage, () => _instance?.CurrentLicense?.Code);

        // Preferences shows the "restore dismissed features" section (Licensing-hosted)
        MeldeTix.UI.Controls.PreferencesControl.AdditionalSectionFactory = () => new Controls.RestoreDismissedFeaturesControl();
    }

    /// <summary>Fires (on the UI thread) after the current license changed - refresh any license display.</summary>
    public static event Action? LicenseChanged;

    /// <summary>
    /// ValidateAsync also runs from the background loop on a pool thread, so handlers are always
    /// invoked on the UI thread. On the UI thread they run inline.
    /// </summary>
    private static void RaiseLicenseChanged()
    {
        if (Dispatcher.UIThread.CheckAccess())
            LicenseChanged?.Invoke();
        else
            Dispatcher.UIThread.Post(() => LicenseChanged?.Invoke());
    }

    // ========================================
    // App configuration
    // ========================================

    /// <summary>App name; shown in the license sheet title.</summary>
    public string AppName { get; }
    /// <summary>This app's own product id; used for validation and product lookups outside accept-any mode.</summary>
    public string ProductId { get; }
    /// <summary>App website.</summary>
    public string? WebsiteUrl { get; }
    /// <summary>Buy-a-license page.</summary>
    public string? BuyLicenseUrl { get; }
    /// <summary>Manage-license page.</summary>
    public string? ManageLicenseUrl { get; }
    /// <summary>Contact / help page.</summary>
    public string? ContactUrl { get; }
    /// <summary>Product catalog URL.</summary>
    public string? CatalogUrl { get; }
    /// <summary>True = validation accepts any product on the license (productId "*"), and any stored license is loaded at start.</summary>
    public bool AcceptAnyProduct { get; }
    /// <summary>True if this app will not run without a valid license: the license sheet is reopened until one exists.</summary>
    public bool RequireLicense { get; }

    /// <summary>
    /// Current license information.
    /// </summary>
    public LicenseInfo? CurrentLicense { get; private set; }

    /// <summary>
    /// True if app is currently licensed.
    /// </summary>
    public bool IsLicensed => CurrentLicense != null;

    /// <summary>
    /// True only while the license still grants access: held licenses and expired or
    /// past-grace offline licenses don't count.
    /// </summary>
    public bool HasValidLicense
    {
        get
        {
            var license = CurrentLicense;
            return license != null && HasAccess(license);
        }
    }

    /// <summary>
    /// Needs both a proof on this device and a code confirmed by the server in this session.
    /// </summary>
    private bool IsConfirmedOnline(LicenseInfo license) =>
        license.Verified is not null && IdComparer.EqualsOrdinal(license.Code, _onlineConfirmedCode);

    private bool IsUnverifiedDemo(LicenseInfo license) =>
        license.IsDemo && !IsConfirmedOnline(license);

    private bool HasAccess(LicenseInfo license)
    {
        var signed = license.Verified;
        if (signed == null) return false; // never verified against THIS device
        if (license.HeldStatus != null) return false; // the server said no - only a check-up restores access
        var now = DateTime.UtcNow;
        // Expiry is checked before the online confirmation, so even a license the server confirmed
        // this session ends at its signed expiry.
        if (LicenseSignature.IsExpired(signed, now)) return false;
        // Confirmed by the server this session - no offline grace needed
        if (IsConfirmedOnline(license)) return true;
        // Everything else proves itself offline
        return LicenseSignature.CheckOffline(signed, now, OfflineRecheckDays,
            license.LastSeenUtc) == OfflineAccess.Ok;
    }

    /// <summary>
    /// Moves the stored last-seen time forward to the current clock (at most about once an hour).
    /// </summary>
    private void TouchLastSeen(LicenseInfo license)
    {
        var now = DateTime.UtcNow;
        // Throttles writes to about one an hour: last seen 10:00 and now 10:40 skips, now 11:00
        // stores. A stored time ahead of the clock is never moved back, since the check skips
        // while now is under that time plus an hour.
        if (license.LastSeenUtc is { } last && now < last + TimeSpan.FromHours(1)) return;
        license.LastSeenUtc = now;
        // A failed save is only logged; the in-memory time is already updated.
        try { _storage.Save(license); } catch (Exception ex) { PackageLog.Warn("License", $"Could not store the last-seen time: {ex.Message}"); }
    }

    /// <summary>
    /// True if the feature given by its product id is available: unregistered features never are,
    /// free features always are, otherwise the current license must grant access and include that product.
    /// </summary>
    public static bool HasFeature(string featureProductId)
    {
        // Order matters: an unregistered id is never licensed, even when the license lists it.
        var feature = GetFeature(featureProductId);
        if (feature == null) return false; // unregistered features are never considered licensed
        if (!feature.RequireLicense) return true; // always free
        if (IsInitialized)
        {
            var license = Instance.CurrentLicense;
            // Uses HasAccess, so a held or expired license grants no features even though it is
            // still loaded.
            if (license != null && Instance.HasAccess(license))
                return license.HasProduct(featureProductId);
        }
        return false;
    }

    /// <summary>
    /// Feature catalog. Register optionally in AppConfig:
    /// LicenseService.RegisterFeatures(new() { Id = ..., Name = ..., RequireLicense = ... });
    /// </summary>
    private static readonly List<FeatureProduct> _features = [];

    public static void RegisterFeature(FeatureProduct feature) => _features.Add(feature);

    public static void RegisterFeatures(params FeatureProduct[] features) => _features.AddRange(features);

    /// <summary>
    /// With duplicate registrations, the first one registered wins.
    /// </summary>
    public static FeatureProduct? GetFeature(string featureProductId) =>
        _features.FirstOrDefault(f => IdComparer.EqualsOrdinal(f.Id, featureProductId));

    public static IReadOnlyList<FeatureProduct> Features => _features;

    // ========================================
    // Local validation configuration
    // ========================================

    /// <summary>
    /// How fresh (in hours) a cached license must be to skip the server. Default: 24 hours.
    /// </summary>
    public int OnlineRecheckHours { get; set; } = 24;
    /// <summary>
    /// Offline grace in days used by the offline check.
    /// Default: 7 days.
    /// </summary>
    public int OfflineRecheckDays { get; set; } = 7;
    /// <summary>
    /// While the app runs, it looks at the license in the background
    /// every this many minutes. Minimum 5 minutes.
    /// Default: 60 minutes.
    /// </summary>
    public int BackgroundRecheckMinutes { get; set; } = 60;
    /// <summary>
    /// Cooldown for "Refresh Now" (user-initiated check), in seconds.
    /// Prevents spam, allows frequent retries. Default: 60 seconds (1 minute).
    /// </summary>
    public int CheckNowCooldownSeconds { get; set; } = 60;

    private LicenseService(string appName, string productId, string licenseApiBaseUrl, string? websiteUrl, string? buyLicenseUrl, string? manageLicenseUrl, string? contactUrl, string? catalogUrl, bool acceptAnyProduct = false, bool requireLicense = false)
    {
        AppName = appName;
        ProductId = productId;
        WebsiteUrl = websiteUrl;
        BuyLicenseUrl = buyLicenseUrl;
        ManageLicenseUrl = manageLicenseUrl;
        ContactUrl = contactUrl;
        CatalogUrl = catalogUrl;
        AcceptAnyProduct = acceptAnyProduct;
        RequireLicense = requireLicense;
        _validator = new LicenseValidator(licenseApiBaseUrl);
        _storage = new LicenseStorage(AppPaths.AccountFolder);

        // Accept-any mode picks among every stored license: non-held ones first (false sorts
        // before true), then the most recently validated. A held license is chosen only when every
        // stored license is held.
        if (acceptAnyProduct)
            CurrentLicense = _storage.LoadAll().OrderBy(l => l.HeldStatus != null).ThenByDescending(l => l.ValidatedAt).FirstOrDefault();
        else
            CurrentLicense = _storage.LoadForProduct(productId);

        // Re-check the stored proof on this device - a license copied over from
        // another computer stays unverified (until it checks with the server)
        if (CurrentLicense != null)
        {
            // Accept-any mode passes a null product so the proof is checked for this device and
            // machine only. Without a valid proof the license still loads but Verified stays null,
            // so HasAccess is false until an online check succeeds.
            var signed = LicenseSignature.VerifyFor(CurrentLicense, acceptAnyProduct ? null : productId, _storage.GetOrCreateDeviceId(), MachineIdentity.Get());
            if (signed != null)
                LicenseSignature.Apply(CurrentLicense, signed);
            else
                PackageLog.Warn("License", "Stored license has no valid signature for this device/product - online validation required");
            PackageLog.Debug("License", $"Cache loaded - acceptAnyProduct: {acceptAnyProduct}, verified: {signed != null}, validatedAt: {CurrentLicense.ValidatedAt:u}, expiresAt: {CurrentLicense.ExpiresAt?.ToString("u") ?? "none"}");

            // Auto-populate user name/email in CONFIG settings if available
            SaveUserProfile(CurrentLicense);
        }
        else
        {
            PackageLog.Debug("License", $"No cached license found for this product (acceptAnyProduct: {acceptAnyProduct})");
        }
    }

    /// <summary>
    /// Show the license sheet.
    ///
    /// STRATEGY (cache-first):
    /// 1. A demo license is ALWAYS verified online at start: still active with the
    ///    server -> go; offline -> sheet with the code kept for a retry; otherwise
    ///    the sheet with the server's reason
    /// 2. A fresh cache hit -> go immediately, ZERO server calls
    /// 3. Cache expired -> check with the server:
    ///    - still active: go with the refreshed license
    ///    - no internet but usable offline: go
    ///    - otherwise unreachable or an error: keep the stored license, show the sheet
    ///    - this app not on the license: keep the stored code, show the app-switched sheet
    ///    - the code itself is gone (unknown, device revoked, demo ended): remove it, show the sheet
    ///    - any other rejection: hold the license, show the sheet
    /// 4. No cache -> a stored license for another app is checked first, then the sheet opens
    /// </summary>
    public async Task<LicenseResult> ShowAsync()
    {
        PackageLog.Debug("License", $"ShowAsync started - OnlineRecheckHours: {OnlineRecheckHours}, OfflineRecheckDays: {OfflineRecheckDays}");

        LicenseStatus? initialStatus = null;
        string? initialCode = null;

        // Demo code: no cache, no offline - always check with the server at start
        if (CurrentLicense is { IsDemo: true } demoLicense)
        {
            var demoResult = await VerifyDemoAtStartAsync(demoLicense);
            if (demoResult.HasLicense)
                return demoResult;

            initialStatus = demoResult.Status;
            // Only the offline case prefills the code for a one-click retry.
            if (demoResult.Status == LicenseStatus.DemoOffline)
                initialCode = demoLicense.Code;
        }
        else if (CurrentLicense != null)
        {
            // NaN when there is no proof; used only for the log lines below.
            var ageHours = CurrentLicense.Verified is { } sig ? (DateTime.UtcNow - sig.IssuedAt).TotalHours : double.NaN;
            var offline = LicenseSignature.CheckOffline(CurrentLicense.Verified, DateTime.UtcNow, OfflineRecheckDays, CurrentLicense.LastSeenUtc);
            PackageLog.Debug("License", $"Cache found - hours since validation: {ageHours:F1}, offline state: {offline}");

            // Always false for demo and held licenses, so they always reach the server here.
            if (IsCacheFresh(CurrentLicense))
            {
                // Checked recently - start without any network call, and keep checking in the background
                PackageLog.Debug("License", $"✓ Cache still fresh ({ageHours:F1}h < {OnlineRecheckHours}h) - skipping API call");
                TouchLastSeen(CurrentLicense);
                StartBackgroundRecheck();
                return new LicenseResult { HasLicense = true, Status = LicenseStatus.Valid, License = CurrentLicense };
            }

            PackageLog.Debug("License", $"Cache expired ({ageHours:F1}h > {OnlineRecheckHours}h) - calling API...");

            // On success ValidateAsync already replaces CurrentLicense and saves it.
            var result = await ValidateAsync(CurrentLicense.Code);

            if (result.HasLicense)
            {
                PackageLog.Debug("License", "✓ API revalidation successful - license valid");
                StartBackgroundRecheck();
                return result;
            }

            // Offline allowed, but only if the server can't be reached AND
            // the cached license is still usable without the server
            if (result.Status == LicenseStatus.NetworkError && IsValidOffline(CurrentLicense))
            {
                // IsValidOffline also moves the stored last-seen time forward.
                PackageLog.Debug("License", "✓ No internet but cache valid offline - continuing");
                return new LicenseResult { HasLicense = true, Status = LicenseStatus.Valid, License = CurrentLicense };
            }

            // The license on file can't be revalidated right now - the sheet opens
            // with the message and the stored code
            if (result.Status is LicenseStatus.NetworkError or LicenseStatus.Error)
            {
                PackageLog.Warn("License", $"✗ Revalidation not possible ({result.Status}) and not usable offline ({offline}) - keeping license, showing sheet");
                // The held reason, if any, wins over the transport error for the sheet's message.
                // Error maps to ValidationFailed.
                initialStatus = CurrentLicense.HeldStatus ?? (result.Status == LicenseStatus.NetworkError ? LicenseStatus.NetworkError : LicenseStatus.ValidationFailed);
                // The code is prefilled for a retry. Only the in-memory license is cleared just
                // below; storage keeps it.
                initialCode = CurrentLicense.Code;
                // The stored license stays; only its active use ends
                CurrentLicense = null;
            }
            // A valid answer for another application just means THIS app is not on it
            else if (result.Status == LicenseStatus.ProductNotLicensed)
            {
                PackageLog.Warn("License", $"✗ Revalidation: this app is not on the license (other apps on it: {result.LicensedApps.Count}) - keeping the stored code");
                initialStatus = result.Status;
                // ProductNotLicensed neither holds nor prefills the code; initialCode stays null.
                CurrentLicense = null;
                // Waits until the user chooses another license, and only then does the license
                // sheet below open. With no other apps on the license, it goes straight to the
                // sheet.
                if (result.LicensedApps.Count > 0) await ShowAppSwitchedAsync(result.LicensedApps);
            }
            // The code itself is gone - remove it
            else if (ForgetsCode(result.Status))
            {
                PackageLog.Warn("License", $"✗ Revalidation failed - status: {result.Status}, removing license, showing sheet");
                initialStatus = result.Status;
                var code = CurrentLicense.Code;
                CurrentLicense = null;
                // The in-memory license is cleared before the stored copy is removed.
                _storage.Remove(code);
            }
            // Any other rejection - hold the license and keep the code
            else
            {
                PackageLog.Warn("License", $"✗ Revalidation failed - status: {result.Status}, keeping the stored code, showing sheet");
                initialStatus = result.Status;
                initialCode = CurrentLicense.Code;
                // Held before being cleared, so FindHeld can restore the "held" display after a
                // restart.
                Hold(CurrentLicense, result.Status);
                CurrentLicense = null;
            }
        }
        else
        {
            // No usable cache for this application - maybe a license for ANOTHER app sits
            // in storage, which is checked with the server first
            var other = FindLicenseForOtherApp();
            if (other != null)
            {
                PackageLog.Debug("License", $"No cached license for this app, but a stored license for another app - checking online");
                // Validated with this app's product id; success makes the other license the
                // current one.
                var result = await ValidateAsync(other.Code);
                if (result.HasLicense)
                {
                    PackageLog.Debug("License", "✓ The stored license covers this app after all");
                    StartBackgroundRecheck();
                    return result;
                }
                // ProductNotLicensed with no other apps, or any other failure, falls through to a
                // plain sheet with no initial status.
                if (result.Status == LicenseStatus.ProductNotLicensed && result.LicensedApps.Count > 0)
                {
                    PackageLog.Warn("License", $"✗ This app is not on the stored license (other apps on it: {result.LicensedApps.Count}) - showing the app-switched sheet");
                    initialStatus = result.Status;
                    await ShowAppSwitchedAsync(result.LicensedApps);
                }
            }
            else PackageLog.Debug("License", "No cached license - showing sheet");
        }

        // RunContinuationsAsynchronously keeps the awaiting code in ShowAsync from running inline
        // inside TrySetResult in CompleteWithLicense, which still has a toast to post.
        _tcs = new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sheetHandle = LicenseSheetLauncher.Show(AppName, false, initialStatus, null, null, initialCode: initialCode);
        // Completes only through CompleteWithLicense. EnforceLicenseGate replaces this completion
        // source with a new one.
        return await _tcs.Task;
    }

    /// <summary>
    /// True if a license other than the one in use is stored on this device and includes
    /// <paramref name="productId"/>. Local check, no network.
    /// </summary>
    public bool HasOtherStoredLicenseFor(string productId) =>
        _storage.LoadAll().Any(l => !IdComparer.EqualsOrdinal(l.Code, CurrentLicense?.Code) && l.HasProduct(productId));

    /// <summary>
    /// The most recently validated stored non-demo license - outside accept-any mode only (accept-any mode already loads every stored license), candidate for the startup check.
    /// </summary>
    private LicenseInfo? FindLicenseForOtherApp() =>
        !AcceptAnyProduct
            ? _storage.LoadAll().Where(l => !l.IsDemo && !string.IsNullOrWhiteSpace(l.Code)).OrderByDescending(l => l.ValidatedAt).FirstOrDefault()
            : null;

    /// <summary>
    /// Shows the app-switched sheet and waits until the user chooses to use another license.
    /// </summary>
    private Task ShowAppSwitchedAsync(IReadOnlyList<LicensedApp> apps)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ShowAppSwitchedGate(apps, () => done.TrySetResult());
        return done.Task;
    }

    /// <summary>
    /// Opens the app-switched sheet - it reopens when closed until another license is chosen or a valid license exists.
    /// </summary>
    private void ShowAppSwitchedGate(IReadOnlyList<LicensedApp> apps, Action onUseAnotherLicense)
    {
        // Tracked per opening; each reopened gate starts with its own flag.
        var chosen = false;
        _sheetHandle = AppSwitchedSheetLauncher.Show(AppName, ProductId, apps, ManageLicenseUrl,
            onUseAnotherLicense: () =>
            {
                chosen = true;
                onUseAnotherLicense();
            },
            onClosed: () =>
            {
                // Reopens forever until the user picks another license or a valid license exists.
                // Posting lets the current close finish before the sheet opens again.
                if (chosen || HasValidLicense) return;
                PackageLog.Warn("License", "App-switched sheet closed without a choice - reopening");
                Dispatcher.UIThread.Post(() => ShowAppSwitchedGate(apps, onUseAnotherLicense));
            }, false);
    }

    /// <summary>
    /// The single check a demo gets at app start (no cache, no offline):
    ///
    /// STILL ACTIVE with the server -> go
    /// NO INTERNET -> not usable, but the license is kept for a retry
    /// BUILD TYPE MISMATCH, ERROR, APP UPDATE REQUIRED -> not usable, the license is kept
    /// ANYTHING ELSE -> the license is removed
    /// </summary>
    private async Task<LicenseResult> VerifyDemoAtStartAsync(LicenseInfo demo)
    {
        PackageLog.Debug("License", "Demo license - checking online at start (no cache, no offline mode)");

        var result = await ValidateAsync(demo.Code);
        if (result.HasLicense)
        {
            PackageLog.Debug("License", "✓ Demo license confirmed by the server");
            return result;
        }

        // Offline at start: the license is NOT removed - show the sheet with the
        // message and keep the code so the user can retry with one click
        var status = result.Status == LicenseStatus.NetworkError ? LicenseStatus.DemoOffline : result.Status;
        // NetworkError becomes DemoOffline. These four statuses keep the stored demo; any other
        // status removes it.
        bool keepLicense = status is LicenseStatus.DemoOffline or LicenseStatus.BuildTypeMismatch
            or LicenseStatus.Error or LicenseStatus.AppUpdateRequired;

        PackageLog.Warn("License", $"✗ Demo license not usable at start - status: {status}, {(keepLicense ? "keeping" : "removing")} stored license");
        if (!keepLicense)
            _storage.Remove(demo.Code);
        // Clears only if this demo is still the current license; otherwise the current one is left
        // alone.
        if (IdComparer.EqualsOrdinal(CurrentLicense?.Code, demo.Code))
        {
            CurrentLicense = null;
            RaiseLicenseChanged();
        }

        return new LicenseResult
        {
            HasLicense = false,
            Status = status,
            ErrorMessage = status == LicenseStatus.DemoOffline
                ? "This demo license needs an internet connection when the app starts. Connect to the internet and try again."
                : result.ErrorMessage
        };
    }

    /// <summary>
    /// Startup license check without a sheet: with a fresh cached license nothing is
    /// asked - with an expired one the license is checked, and a problem is shown as a toast.
    /// </summary>
    public async Task VerifyOnStartupAsync()
    {
        var lic = CurrentLicense;
        if (lic == null)
            return; // Sheet will show

        if (lic.IsDemo)
        {
            // A demo already confirmed online this session is not checked again; only an
            // unconfirmed demo goes to the server here.
            if (!IsUnverifiedDemo(lic))
                return;

            var result = await VerifyDemoAtStartAsync(lic);
            if (!result.HasLicense)
                ShowStartupToast(result.Status == LicenseStatus.DemoEnded ? "Demo ended" : "Demo license not active", result.ErrorMessage ?? LicenseValidator.MessageFor(result.Status));
            return;
        }

        if (!IsCacheFresh(lic))
        {
            var result = await ValidateAsync(lic.Code);
            // keepCode null lets ForgetsCode decide whether the code is removed or held.
            if (!result.HasLicense && IsDefinitiveNo(result.Status))
            {
                PackageLog.Warn("License", $"Startup validation: rejected ({result.Status})");
                await ApplyRejectionAsync(lic, result, keepCode: null);
                return;
            }
            else if (!result.HasLicense && !HasValidLicense)
            {
                // The cached license is no longer usable
                PackageLog.Warn("License", $"Startup validation failed ({result.Status}) and the license is not usable offline");
                // HasValidLicense is read after ValidateAsync, so a license still usable offline
                // gets no toast. A held status takes priority for both title and message.
                var message = lic.HeldStatus is { } held
                    ? LicenseValidator.MessageFor(held)
                    : result.Status == LicenseStatus.NetworkError ? "Connect to the internet once to verify your license." : result.ErrorMessage ?? LicenseValidator.MessageFor(result.Status);
                var title = lic.HeldStatus is { } heldStatus ? HeldTitle(heldStatus) : "License not verified";
                ShowStartupToast(title, message);
            }
        }

        // Keep the running app in step with the server
        StartBackgroundRecheck();
    }

    /// <summary>Posts a warning toast on the UI thread (no-op if toasts are not set up).</summary>
    private static void ShowStartupToast(string title, string message)
    {
        // Failures are caught inside the posted action, so a missing toast manager only logs.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                ToastBuilderExtensions.CreateToast(MeldeTixApp.ToastManager, title)
                    .WithContent(message)
                    .ShowWarning();
            }
            catch (Exception ex)
            {
                PackageLog.Debug("License", $"Startup toast failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Validate license code against server.
    /// <paramref name="explicit"/> is passed on to the server for a deliberate user action.
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(string code, bool @explicit = false)
    {
        // Accept-any mode validates with the wildcard so it matches every product
        var validationProductId = AcceptAnyProduct ? "*" : ProductId;

        PackageLog.Debug("License", $"ValidateAsync - calling API (acceptAnyProduct: {AcceptAnyProduct}, explicit: {@explicit})");

        var deviceId = _storage.GetOrCreateDeviceId();
        var deviceName = Environment.MachineName;

        var result = await _validator.ValidateAsync(code, validationProductId, deviceId, deviceName, @explicit);

        // Device mismatch -> fresh device id, try again
        if (result.Status == LicenseStatus.DeviceMismatch)
        {
            // Exactly one retry with a regenerated device id. A second DeviceMismatch is returned
            // to the caller as is.
            deviceId = _storage.RegenerateDeviceId();
            result = await _validator.ValidateAsync(code, validationProductId, deviceId, deviceName, @explicit);
        }

        if (result.HasLicense && result.License != null)
        {
            // Bind the license to this device (no key copying)
            result.License.DeviceId = deviceId;
            // Last-seen starts at the server's signing time, so the offline grace is counted from
            // the moment of validation.
            result.License.LastSeenUtc = result.License.Verified?.IssuedAt ?? DateTime.UtcNow;

            // Marks this code as confirmed by the server for the rest of the session. From then on
            // HasAccess skips the offline grace check for it, but the signed expiry still applies.
            _onlineConfirmedCode = result.License.Code;
            CurrentLicense = result.License;
            // Saving here is not wrapped; a storage exception propagates to the caller after
            // CurrentLicense has already been replaced.
            _storage.Save(result.License);
            SaveUserProfile(result.License);
            PackageLog.Debug("License", $"API OK - saved to cache, validatedAt: {result.License.ValidatedAt:u}, expiresAt: {result.License.ExpiresAt?.ToString("u") ?? "none"}");
            RaiseLicenseChanged();
        }
        else
        {
            PackageLog.Warn("License", $"API failed - status: {result.Status}, message: {result.ErrorMessage}");

            // A stored demo the server no longer knows has ended - remove it
            if (result.Status == LicenseStatus.NotFound)
            {
                // Only a stored demo with the trimmed code is affected; a NotFound for a regular
                // license passes through unchanged.
                var stored = _storage.LoadAll().FirstOrDefault(l => l.IsDemo && IdComparer.EqualsOrdinal(l.Code, code.Trim()));
                if (stored != null)
                {
                    PackageLog.Warn("License", "Stored demo license no longer exists on the server - demo ended, removing it");
                    _storage.Remove(code.Trim());
                    // Rewrites the result so callers see DemoEnded instead of NotFound.
                    // ForgetsCode and IsDefinitiveNo both treat it as final. A non-demo NotFound
                    // stays NotFound.
                    result.Status = LicenseStatus.DemoEnded;
                    result.ErrorMessage = "This demo has ended. Thank you for joining!";
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Open the license sheet manually (user clicked a license button in the host app).
    /// A held license on file shows its last known state.
    /// </summary>
    public void ShowSheet(Action? onClosed = null)
    {
        // The held display is used only when no license is active. ShowSheet never sets up a
        // completion source.
        var held = CurrentLicense == null ? FindHeld() : null;
        _sheetHandle = LicenseSheetLauncher.Show(AppName, true, held?.HeldStatus, onClosed: onClosed, initialCode: held?.Code);
    }

    /// <summary>
    /// Result of <see cref="RemoveLicenseAsync"/>.
    /// <paramref name="ReleasedOnServer"/> is false when the device was not released on the server.
    /// </summary>
    public sealed record RemoveLicenseResult(bool ReleasedOnServer);

    /// <summary>
    /// Remove current license - calls server first to free device slot, then clears local storage.
    /// </summary>
    public async Task<RemoveLicenseResult> RemoveLicenseAsync()
    {
        var releasedOnServer = true;
        // Demo licenses skip the server release call.
        if (CurrentLicense is { IsDemo: true })
        {
            // Demo license: the device stays registered on the server -
            // only the app's local copy is cleared, no release call
            releasedOnServer = false;
            PackageLog.Warn("License", "Demo license: device stays on the server (managed by MeldeTix), clearing local license");
            _storage.Remove(CurrentLicense.Code);
        }
        else if (CurrentLicense != null)
        {
            releasedOnServer = await _validator.RemoveDeviceAsync(CurrentLicense.Code, _storage.GetOrCreateDeviceId());
            PackageLog.Warn("License", releasedOnServer ? "Device released on server, clearing local license" : "Device could NOT be released on server, clearing local license anyway");
            // Local removal happens whether or not the server released the device.
            _storage.Remove(CurrentLicense.Code);
        }

        CurrentLicense = null;
        RaiseLicenseChanged();

        if (RequireLicense)
        {
            PackageLog.Warn("License", "License removed in an app that requires one - enforcing the license gate");
            EnforceLicenseGate();
        }

        return new RemoveLicenseResult(releasedOnServer);
    }

    /// <summary>Clear license without server call.</summary>
    public void ClearLicense()
    {
        if (CurrentLicense != null)
            _storage.Remove(CurrentLicense.Code);
        CurrentLicense = null;
        RaiseLicenseChanged();
        if (!RequireLicense) return; // the app runs without a license until a sheet asks for one
        EnforceLicenseGate();
    }

    /// <summary>
    /// Is the cached license still fresh enough to skip the API call?
    /// Demo and held licenses never are.
    /// </summary>
    private bool IsCacheFresh(LicenseInfo license)
    {
        if (license.IsDemo || license.HeldStatus != null)
            return false; // demo/held licenses always go to the server
        // Freshness depends on both the online recheck window and the offline grace, as well as
        // the last-seen time.
        return LicenseSignature.IsFresh(license.Verified, DateTime.UtcNow, OnlineRecheckHours, OfflineRecheckDays, license.LastSeenUtc);
    }

    /// <summary>True when the current license is fresh enough that <see cref="ShowAsync"/> would NOT call the server by itself - i.e. a check is only requested on demand.</summary>
    public bool IsCurrentLicenseFresh =>
        CurrentLicense is { } lic && IsCacheFresh(lic);

    /// <summary>
    /// Background loop that rechecks the license with the server once the cache is no
    /// longer fresh. Started at most once.
    /// </summary>
    private void StartBackgroundRecheck()
    {
        // Started at most once per service. The flag is never reset, so the loop runs for the
        // lifetime of the process.
        if (_backgroundRecheckRunning)
            return;

        _backgroundRecheckRunning = true;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // BackgroundRecheckMinutes is read on every cycle and clamped to at least 5: a
                    // setting of 2 waits 5 minutes. A changed value applies from the next wait.
                    await Task.Delay(TimeSpan.FromMinutes(Math.Max(5, BackgroundRecheckMinutes)));
                }
                catch (Exception)
                {
                    break;
                }

                try
                {
                    // Any failure is logged and the loop goes on to the next cycle.
                    await BackgroundRecheckOnceAsync();
                }
                catch (Exception ex)
                {
                    PackageLog.Warn("License", $"Background recheck failed: {ex.Message}");
                }
            }
        });
    }

    private async Task BackgroundRecheckOnceAsync()
    {
        var lic = CurrentLicense;
        if (lic == null)
            return;

        // Demo licenses are NEVER checked in the background
        if (lic.IsDemo)
            return;

        // Only check when the cache has expired - not every cycle
        if (IsCacheFresh(lic))
            return;

        var result = await ValidateAsync(lic.Code);
        if (result.HasLicense)
            return; // ValidateAsync already updated cache + state

        // ONLY definite server rejections count as a rejection
        if (!IsDefinitiveNo(result.Status))
        {
            // Temporarily unavailable (no internet, server down, ...): the stored license stays.
            // A license that has expired in the meantime still ends - the stored code is kept.
            var signed = lic.Verified;
            // Without a server answer the signed expiry still ends the license. keepCode true
            // holds it as Expired instead of removing it.
            if (signed != null && LicenseSignature.IsExpired(signed, DateTime.UtcNow))
            {
                PackageLog.Warn("License", $"Background recheck: no answer ({result.Status}) and the license has expired - closing, keeping the stored code");
                await ApplyRejectionAsync(lic, new LicenseResult { Status = LicenseStatus.Expired, ErrorMessage = LicenseValidator.MessageFor(LicenseStatus.Expired) }, keepCode: true);
                return;
            }

            PackageLog.Debug("License", $"Background recheck inconclusive ({result.Status}), keeping license");
            return;
        }

        // Reached only for a definitive server rejection; inconclusive answers returned above.
        PackageLog.Warn("License", result.Status == LicenseStatus.ProductNotLicensed ? $"Background recheck: this app is not on the license (other apps on it: {result.LicensedApps.Count}) - keeping the stored code" : $"Background recheck: server rejected this device/license ({result.Status}) - clearing local license");
        // The rejection decides the code's fate
        await ApplyRejectionAsync(lic, result);
    }

    /// <summary>
    /// NO means NO: the server explicitly said the license (or device) cannot be used.
    /// Everything else (no internet, server error, ...) is inconclusive.
    /// </summary>
    private static bool IsDefinitiveNo(LicenseStatus status) => status is
        LicenseStatus.Expired or
        LicenseStatus.Inactive or
        LicenseStatus.ProductNotLicensed or
        LicenseStatus.NotFound or
        LicenseStatus.UserInactive or
        LicenseStatus.DeviceCooldown or
        LicenseStatus.DeviceRevoked or
        LicenseStatus.DemoEnded;

    /// <summary>
    /// Did the server's reason name this code's own fate - the code no longer exists, this device was revoked, or the demo ended?
    /// </summary>
    internal static bool ForgetsCode(LicenseStatus status) => status is
        LicenseStatus.NotFound or
        LicenseStatus.DeviceRevoked or
        LicenseStatus.DemoEnded;

    /// <summary>Parks a rejected license on this device with the rejection reason - the code stays stored.</summary>
    private void Hold(LicenseInfo license, LicenseStatus status)
    {
        // The passed object is marked as held even when saving fails; only the stored copy may
        // lag.
        license.HeldStatus = status;
        try { _storage.Save(license); }
        catch (Exception ex) { PackageLog.Warn("License", $"Could not store the held status: {ex.Message}"); }
    }

    /// <summary>
    /// The most recently validated held license of this product - restores the "held
    /// because of ..." display after an app restart.
    /// </summary>
    private LicenseInfo? FindHeld() =>
        _storage.LoadAll()
            .Where(l => l.HeldStatus != null && !l.IsDemo && !string.IsNullOrWhiteSpace(l.Code))
            .Where(l => AcceptAnyProduct || l.HasProduct(ProductId))
            .OrderByDescending(l => l.ValidatedAt)
            .FirstOrDefault();

    /// <summary>
    /// Decides the fate of a stored license after a server rejection: forget it -> removed from storage; otherwise held, or left as is; returns whether the code stays stored.
    /// </summary>
    public bool SettleRejected(LicenseInfo license, LicenseStatus status)
    {
        // Transport failures decide nothing: no removal, no hold.
        if (status is LicenseStatus.NetworkError or LicenseStatus.Error)
            return true; // not a decision - the code stays

        // Removes the code and clears the current license only if it is the same code. Every other
        // status except ProductNotLicensed holds the license.
        if (ForgetsCode(status))
        {
            _storage.Remove(license.Code);
            if (IdComparer.EqualsOrdinal(CurrentLicense?.Code, license.Code))
            {
                CurrentLicense = null;
                RaiseLicenseChanged();
            }
            return false;
        }

        // App not on the license: the license itself is not held.
        if (status != LicenseStatus.ProductNotLicensed)
            Hold(license, status);
        return true;
    }

    private static string HeldTitle(LicenseStatus status) => status switch
    {
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Inactive => "License deactivated",
        LicenseStatus.UserInactive => "Account deactivated",
        LicenseStatus.DeviceCooldown => "License not available yet",
        _ => "License removed from this device"
    };

    /// <summary>
    /// Applies a rejection on the UI thread: while the rejected license is still the
    /// active one, it is removed or held and the change is explained (license gate,
    /// app-switched sheet or toast).
    /// </summary>
    private async Task ApplyRejectionAsync(LicenseInfo lic, LicenseResult result, bool? keepCode = null)
    {
        // With keepCode null, ForgetsCode decides. True forces a hold, even for a status that
        // would otherwise forget the code.
        bool keep = keepCode ?? !ForgetsCode(result.Status);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Compares with string equality. A null CurrentLicense also returns here, so a
            // rejection that arrives after the license was replaced or removed changes nothing.
            if (CurrentLicense?.Code != lic.Code) return; // already superseded (new code, manual check)

            if (!keep)
                _storage.Remove(lic.Code);
            else if (result.Status != LicenseStatus.ProductNotLicensed)
                Hold(lic, result.Status);

            CurrentLicense = null;
            RaiseLicenseChanged();

            // The app requires a license: close the host app's sheets and gate
            if (RequireLicense)
            {
                // When a license is required, the gate takes over from the sheet or toast below.
                // Only ProductNotLicensed with at least one other app uses the app-switched gate.
                // The license gate opens once that gate's choice is made.
                if (result.Status == LicenseStatus.ProductNotLicensed && result.LicensedApps.Count > 0)
                {
                    UI.Controls.SheetService.Instance.CloseAll();
                    // Choosing another license closes the app-switched gate and then opens the
                    // license gate with ProductNotLicensed as its reason.
                    ShowAppSwitchedGate(result.LicensedApps, () => EnforceLicenseGate(LicenseStatus.ProductNotLicensed));
                }
                else
                    EnforceLicenseGate(result.Status, keep ? lic.Code : null);
                return;
            }

            // This app is no longer on the license: the app-switched sheet offers to use another license
            if (result.Status == LicenseStatus.ProductNotLicensed && result.LicensedApps.Count > 0)
            {
                AppSwitchedSheetLauncher.Show(AppName, ProductId, result.LicensedApps, ManageLicenseUrl,
                    onUseAnotherLicense: () => Dispatcher.UIThread.Post(() => ShowSheet()), onClosed: null, true);
                return;
            }

            var title = result.Status == LicenseStatus.ProductNotLicensed ? $"{AppName} is no longer on your license" : HeldTitle(result.Status);
            ToastBuilderExtensions.CreateToast(MeldeTixApp.ToastManager, title)
                .WithContent(result.ErrorMessage ?? LicenseValidator.MessageFor(result.Status))
                .ShowWarning();
        }).GetTask();
    }

    /// <summary>
    /// "Check License" on demand: always a real answer from the server. A recent check answers without repeating itself.
    /// </summary>
    public async Task<LicenseCheckResult> CheckNowAsync()
    {
        var before = CurrentLicense;
        if (before == null)
            return new LicenseCheckResult(LicenseCheckOutcome.NoLicense, LicenseStatus.Unknown, Array.Empty<string>());

        var now = DateTime.UtcNow;
        // Example with a 60 s cooldown: the last check 20 s ago gives wait = ceil(40) = 40; 59.2 s
        // ago gives ceil(0.8) = 1.
        if (_lastCheckNowUtc is { } last && now - last < TimeSpan.FromSeconds(CheckNowCooldownSeconds))
        {
            var wait = (int)Math.Ceiling((TimeSpan.FromSeconds(CheckNowCooldownSeconds) - (now - last)).TotalSeconds);
            PackageLog.Debug("License", $"Check license - too soon, {wait}s left, no API call");
            return new LicenseCheckResult(LicenseCheckOutcome.TooSoon, LicenseStatus.Unknown, Array.Empty<string>(),
                $"Your license was checked a moment ago. Try again in {wait} s.");
        }

        // Stamped before the call, so failed or unreachable checks also start the cooldown.
        _lastCheckNowUtc = now;
        // Snapshot taken before ValidateAsync, which replaces CurrentLicense with the server's
        // copy.
        var oldProducts = before.Products.ToArray();
        var oldExpires = before.ExpiresAt;
        var oldType = before.Type;
        var oldRole = before.Role;

        PackageLog.Debug("License", "Check license - calling API now");
        var result = await ValidateAsync(before.Code, false);

        if (result.HasLicense && result.License != null)
        {
            var changes = DescribeChanges(oldProducts, oldExpires, oldType, oldRole, result.License);
            PackageLog.Debug("License", $"Check license - valid, {changes.Count} change(s)");
            return new LicenseCheckResult(changes.Count == 0 ? LicenseCheckOutcome.UpToDate : LicenseCheckOutcome.Updated,
                LicenseStatus.Valid, changes);
        }

        var message = result.ErrorMessage ?? LicenseValidator.MessageFor(result.Status);

        if (IsDefinitiveNo(result.Status))
        {
            PackageLog.Warn("License", $"Check license - rejected ({result.Status})");
            await ApplyRejectionAsync(before, result);
            return new LicenseCheckResult(LicenseCheckOutcome.Rejected, result.Status, Array.Empty<string>(), message);
        }

        PackageLog.Warn("License", $"Check license - no answer ({result.Status}), keeping license");
        return result.Status == LicenseStatus.NetworkError
            ? new LicenseCheckResult(LicenseCheckOutcome.NotReachable, result.Status, Array.Empty<string>(),
                "Could not reach the license server. Check your internet connection and try again.")
            : new LicenseCheckResult(LicenseCheckOutcome.Failed, result.Status, Array.Empty<string>(), message);
    }

    /// <summary>Human-readable license changes between the held license and the freshly validated one.</summary>
    private List<string> DescribeChanges(string[] oldProducts, DateTime? oldExpires, string oldType, string oldRole, LicenseInfo after)
    {
        var changes = new List<string>();

        if (oldExpires != after.ExpiresAt)
            changes.Add(after.ExpiresAt is { } expires ? $"Valid until {expires.ToLocalTime():d MMM yyyy}" : "No expiry");

        // Product ids are compared case-insensitively here, while ProductNames matches the app's
        // own id ordinally.
        var added = after.Products.Except(oldProducts, StringComparer.OrdinalIgnoreCase).ToList();
        var removed = oldProducts.Except(after.Products, StringComparer.OrdinalIgnoreCase).ToList();
        if (added.Count > 0)
            changes.Add($"Added: {ProductNames(added)}");
        if (removed.Count > 0)
            changes.Add($"Removed: {ProductNames(removed)}");

        if (!string.Equals(oldType, after.Type, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(oldRole, after.Role, StringComparison.OrdinalIgnoreCase))
            changes.Add("License type changed");

        return changes;
    }

    /// <summary>Product ids as display names; unknown ids get counted generically (none of them are ever shown raw).</summary>
    private string ProductNames(IReadOnlyList<string> ids)
    {
        var names = new List<string>();
        var unknown = 0;
        foreach (var id in ids)
        {
            // The app's own id shows as AppName, registered features by their name, and everything
            // else only as a count.
            var display = IdComparer.EqualsOrdinal(id, ProductId) ? AppName : GetFeature(id)?.Name;
            if (display == null) unknown++;
            else names.Add(display);
        }
        // Example: ids of this app plus two unknown ids give "AppName, 2 other products". A single
        // unknown id alone gives "1 product".
        if (unknown > 0)
            names.Add(unknown == 1
                ? (names.Count > 0 ? "1 other product" : "1 product")
                : $"{unknown} {(names.Count > 0 ? "other " : "")}products");
        return string.Join(", ", names);
    }

    /// <summary>
    /// If an app requires a license and has no valid one, the host app's sheets close and the license sheet is shown - it reopens when closed until a valid license exists.
    /// </summary>
    private void EnforceLicenseGate(LicenseStatus? reason = null, string? code = null)
    {
        // A no-op for apps that run without a license, or while the current license still grants
        // access.
        if (!RequireLicense || HasValidLicense)
            return;

        UI.Controls.SheetService.Instance.CloseAll();
        // A fresh completion source for the gate sheet. It is completed by CompleteWithLicense
        // like the one ShowAsync awaits.
        _tcs = new TaskCompletionSource<LicenseResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _sheetHandle = LicenseSheetLauncher.Show(AppName, false, reason, onClosed: () =>
        {
            if (!RequireLicense || HasValidLicense)
                return; // a license arrived meanwhile

            PackageLog.Warn("License", "License sheet closed without a valid license - reopening");
            // Posted so the closing sheet finishes before a new one opens. The same reason and
            // code are passed on, so every reopened sheet looks the same.
            Dispatcher.UIThread.Post(() => EnforceLicenseGate(reason, code));
        }, initialCode: code);
    }

    /// <summary>
    /// Auto-populate user name and email in MeldeTix preferences.
    /// This allows the CONFIG settings to show user's name and email.
    /// </summary>
    private static void SaveUserProfile(LicenseInfo license)
    {
        try
        {
            // Blank values leave existing preferences untouched. Failures are only logged.
            if (!string.IsNullOrWhiteSpace(license.Name))
                PreferencesService.Preferences.Set("user.name", license.Name);
            if (!string.IsNullOrWhiteSpace(license.Email))
                PreferencesService.Preferences.Set("user.email", license.Email);
            PreferencesService.Save();
        }
        catch (Exception ex)
        {
            PackageLog.Debug("License", $"SaveUserProfile failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Check if cached license is still valid for offline use.
    /// A held license, a failed offline check or a missing product are no.
    /// A successful offline check refreshes the stored last-seen time.
    /// </summary>
    private bool IsValidOffline(LicenseInfo license)
    {
        if (license.HeldStatus is { } held)
        {
            PackageLog.Warn("License", $"Offline check FAILED - held after a server rejection ({held})");
            return false;
        }
        var offline = LicenseSignature.CheckOffline(license.Verified, DateTime.UtcNow, OfflineRecheckDays, license.LastSeenUtc);
        if (offline != OfflineAccess.Ok)
        {
            PackageLog.Warn("License", $"Offline check FAILED - {offline}");
            return false;
        }

        // Moves last-seen forward before the product check, so the time is stored even when this
        // product turns out to be missing.
        TouchLastSeen(license);

        // Accept-any mode skips the product check.
        if (!AcceptAnyProduct && !license.HasProduct(ProductId))
        {
            PackageLog.Warn("License", "Offline check FAILED - this product is not in the license");
            return false;
        }

        PackageLog.Debug("License", $"Offline check OK - signed at: {license.Verified!.IssuedAt:u}, offline until: {license.Verified.OfflineUntil:u}, expiresAt: {license.ExpiresAt?.ToString("u") ?? "none"}");
        return true;
    }

    /// <summary>Complete with validated license.</summary>
    internal void CompleteWithLicense(LicenseInfo info)
    {
        CurrentLicense = info;
        _storage.Save(info);
        SaveUserProfile(info);
        RaiseLicenseChanged();
        // Closes whichever sheet is open. TrySetResult is harmless when nothing is waiting or the
        // result is already set.
        _sheetHandle?.Close();
        _sheetHandle = null;
        // Completes the wait in ShowAsync or the gate's completion source with the accepted
        // license.
        _tcs?.TrySetResult(new LicenseResult { HasLicense = true, Status = LicenseStatus.Valid, License = info });

        Dispatcher.UIThread.Post(() =>
        {
            ToastBuilderExtensions.CreateToast(MeldeTixApp.ToastManager, "License Activated")
                .WithContent($"Welcome, {info.Name}!")
                .ShowSuccess();
        });
    }
}
