using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.Licensing;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Views;

/// <summary>
/// Main window. Drives the whole flow: license → terms → products → install.
/// Controls live on pages (Views/Pages); this window owns the flow and cross-page state.
/// </summary>
public partial class MainWindow : FpWindow
{
    private static readonly Uri BetaColorsUri = new("avares://MeldeTix.UI/Theme/Colors/Colors-Beta.axaml");
    private static readonly TimeSpan CloseAfterInstallDelay = TimeSpan.FromSeconds(1.5);

    /// <summary>Shared beta accent, merged into the application resources while a tester's license is active.</summary>
    private static Avalonia.Markup.Xaml.Styling.ResourceInclude? s_betaColors;

    /// <summary>
    /// Throws if DataContext is not a MainViewModel, so it must be set before any handler below
    /// runs.
    /// </summary>
    MainViewModel Vm => (MainViewModel)DataContext!;

    private TermsDocument? _terms;
    private Task<ProductCatalog?>? _catalogTask;   // starts once the license activates; awaited by the Products page
    private bool _isInstalling;
    /// <summary>
    /// Set when the user closes during an install; OnBusyChanged then closes the window once the
    /// install stops.
    /// </summary>
    private bool _closeWhenInstallStops;

    public MainWindow()
    {
        InitializeComponent();

        TitleBar.PointerPressed += OnTitleBarPointerPressed;
        MinimizeButton.Click += (_, _) => WindowState = WindowState.Minimized;
        CloseButton.Click += (_, _) => Close();
        Closing += OnWindowClosing;

        BuyLicenseLink.Tapped += (_, _) => Links.Open(AppConfig.BuyLicenseUrl);
        TermsLink.Tapped += (_, _) => Links.Open(AppConfig.TermsUrl);
        ContactLink.Tapped += (_, _) => Links.Open(AppConfig.ContactUrl);

        LicenseView.Activated += async (_, e) => await OnLicenseValidatedAsync(e.License);
        // Skips the terms page when the terms were already accepted.
        LicenseView.ContinueRequested += (_, _) => Sections.Show(TermsSection.IsDone ? ProductsSection : TermsSection);
        TermsView.Accepted += async (_, _) => await OnTermsAcceptedAsync();

        ProductsView.ContinueRequested += (_, rows) =>
            OpenInstall(rows, fromInstalled: false);
        ProductsView.SelectionChanged += (_, _) => OnSelectionChanged();

        InstalledView.ReinstallRequested += (_, rows) =>
            OpenInstall(rows, fromInstalled: true);
        InstalledView.SelectionChanged += (_, _) => OnSelectionChanged();
        InstalledView.Uninstalled += (_, _) => ProductsView.RefreshRows();

        InstallView.BusyChanged += (_, busy) => OnBusyChanged(busy);
        InstallView.Finished += async (_, allInstalled) => await OnInstallFinishedAsync(allInstalled);
        // Goes back to whichever section opened the install, as recorded by OpenInstall.
        InstallView.BackRequested += (_, _) => Sections.Show(_installFromInstalled ? InstalledSection : ProductsSection);

        AppInfo.SecondInstanceArgsReceived += OnForwardedArgs;
        // Unsubscribed on close so forwarded arguments never reach a closed window.
        Closed += (_, _) => AppInfo.SecondInstanceArgsReceived -= OnForwardedArgs;

        Loaded += async (_, _) =>
        {
            SheetOverlay.Register("Main", true);
            CrashReporter.NotifyIfCrashed();

            // "Uninstall" from Windows Settings → Apps: run the uninstall flow directly.
            // Nothing auto-validates for an uninstall, so it needs its own branch.
            var uninstallTarget = InstallerLaunchArgs.UninstallProductId;
            if (uninstallTarget != null)
            {
                await RunUninstallFlowAsync(uninstallTarget);
                return;
            }

            // A failed auto-validation is only logged and leaves the license page as it is.
            try
            {
                var license = await LicenseView.TryAutoValidateAsync();
                if (license != null) await OnLicenseValidatedAsync(license);
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[Installer] Auto-validate failed: {ex.Message}");
            }
        };
    }

