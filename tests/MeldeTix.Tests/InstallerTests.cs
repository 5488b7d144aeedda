/*
 * Drives the installer end to end against a local stub server on a free port, inside a temp home.
 * InstallerFixture, shared by the whole collection, points HOME, XDG_DATA_HOME, the shared folder
 * and the three API base URLs at that home and server. It also registers the signing keys and
 * initialises the app bootstrap and crash reporter once. Each test clears the install records,
 * writes a licence with UseLicense, then either opens MainWindow and polls the UI with Until, or
 * drives InstallPage directly. Launch arguments, the licence service and install records are
 * process-wide, so the collection runs without parallelism and tests parse an empty argument list
 * when they finish.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.Installer.Views;
using MeldeTix.Installer.Views.Pages;
using MeldeTix.Licensing;
using MeldeTix.Stubs;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;
using Microsoft.AspNetCore.Builder;

namespace MeldeTix.Tests;

/// <summary>
/// Runs alone (it points HOME, the shared folder and the server settings at folders and a stand-in of its own).
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InstallerCollection : ICollectionFixture<InstallerFixture>
{
    /// <summary>
    /// The same constant names both the collection definition and the [Collection] attribute on the
    /// tests, which ties them together.
    /// </summary>
    public const string Name = "Installer";
}

public sealed class InstallerFixture : IDisposable
{
    /// <summary>
    /// The key id under which the fixture's public key is registered, so licences signed with
    /// LicenseKey verify.
    /// </summary>
    public const string KeyId = "installer-test";
    /// <summary>
    /// Generated once per process; only its public half is registered, so licences can be signed
    /// here and checked by the licensing code.
    /// </summary>
    private static readonly ECDsa LicenseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Each variable's value before Set changed it (null when it was unset), restored in Dispose.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = new();
    /// <summary>
    /// Captured when the fixture is built, so Dispose can put the shared-folder override back.
    /// </summary>
    private readonly string? _sharedBefore = AppPaths.SharedFolderForTests;
    private readonly WebApplication _stubs;

    public InstallerFixture()
    {
        Home = Directory.CreateTempSubdirectory("meldetix-installer-").FullName;
        // The stub server and all three API variables share one port; each service gets its own
        // sub-path.
        var port = TestSupport.FreePort();
        _stubs = StubServer.Start($"http://127.0.0.1:{port}");
        var url = $"http://127.0.0.1:{port}";
        Set("HOME", Home);
        // Because XDG_DATA_HOME sits inside the temp home, the tests find desktop entries and MIME
        // packages under Home/.local/share.
        Set("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Set("MELDETIX_INSTALLER_API", url + "/installer");
        Set("MELDETIX_LICENSE_API", url + "/license");
        Set("MELDETIX_REPORTS_API", url + "/reports");
        AppPaths.SharedFolderForTests = Path.Combine(Home, "shared");

        // Both keys are registered before anything starts: the test licence key, and the key the
        // stub installer API's tokens carry under InstallerApi.KeyId.
        SignedToken.AddKeyForTests(KeyId, Convert.ToBase64String(LicenseKey.ExportSubjectPublicKeyInfo()));
        SignedToken.AddKeyForTests(InstallerApi.KeyId, InstallerApi.PublicKey);
        // Runs after the environment points at the temp home and stub URLs, so bootstrap and crash
        // reporting pick up those settings.
        AppBootstrap.Initialize(AppConfig.AppName, singleInstance: false, appVersion: AppConfig.InstallerVersion);
        CrashReporter.Initialize(AppConfig.ReportsUrl, AppConfig.AppName, AppConfig.InstallerVersion);
    }

    public string Home { get; }

    /// <summary>Stores a licence signed with the test key (or none) and starts the licence service on it.</summary>
    public void UseLicense(string? type, params string[] products)
    {
        // Clearing first means a null type leaves no licence at all, which the uninstall-argument
        // test relies on.
        var storage = new LicenseStorage(AppPaths.AccountFolder);
        storage.Clear();
        if (type != null)
        {
            // The code is built from the type, for example "individual" gives TEST-INDIVIDUAL.
            var code = "TEST-" + type.ToUpperInvariant();
            var now = DateTimeOffset.UtcNow;
            // The claims use a wildcard productId, a one-year expiry and a 30-day offline window,
            // plus the device id from this same storage so the device check matches.
            var signed = TestSupport.Sign(new
            {
                v = 1, typ = "license", kid = KeyId, code, productId = "*", type, products,
                expiresAt = now.AddYears(1), deviceId = storage.GetOrCreateDeviceId(), iat = now, offlineUntil = now.AddDays(30),
            }, LicenseKey);
            storage.Save(new LicenseInfo
            {
                Code = code, Name = "Test User", Email = "test@example.com", Type = type, Products = products,
                Signed = signed, ValidatedAt = DateTime.UtcNow,
            });
        }
        // Called after every save or clear, so the service always starts on what is stored now.
        LicenseService.Initialize(AppConfig.AppName, AppConfig.ProductId, AppConfig.LicenseApiBaseUrl, acceptAnyProduct: true);
    }

    public void Dispose()
    {
        // Stops the server, then restores each saved variable; restoring a null value removes the
        // variable.
        _stubs.StopAsync().GetAwaiter().GetResult();
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        AppPaths.SharedFolderForTests = _sharedBefore;
    }

    private void Set(string name, string value)
    {
        // The prior value is recorded before it is overwritten, so Dispose can undo the change.
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

}

// I1-I15: the installer's start, licence, terms, products, installs, uninstalls, switch and self-update,
// against the stand-in installer API and report receiver, in a home folder of its own.
[Collection(InstallerCollection.Name)]
public class InstallerTests(InstallerFixture fixture)
{
    /// <summary>
    /// Product ids on the test licence: Designer and Planner show up as app rows, and PowerTools as
    /// a feature row.
    /// </summary>
    private static readonly string[] Licensed = ["Designer", "Planner", "PowerTools"];

    // ---- start (I1, I7, I9, I10, I11) ----

    [Theory]
    [InlineData("--install|MeldeTix Designer|--product-id|Designer|--version|v2.1.0", "Designer|MeldeTix Designer||||True")]
    [InlineData("--reinstall|Designer", "||Designer|||False")]
    [InlineData("--switch-from|Legacy|--wait-for|4242", "|||Legacy||False")]
    [InlineData("--uninstall|Planner", "||||Planner|False")]
    public void Launch_arguments_are_read_as_apps_uninstall_entries_and_self_updates_write_them(string line, string expected)
    {
        // A stale --reinstall is parsed first, to check that each Parse replaces earlier values
        // rather than merging with them.
        InstallerLaunchArgs.Parse(["--reinstall", "Stale"]);
        // InlineData packs the arguments with bars. The expected string holds, in order:
        // pre-selected id, pre-selected name, reinstall id, switch-from id, uninstall id and
        // HasInstallTarget, with nulls shown as empty text.
        var args = line.Split('|');
        InstallerLaunchArgs.Parse(args);

        Assert.Equal(expected, string.Join("|", InstallerLaunchArgs.PreSelectProductId, InstallerLaunchArgs.PreSelectProductName,
            InstallerLaunchArgs.ReinstallProductId, InstallerLaunchArgs.SwitchFromProductId, InstallerLaunchArgs.UninstallProductId,
            InstallerLaunchArgs.HasInstallTarget));
        Assert.Equal(args.Contains("4242") ? 4242 : null, InstallerLaunchArgs.WaitForProcessId);
        // The flag and its process id are both dropped and the rest keeps its order; for example
        // [--switch-from, Legacy, --wait-for, 4242] becomes [--switch-from, Legacy].
        Assert.Equal(args.Where(a => a is not ("--wait-for" or "4242")), InstallerLaunchArgs.WithoutWaitFor(args));
    }

    // ---- licence, terms, products, beta (I2, I3, I4, I14) ----

    [AvaloniaTheory]
    [InlineData("individual", "release", "v2.1.0", "Individual", false)]
    [InlineData("beta", "beta", "v2.2.0-beta.1", "Beta", true)]
    public async Task Window_takes_a_licensed_user_through_the_terms_to_the_products_of_their_channel(
        string type, string channel, string designerLatest, string badge, bool betaColours)
    {
        // Install records are cleared and the licence rewritten before the window opens, because
        // the window reads both when it starts.
        ResetInstalled();
        fixture.UseLicense(type, Licensed);
        // An empty parse clears any launch target left over, so the window takes the normal flow.
        InstallerLaunchArgs.Parse([]);
        var window = Open();
        await AcceptTermsAndLoad(window);

        Assert.Equal("Terms of Service", window.TermsView.TermsTitle.Text);
        Assert.Equal(channel, ProductService.CurrentChannel);
        // Only apps become product rows; PowerTools appears in the item list as a feature included
        // with Designer.
        Assert.Equal(["MeldeTix Designer", "MeldeTix Planner"], window.ProductsView.Rows.Select(r => r.Name));
        var designer = window.ProductsView.FindRow("Designer", null)!;
        // The latest version depends on the channel: the beta licence sees v2.2.0-beta.1, while
        // the release channel sees v2.1.0.
        Assert.Equal((designerLatest, "Not installed"), (designer.Product.LatestVersion, designer.Status));
        Assert.Contains(window.ProductsView.ItemsList.Items, i => i is FeatureRow { Name: "Power Tools", IncludedWith: "With MeldeTix Designer" });
        Assert.Equal(badge, window.LicenseTypeBadge.Text);
        // The beta channel is detected by whether the beta colour dictionary was merged into the
        // application resources.
        Assert.Equal(betaColours, Avalonia.Application.Current!.Resources.MergedDictionaries
            .OfType<Avalonia.Markup.Xaml.Styling.ResourceInclude>().Any(r => r.Source!.AbsolutePath.EndsWith("Colors-Beta.axaml")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_update_asked_for_by_a_second_launch_installs_the_newest_version()
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        InstallerLaunchArgs.Parse([]);
        var window = Open();
        await AcceptTermsAndLoad(window);
        // An older version is installed first so an update is due; RefreshRows makes the rows see
        // it.
        await InstallAsync("Designer", "v2.0.0");
        window.ProductsView.RefreshRows();

        // Acts as a second launch handing install arguments to the running window.
        AppInfo.RaiseSecondInstanceArgs(["--install", "MeldeTix Designer", "--product-id", "Designer", "--version", "v2.1.0"]);

        // Success means the recorded version moves to v2.1.0 and the window then hides.
        await Until(() => InstallService.GetInstalledProduct("Designer")?.Version == "v2.1.0");
        await Until(() => !window.IsVisible);
    }

    // ---- install, update, downgrade (I5, I6) ----

    [AvaloniaFact]
    public async Task Install_page_installs_updates_and_downgrades_a_product()
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        // The row is built straight from the catalogue, with no window, so the page is tested on
        // its own.
        var row = await RowAsync("Designer");
        var page = new InstallPage();

        page.Prepare([row]);
        var item = Item(page);
        // Choosing v2.0.0 with nothing installed makes the action Install.
        item.ChosenVersion = item.Versions.Single(v => v.Info.Version == "v2.0.0");
        Assert.Equal(InstallAction.Install, item.Action);
        Assert.True(await page.RunAsync());

        var root = PlatformHelper.GetDefaultInstallRoot();
        // The binary lands at root/<product name>/<product name>; its content must match the build
        // file and carry the user execute bit.
        var binary = Path.Combine(root, "MeldeTix Designer", "MeldeTix Designer");
        Assert.Equal(File.ReadAllText(InstallerApi.BuildPath("Designer", "v2.0.0")), File.ReadAllText(binary));
        Assert.True(File.GetUnixFileMode(binary).HasFlag(UnixFileMode.UserExecute));
        // The desktop entry opens files with the binary and declares the project MIME type; the
        // MIME package maps *.fpproj to that type.
        var entry = File.ReadAllText(Path.Combine(fixture.Home, ".local/share/applications/meldetix-Designer.desktop"));
        Assert.Contains($"Exec=\"{binary}\" %f", entry);
        Assert.Contains("MimeType=application/x-meldetix-project;", entry);
        Assert.Contains("*.fpproj", File.ReadAllText(Path.Combine(fixture.Home, ".local/share/mime/packages/meldetix-project.xml")));
        Assert.Equal(("v2.0.0", binary), Installed("Designer"));

        // Refresh re-reads the install record, so the row now compares the installed v2.0.0
        // against the latest v2.1.0.
        row.Refresh();
        Assert.Equal("Update available", row.Status);
        page.Prepare([row]);
        // With no version chosen, the item's action is Update, and running it installs v2.1.0 at
        // the same path.
        Assert.Equal(InstallAction.Update, Item(page).Action);
        Assert.True(await page.RunAsync());
        Assert.Equal(("v2.1.0", binary), Installed("Designer"));

        // allowReinstall lets an older version be picked; v2.0.0 over the installed v2.1.0 gives
        // Downgrade and "Older version".
        page.Prepare([row], allowReinstall: true);
        item = Item(page);
        item.ChosenVersion = item.Versions.Single(v => v.Info.Version == "v2.0.0");
        Assert.Equal((InstallAction.Downgrade, "Older version"), (item.Action, item.StateText));
        Assert.True(await page.RunAsync());
        Assert.Equal(("v2.0.0", binary), Installed("Designer"));
        Assert.Equal(File.ReadAllText(InstallerApi.BuildPath("Designer", "v2.0.0")), File.ReadAllText(binary));
    }

    [AvaloniaTheory]
    [InlineData(true, "Update could not be verified. Please try again later.")]
    [InlineData(false, "This version is not available for download right now.")]
    public async Task A_download_off_its_signed_manifest_or_refused_by_the_server_ends_in_the_code_message(bool tamper, string message)
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        var row = await RowAsync("Planner");
        // The build's text is saved here and written back in finally, so the appended bytes never
        // reach other tests.
        var build = InstallerApi.BuildPath("Planner", "v1.3.0");
        var original = File.ReadAllText(build);
        var page = new InstallPage();
        page.Prepare([row]);
        var item = Item(page);
        // When tamper is set, a listed version is picked and its file is altered later. Otherwise
        // a version missing from the list is forced, and the server turns it down.
        item.ChosenVersion = tamper
            ? item.Versions.Single(v => v.Info.Version == "v1.3.0")
            : new VersionChoice(new VersionInfo { Version = "v1.2.0", HasDownload = true }, "1.2.0");   // withdrawn since the list loaded
        try
        {
            if (tamper) File.AppendAllText(build, "tampered");
            // A failed run returns false rather than throwing.
            Assert.False(await page.RunAsync());
        }
        finally { File.WriteAllText(build, original); }

        // Both cases end as Failed with a message for the user, show the result alert and record
        // nothing as installed.
        Assert.Equal((InstallOutcome.Failed, message), (item.Outcome, item.Error));
        Assert.True(page.ResultAlert.IsVisible);
        Assert.Null(InstallService.GetInstalledProduct("Planner"));
        if (tamper)   // reported on its own, like a crash (I13)
            await Until(() => ReportApi.Reports.Any(r => r.GetProperty("kind").GetString() == "crash"
                && r.GetProperty("description").GetString()!.Contains("step: verify")));
    }

    // ---- uninstall (I8, I9) ----

    [AvaloniaFact]
    public async Task Manage_apps_uninstalls_the_ticked_app_after_asking()
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        InstallerLaunchArgs.Parse([]);
        var window = Open();
        await AcceptTermsAndLoad(window);
        await InstallAsync("Planner", "v1.4.0");
        // The app was installed after the window loaded, so the rows are refreshed and the
        // installed view rebuilt from them.
        window.ProductsView.RefreshRows();
        window.InstalledView.Show(window.ProductsView.Rows);
        var (_, binary) = Installed("Planner");

        // Exactly one installed app is expected: the Planner just installed.
        var app = Assert.Single(window.InstalledView.ItemsList.Items.Cast<InstalledAppRow>());
        app.IsSelected = true;
        Click(window.InstalledView.UninstallButton);
        // Removal only starts once the confirmation dialog's Uninstall button is clicked.
        Click(await DialogButton(window, "Uninstall"));

        // Removal means the binary and desktop entry are gone, the install record is gone, and the
        // product row reads "Not installed".
        await Until(() => app.IsRemoved);
        Assert.False(File.Exists(binary));
        Assert.False(File.Exists(Path.Combine(fixture.Home, ".local/share/applications/meldetix-Planner.desktop")));
        Assert.Null(InstallService.GetInstalledProduct("Planner"));
        Assert.Equal("Not installed", window.ProductsView.FindRow("Planner", null)!.Status);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Uninstall_argument_asks_removes_and_closes_without_a_license()
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        await InstallAsync("Planner", "v1.4.0");
        var (_, binary) = Installed("Planner");
        // The app is installed while licensed, then the licence is cleared, so the uninstall
        // argument is shown to work without one.
        fixture.UseLicense(null);

        InstallerLaunchArgs.Parse(["--uninstall", "Planner"]);
        var window = Open();
        Click(await DialogButton(window, "Uninstall"));
        await Until(() => !File.Exists(binary));
        Click(await DialogButton(window, "OK"));   // "Uninstalled" notice

        await Until(() => !window.IsVisible);
        Assert.Null(InstallService.GetInstalledProduct("Planner"));
        // Resets the launch arguments so later tests do not start in uninstall mode.
        InstallerLaunchArgs.Parse([]);
    }

    // ---- switch (I10) ----

    [AvaloniaFact]
    public async Task Switch_from_an_app_off_the_license_installs_its_successor_moves_its_data_and_removes_it()
    {
        ResetInstalled();
        fixture.UseLicense("individual", Licensed);
        // An app that is not on the licence is faked with a file and a hand-written install
        // record.
        var legacy = Path.Combine(PlatformHelper.GetDefaultInstallRoot(), "MeldeTix Legacy", "MeldeTix Legacy");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "old app");
        File.WriteAllText(PlatformHelper.GetInstalledProductsPath(), JsonSerializer.Serialize(new[]
        {
            new InstalledProduct { ProductId = "Legacy", ProductName = "MeldeTix Legacy", Version = "v1.0.0", InstallPath = legacy },
        }));
        // The old app's data folder holds one file to follow through the switch.
        var oldData = Directory.CreateDirectory(AppDataTransfer.AppFolderOf("MeldeTix Legacy")).FullName;
        File.WriteAllText(Path.Combine(oldData, "rigs.json"), "[]");
        // FindNotOnLicense must report Legacy alone, given a licence listing Designer, Planner and
        // PowerTools.
        Assert.Equal("Legacy", Assert.Single(AppSwitch.FindNotOnLicense(Licensed)).ProductId);

        InstallerLaunchArgs.Parse(["--switch-from", "Legacy"]);
        var window = Open();
        await AcceptTermsAndLoad(window);

        // No clicks are needed: the switch argument installs both licensed apps, copies the data,
        // removes Legacy and closes the window.
        await Until(() => !window.IsVisible);   // closes once the switch is done
        Assert.Null(InstallService.GetInstalledProduct("Legacy"));
        Assert.False(File.Exists(legacy));
        Assert.NotNull(InstallService.GetInstalledProduct("Designer"));
        Assert.NotNull(InstallService.GetInstalledProduct("Planner"));
        // rigs.json must appear in Planner's data folder and still be present in the old folder.
        Assert.True(File.Exists(Path.Combine(AppDataTransfer.AppFolderOf("MeldeTix Planner"), "rigs.json")));
        Assert.True(File.Exists(Path.Combine(oldData, "rigs.json")));
        InstallerLaunchArgs.Parse([]);
    }

    // ---- self-update (I11) ----

    [Fact]
    public async Task Self_update_replaces_the_installer_copy_and_the_next_start_removes_the_old_one()
    {
        // A catalogue asked for with no licensed products on the release channel still carries the
        // installer entry, and never lists the installer as a product.
        var catalog = await ProductService.GetCatalogAsync([], "release");
        var installer = catalog.Installer!;
        Assert.DoesNotContain(catalog.Products, p => p.ProductId == AppConfig.ProductId);
        Directory.CreateDirectory(AppPaths.InstallerFolder);
        // A fake current installer gives the update a file to set aside.
        File.WriteAllText(AppPaths.InstallerExePath, "installer 1.0.0");

        Assert.True(await SelfUpdateService.UpdateAsync(installer, new Progress<int>()));

        Assert.Equal(File.ReadAllText(InstallerApi.BuildPath("Installer", "v1.1.0")), File.ReadAllText(AppPaths.InstallerExePath));
        // The previous copy is kept next to the new one, with .old appended, until CleanUpPrevious
        // runs.
        Assert.Equal("installer 1.0.0", File.ReadAllText(AppPaths.InstallerExePath + ".old"));
        SelfUpdateService.CleanUpPrevious();
        // The removal of the .old copy is waited for with Until rather than asserted at once.
        await Until(() => !File.Exists(AppPaths.InstallerExePath + ".old"));
    }

    // ---- help and about (I12) ----

    [AvaloniaFact]
    public async Task Help_page_sends_a_problem_report_the_receiver_keeps()
    {
        var page = new HelpPage();
        Assert.Equal($"Installer {AppConfig.InstallerVersion}", page.VersionText.Text);
        page.Form.DescriptionInput.Text = "The install stops at 50%";

        await page.Form.SendAsync();

        // The report is picked out, among all those the stub received, by its message and app
        // name.
        Assert.Contains(ReportApi.Reports, r => r.GetProperty("message").GetString() == "The install stops at 50%"
                                                && r.GetProperty("appName").GetString() == AppConfig.AppName);
    }

    // ---- helpers ----

    private static MainWindow Open()
    {
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.Show();
        return window;
    }

    private static async Task AcceptTermsAndLoad(MainWindow window)
    {
        await Until(() => !window.TermsSection.IsLocked);   // licence checked, catalogue in
        // Accepting is skipped when the terms section is already done.
        if (!window.TermsSection.IsDone)
        {
            window.TermsView.AcceptCheckBox.IsChecked = true;
            Click(window.TermsView.AcceptButton);
        }
        await Until(() => window.ProductsView.IsCatalogLoaded);
    }

    private static async Task<ProductRowViewModel> RowAsync(string productId)
    {
        // Takes the catalogue for the licensed ids and applies local state to its products before
        // the row is built.
        var catalog = await ProductService.GetCatalogAsync(Licensed);
        ProductService.ApplyLocalState(catalog.Products);
        return new ProductRowViewModel(catalog.Products.Single(p => p.ProductId == productId));
    }

    /// <summary>Installs a version through the install page, as a starting point.</summary>
    private static async Task InstallAsync(string productId, string version)
    {
        var page = new InstallPage();
        page.Prepare([await RowAsync(productId)]);
        var item = Item(page);
        item.ChosenVersion = item.Versions.Single(v => v.Info.Version == version);
        Assert.True(await page.RunAsync());
    }

    /// <summary>
    /// Throws unless the page holds exactly one item; every caller prepares a single row.
    /// </summary>
    private static InstallItemViewModel Item(InstallPage page) => page.ItemsList.Items.Cast<InstallItemViewModel>().Single();

    /// <summary>
    /// Returns the default pair when no record exists, so a comparison with an expected pair simply
    /// fails.
    /// </summary>
    private static (string Version, string Path) Installed(string productId) =>
        InstallService.GetInstalledProduct(productId) is { } p ? (p.Version, p.InstallPath) : default;

    private void ResetInstalled()
    {
        // Deleting a record file that does not exist does nothing; afterwards the three app
        // folders the tests create are removed.
        File.Delete(PlatformHelper.GetInstalledProductsPath());
        var root = PlatformHelper.GetDefaultInstallRoot();
        foreach (var name in new[] { "MeldeTix Designer", "MeldeTix Planner", "MeldeTix Legacy" })
            if (Directory.Exists(Path.Combine(root, name))) Directory.Delete(Path.Combine(root, name), true);
    }

    /// <summary>The button of the dialog on show, by its text.</summary>
    private static async Task<Button> DialogButton(Window window, string text)
    {
        Button? button = null;
        // Only visible buttons with that exact text inside a dialog panel or simple dialog match,
        // so same-named buttons elsewhere are ignored. The assignment inside the condition keeps
        // the match.
        await Until(() => (button = window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible
            && b.Content as string == text
            && (b.FindAncestorOfType<DialogPanel>() != null || b.FindAncestorOfType<SimpleDialogContent>() != null))) != null);
        return button!;
    }

    /// <summary>
    /// Raises the click event directly, with no pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls every 25 ms and runs queued UI jobs each round; it throws after about 20 seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 25)
        {
            if (waited > 20000) throw new TimeoutException("Condition not reached");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }
}