    /// <summary>
    /// The flag is read by OpenProductsAsync once the catalog has loaded.
    /// </summary>
    public void StartUpdateAfterSetup() => _pendingUpdate = true;
    private bool _pendingUpdate;
    private bool _installFromInstalled;
    /// <summary>
    /// These two make the reinstall and the switch open at most once. OnForwardedArgs clears them
    /// so a forward that arrives while loading still opens after the load.
    /// </summary>
    private bool _reinstallOpened;
    private bool _switchOpened;

    /// <summary>
    /// A second invocation while already running ("Update" in the app just launched us). If the
    /// catalog is already loaded we start at once; if still loading, we flag it and let the
    /// pending-update step below the catalog load do it.
    /// </summary>
    private async void OnForwardedArgs(string[] args)
    {
        // Nothing awaits an async void handler, so every exception has to be caught here.
        try
        {
            InstallerLaunchArgs.Parse(args);
            // Forwards are ignored while an install runs, and an uninstall request is never acted
            // on here.
            if (InstallView.IsBusy || InstallerLaunchArgs.UninstallProductId != null) return;

            if (InstallerLaunchArgs.HasInstallTarget)
            {
                if (ProductsView.IsCatalogLoaded) await StartPendingUpdateAsync();
                else _pendingUpdate = true;
                return;
            }

            if (InstallerLaunchArgs.ReinstallProductId is { } re)
            {
                if (ProductsView.IsCatalogLoaded) OpenReinstall(re);
                else _reinstallOpened = false;
                return;
            }

            if (InstallerLaunchArgs.SwitchFromProductId != null)
            {
                _switchOpened = false;
                if (ProductsView.IsCatalogLoaded) await OpenSwitchAsync();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Installer] Forwarded start failed: {ex.Message}");
        }
    }

    private async Task OnLicenseValidatedAsync(LicenseInfo license)
    {
        Vm.IsLicensed = true;
        Vm.LicenseName = license.Name;
        Vm.LicenseType = license.Type;
        Vm.LicenseProducts = license.Products;

        // Also runs for a non-beta license so that an overlay left by an earlier beta license is
        // removed.
        ApplyBetaColors(Vm.IsBetaLicense);
        (LicenseTypeBadge.Variant, LicenseTypeBadge.Text) = Pages.LicensePage.TypeOf(license.Type);
        LicenseTypeBadge.IsVisible = true;

        LicenseSection.IsDone = true;
        LicenseView.ShowActive(license);

        // Fetch the product catalog now so the Products page opens without waiting.
        _catalogTask = FetchCatalogAsync();
        LicenseView.ShowBusy("Loading your products...");
        // Cleared first so a failed fetch cannot keep terms from an earlier license.
        _terms = null;
        ProductCatalog? catalog = null;
        try
        {
            catalog = await _catalogTask;
            _terms = catalog?.Terms;
        }
        catch (Exception ex) { AppLogger.Log($"[Installer] Catalog fetch failed: {ex.Message}"); }
        finally { LicenseView.ShowBusy(null); }

        HelpView.SetEmail(license.Email);

        // The installer ships and updates through the same catalog as the apps. A newer
        // installer replaces this running instance; otherwise the flow goes on.
        var installer = catalog?.Installer;
        // Short-circuits: UpdateSelfAsync runs only when an update exists. True means this window
        // is closing, so the rest of the flow is skipped.
        if (installer != null && SelfUpdateService.IsUpdateAvailable(installer)
            && await UpdateSelfAsync(installer))
            return;

        TermsSection.IsLocked = false;

        // The version is null when the catalog fetch failed.
        if (TermsService.NeedsAcceptance(_terms?.Version))
        {
            TermsSection.IsDone = false;
            // Products stay locked until the terms are accepted.
            ProductsSection.IsLocked = true;
            TermsView.ShowToAccept(_terms);
            Sections.Show(TermsSection);
        }
        else
        {
            TermsSection.IsDone = true;
            TermsView.ShowAccepted(_terms);
            await OpenProductsAsync();
        }
    }

    private async Task OnTermsAcceptedAsync()
    {
        TermsService.Accept(_terms?.Version);
        TermsSection.IsDone = true;
        TermsView.ShowAccepted(_terms);
        await OpenProductsAsync();
    }

    /// <summary>Switch to the products section and load the already-fetched catalog into it.</summary>
    private async Task OpenProductsAsync()
    {
        ProductsSection.IsLocked = false;
        Sections.Show(ProductsSection);
        // _catalogTask is null only if no license has been validated.
        if (_catalogTask != null) await ProductsView.LoadAsync(_catalogTask);

        if (ProductsView.IsCatalogLoaded)
        {
            InstalledView.Show(ProductsView.Rows);
            InstalledSection.IsLocked = false;
        }

        // Only one of these runs per call. The order of priority is pending update, then
        // reinstall, then switch.
        if (_pendingUpdate)
        {
            _pendingUpdate = false;
            await StartPendingUpdateAsync();
        }
        else if (InstallerLaunchArgs.ReinstallProductId is { } reinstallTarget && !_reinstallOpened)
        {
            // "Update" clicked from inside the app: jump straight to that app's install.
            _reinstallOpened = true;
            OpenReinstall(reinstallTarget);
        }
        else if (ProductsView.IsCatalogLoaded && !_switchOpened)
        {
            await OpenSwitchAsync();
        }
    }

    /// <summary>
    /// An installed app that isn't on the license can't be updated (OpenInstall bails), so
    /// instead of a dead end the installer offers the apps that are on the license and opens
    /// their install, with the old app as the one being switched from.
    /// </summary>
    private async Task OpenSwitchAsync()
    {
        // Set before any check, so an attempt that finds nothing is not retried on the next
        // OpenProductsAsync.
        _switchOpened = true;
        var notOnLicense = AppSwitch.FindNotOnLicense(Vm.LicenseProducts);
        var fromId = InstallerLaunchArgs.SwitchFromProductId;
        var from = fromId != null
            ? notOnLicense.FirstOrDefault(p => string.Equals(p.ProductId, fromId, StringComparison.OrdinalIgnoreCase))
            : notOnLicense.Count == 1 ? notOnLicense[0] : null;   // only "update N" gives us an id
        if (from is null)
        {
            // Several installed apps are off the license and nothing said which one to swap.
            if (fromId != null || notOnLicense.Count > 1)
                AppLogger.Log($"[Installer] Switch: nothing to switch automatically ({notOnLicense.Count} apps not on the license)");
            return;
        }

        var targets = ProductsView.Rows
            .Where(r => !r.Product.IsFeatureProduct && r.IsAvailable)
            .ToList();
        // With 3 targets of which 1 is not installed, names holds that 1. With all 3 installed,
        // toInstall is empty and names lists all 3.
        var toInstall = targets.Where(r => !r.Product.IsInstalled).ToList();
        // Nothing new to install → still offer the switch, naming the apps already installed.
        var names = (toInstall.Count > 0 ? toInstall : targets.Where(r => r.Product.IsInstalled))
            .Select(r => r.Product.ProductName).ToList();
        if (names.Count == 0)
        {
            AppLogger.Log("[Installer] Switch: no app on the license to switch to");
            return;
        }

        AppLogger.Log($"[Installer] Switch: {toInstall.Count} app(s) to install, old app found");
        // rows may be empty here; OpenInstall still accepts them because switchFrom is set.
        OpenInstall(toInstall, fromInstalled: false, switchFrom: from, switchTo: names);

        // The user already said yes by clicking the update: run it straight through. Only when
        // "update N" supplied the id — a mere N=1 could be an unrelated leftover app.
        if (fromId != null)
            await InstallView.RunAsync();
    }

    private void OpenReinstall(string productId)
    {
        var row = ProductsView.FindRow(productId, null);
        // Only a row that is installed and available can be reinstalled; anything else does
        // nothing.
        if (row is not { Product.IsInstalled: true, IsAvailable: true }) return;
        OpenInstall([row], fromInstalled: true);
    }

    private void OpenInstall(
        IReadOnlyList<ProductRowViewModel> rows,
        bool fromInstalled,
        InstalledProduct? switchFrom = null,
        IReadOnlyList<string>? switchTo = null)
    {
        // An empty plain install is ignored, and so is any call during a running install, so a
        // running install is never re-prepared.
        if ((rows.Count == 0 && switchFrom == null) || InstallView.IsBusy) return;
        _installFromInstalled = fromInstalled;

        InstallView.Prepare(rows, fromInstalled, switchFrom, switchTo);
        ProductsSection.IsDone = true;
        // Unlocked but not done; OnInstallFinishedAsync sets IsDone from the result.
        InstallSection.IsDone = false;
        InstallSection.IsLocked = false;
        Sections.Show(InstallSection);
    }

    private void OnSelectionChanged()
    {
        if (InstallView.IsBusy) return;
        InstallSection.IsDone = false;
        // A changed selection invalidates the prepared install, so it has to be opened again
        // through Continue.
        InstallSection.IsLocked = true;
    }

    private async Task OnInstallFinishedAsync(bool allInstalled)
    {
        InstallSection.IsDone = allInstalled;
        ProductsView.RefreshRows();
        InstalledView.Show(ProductsView.Rows);
        if (allInstalled)
        {
            // The pause leaves the success state visible. If a close was requested during the
            // install, OnBusyChanged has already closed the window, so Close is not called a
            // second time.
            await Task.Delay(CloseAfterInstallDelay);
            if (!_closeWhenInstallStops) Close();
        }
    }

    /// <summary>
    /// Runs after the catalog loads. A product that needs installing gets its install opened
    /// and run; one that is already current is relaunched once it has closed; no match does nothing.
    /// </summary>
    private async Task StartPendingUpdateAsync()
    {
        var row = ProductsView.FindRow(
            InstallerLaunchArgs.PreSelectProductId, InstallerLaunchArgs.PreSelectProductName);
        // The early branch is taken unless the row is installed, current, and has an install
        // record.
        if (row is not { NeedsInstall: false, Product.IsInstalled: true }
            || InstallService.GetInstalledProduct(row.Product.ProductId) is not { } installed)
        {
            // A null row, or an installed row with no record, does nothing.
            if (row is { NeedsInstall: true })
            {
                OpenInstall([row], fromInstalled: false);
                await InstallView.RunAsync();
            }
            return;
        }

        // Already up to date: relaunch the app after it closes, no extra dialogs.
        await InstallService.WaitUntilClosedAsync(
            installed.InstallPath, TimeSpan.FromSeconds(10), CancellationToken.None);
        InstallService.LaunchProduct(installed.InstallPath);
        Close();
    }

    /// <summary>
    /// Replaces the running installer with its newer version, right on the license page.
    /// Returns true when it handed off to the new version (this instance closes), false when
    /// the update failed — so the flow continues on the version we have.
    /// </summary>
    private async Task<bool> UpdateSelfAsync(ProductInfo installer)
    {
        var version = "Version " + ProductRowViewModel.Short(installer.LatestVersion);
        LicenseView.ShowBusy("Updating the installer", version);

        // Progress<T> posts its callback to the context it was created on, here the UI thread.
        var progress = new Progress<int>(percent =>
            LicenseView.ShowBusy("Updating the installer", $"{version} · {percent}%"));

        if (await SelfUpdateService.UpdateAsync(installer, progress))
        {
            Close();
            return true;
        }

        // Couldn't update: don't dead-end on a busy page, show the activated license as before.
        LicenseView.ShowBusy(null);
        return false;
    }

    /// <summary>
    /// Fetches the product catalog, first revalidating the license online if it has no
    /// product list.
    /// </summary>
    private async Task<ProductCatalog?> FetchCatalogAsync()
    {
        var productIds = Vm.LicenseProducts;
        AppLogger.Log($"[Installer] LicenseProducts count: {productIds.Length}");

        // Revalidation happens only when the product list is empty and the license service is up.
        // Exceptions from ValidateAsync surface where _catalogTask is awaited.
        if (productIds.Length == 0 && LicenseService.IsInitialized)
        {
            var license = LicenseService.Instance.CurrentLicense;
            if (license != null)
            {
                AppLogger.Log("[Installer] Products empty, trying online revalidation...");
                var revalidation = await LicenseService.Instance.ValidateAsync(license.Code, false);
                if (revalidation.HasLicense && revalidation.License != null)
                {
                    Vm.LicenseProducts = revalidation.License.Products;
                    Vm.LicenseName = revalidation.License.Name;
                    productIds = Vm.LicenseProducts;
                    AppLogger.Log($"[Installer] Revalidation OK ({productIds.Length} products)");
                }
                else
                {
                    AppLogger.Log($"[Installer] Revalidation failed: {revalidation.ErrorMessage}");
                }
            }
        }

        // Null means there are no terms and no installer self-update.
        if (productIds.Length == 0) return null;

        var channel = Vm.IsBetaLicense ? "beta" : "release";
        var catalog = await ProductService.GetCatalogAsync(productIds, channel);
        AppLogger.Log($"[Installer] Server returned {catalog.Products.Count} products (channel={channel}, terms={catalog.Terms?.Version ?? "none"})");
        return catalog;
    }

    /// <summary>
    /// A tester's license gets the shared Colors-Beta overlay merged into the application
    /// resources; a non-beta license removes it again.
    /// </summary>
    private static void ApplyBetaColors(bool on)
    {
        var app = Avalonia.Application.Current;
        if (app is null) return;
        try
        {
            // Static, so the include is added at most once per process and is removed by that same
            // instance.
            if (on && s_betaColors is null)
            {
                s_betaColors = new Avalonia.Markup.Xaml.Styling.ResourceInclude(BetaColorsUri) { Source = BetaColorsUri };
                app.Resources.MergedDictionaries.Add(s_betaColors);
            }
            else if (!on && s_betaColors is not null)
            {
                app.Resources.MergedDictionaries.Remove(s_betaColors);
                s_betaColors = null;
            }
        }
        catch (Exception ex) { AppLogger.Log($"[Installer] Beta colors not applied: {ex.Message}"); }
    }

    private void OnBusyChanged(bool busy)
    {
        _isInstalling = busy;
        // Locked during install, unlocked again once it stops.
        ProductsView.SetLocked(busy);
        InstalledView.SetLocked(busy);

        // This is the deferred close that OnWindowClosing asked for.
        if (!busy && _closeWhenInstallStops) Close();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // A close during an install is refused. The install is cancelled instead, and the window
        // closes once busy goes false.
        if (!_isInstalling) return;
        e.Cancel = true;
        _closeWhenInstallStops = true;
        InstallView.CancelRunning();
    }

    /// <summary>
    /// "Uninstall" from Settings → Apps: ask, run, confirm — then close.
    /// </summary>
    private async Task RunUninstallFlowAsync(string productId)
    {
        try
        {
            var installed = InstallService.GetInstalledProduct(productId);
            if (installed == null)
            {
                // A stale entry is dropped so Settings → Apps no longer lists the product.
                UninstallRegistry.Unregister(productId);
                await DialogService.Instance.AlertAsync(
                    "Not installed", "This product is not registered as installed. The uninstall entry has been removed.");
                Close();
                return;
            }

            // A running app blocks the uninstall.
            if (InstallService.IsRunning(installed.InstallPath))
            {
                await DialogService.Instance.AlertAsync(
                    $"{installed.ProductName} is still running",
                    $"Close {installed.ProductName} first, then uninstall it.");
                Close();
                return;
            }

            // Looked up before uninstalling. The closing message mentions the bin only when a data
            // folder was found.
            var dataFolder = InstallService.GetAppDataFolder(installed.ProductName);
            var trashName = OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

            var choice = await UninstallDialog.AskAsync([installed.ProductName]);
            if (choice is not { } c) { Close(); return; }   // cancelled / closed: installed app untouched
            var removeData = c == UninstallChoice.RemoveData;

            await InstallService.UninstallAsync(productId, removeData);

            await DialogService.Instance.AlertAsync(
                "Uninstalled",
                $"{installed.ProductName} has been removed."
                + (removeData && dataFolder != null ? $" Its data is in the {trashName}." : ""));
        }
        catch (Exception ex)
        {
            // Any failure is logged, and the window still closes below.
            AppLogger.Log($"[Installer] Uninstall flow failed: {ex}");
        }
        Close();
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button drags the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
}
