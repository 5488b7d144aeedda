/*
 * Exercises the licence service on licences signed here with a P-256 key whose public half is
 * registered under Kid. Start gives each test a fresh temp shared folder, edits the default
 * claims, signs and stores the licence, and starts the service against the stub server's licence
 * path. Each test then reads access, stored state, features, proof, bound data or validation
 * results back from the service and storage. The stub server starts lazily, once, the first time
 * StubUrl is used. A separate test builds the app-switched sheet in a window and checks its
 * subtitle and error alert.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using MeldeTix.Licensing;
using MeldeTix.Stubs;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;

namespace MeldeTix.Tests;

// L1–L8: the licence service started on a licence this test signed (test key) and stored itself,
// in a temp account folder; its server is the licence stand-in, which always refuses.
public class LicensingTests
{
    private const string Kid = "licensing-tests";
    /// <summary>
    /// The default code; the validation test sets it against a DEMO- code.
    /// </summary>
    private const string Code = "ABCD-EFGH-IJKL-MNOP";
    private static readonly ECDsa TestKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Runs on first use only; every later use gets the same URL.
    /// </summary>
    private static readonly Lazy<string> StubUrl = new(() =>
    {
        var url = "http://127.0.0.1:" + TestSupport.FreePort();
        StubServer.Start(url);
        return url;
    });

    /// <summary>
    /// Runs before any test, so signatures made with TestKey verify under Kid.
    /// </summary>
    static LicensingTests() => SignedToken.AddKeyForTests(Kid, Convert.ToBase64String(TestKey.ExportSubjectPublicKeyInfo()));


    /// <summary>
    /// A new storage object on each use that re-reads AccountFolder, so it follows whatever shared
    /// folder Start last set.
    /// </summary>
    private static LicenseStorage Storage => new(AppPaths.AccountFolder);

    /// <summary>Claims of a licence for "prod" issued an hour ago, usable offline for six days, for this device.</summary>
    private static Dictionary<string, object?> Claims(string code)
    {
        // An issue time one hour back and an offline limit six days ahead leave a valid window
        // that tests can push out on either side.
        var now = DateTime.UtcNow;
        return new()
        {
            ["v"] = 1, ["typ"] = "license", ["kid"] = Kid, ["code"] = code, ["productId"] = "prod",
            ["products"] = new[] { "prod" }, ["deviceId"] = Storage.GetOrCreateDeviceId(),
            ["type"] = "individual", ["iat"] = now.AddHours(-1), ["offlineUntil"] = now.AddDays(6),
        };
    }

    /// <summary>
    /// Signs with TestKey unless another key is passed, as in the unknown-key case.
    /// </summary>
    private static string Sign(Dictionary<string, object?> claims, ECDsa? key = null) => TestSupport.Sign(claims, key ?? TestKey);

    /// <summary>A fresh account folder holding the licence signed with <paramref name="edit"/>ed claims; the service started on it.</summary>
    private static string Start(Action<Dictionary<string, object?>>? edit = null, string code = Code, DateTime? lastSeen = null,
        string? apiUrl = null, ECDsa? key = null, bool fresh = true)
    {
        // With fresh set to false the current folder is kept, so data bound to the earlier licence
        // is still there.
        if (fresh) AppPaths.SharedFolderForTests = Directory.CreateTempSubdirectory("meldetix-lic-").FullName;
        var claims = Claims(code);
        edit?.Invoke(claims);
        var token = Sign(claims, key);
        // IsDemo is computed from the code, and LastSeenUtc carries the lastSeen argument used by
        // the clock case.
        Storage.Save(new LicenseInfo
        {
            Code = code, Name = "Ada Tester", Email = "ada@example.test", Products = ["prod"], IsDemo = LicenseValidator.IsDemoCode(code),
            Signed = token, DeviceId = Storage.GetOrCreateDeviceId(), LastSeenUtc = lastSeen,
        });
        // Initialising after saving makes the service load this licence; apiUrl replaces the stub
        // URL for the unreachable-server case.
        LicenseService.Initialize("MeldeTix Test", "prod", (apiUrl ?? StubUrl.Value) + "/license");
        return token;
    }

    [AvaloniaTheory]
    [InlineData("fresh", true)]
    [InlineData("expired", false)]
    [InlineData("issued longer ago than the offline period", false)]
    [InlineData("offline-until passed", false)]
    [InlineData("clock wound back", false)]
    [InlineData("demo not confirmed online", false)]
    [InlineData("another device", false)]
    [InlineData("another product", false)]
    [InlineData("unknown signing key", false)]
    public void Stored_licence_grants_access_only_within_the_offline_rules(string rule, bool valid)
    {
        var now = DateTime.UtcNow;
        Start(claims =>
        {
            switch (rule)
            {
                case "expired": claims["expiresAt"] = now.AddMinutes(-1); break;
                // An issue time 8 days back is refused even with offlineUntil 30 days ahead, so
                // the offline limit alone does not widen the window.
                case "issued longer ago than the offline period": claims["iat"] = now.AddDays(-8); claims["offlineUntil"] = now.AddDays(30); break;
                case "offline-until passed": claims["offlineUntil"] = now.AddMinutes(-1); break;
                case "demo not confirmed online": claims["demo"] = true; break;
                case "another device": claims["deviceId"] = Guid.NewGuid().ToString(); break;
                case "another product": claims["productId"] = "other"; claims["products"] = new[] { "other" }; break;
            }
        }, lastSeen: rule == "clock wound back" ? now.AddDays(1) : null,
           key: rule == "unknown signing key" ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : null);

        // The licence loads in every case; only "fresh" grants access, and freshness always
        // matches validity.
        Assert.NotNull(LicenseService.Instance.CurrentLicense);
        Assert.Equal(valid, LicenseService.Instance.HasValidLicense);
        Assert.Equal(valid, LicenseService.Instance.IsCurrentLicenseFresh);
    }

    [AvaloniaTheory]
    [InlineData(LicenseStatus.NotFound, false, null)]
    [InlineData(LicenseStatus.Expired, true, LicenseStatus.Expired)]
    [InlineData(LicenseStatus.ProductNotLicensed, true, null)]
    [InlineData(LicenseStatus.NetworkError, true, null)]
    public void Settling_a_rejection_forgets_holds_or_keeps_the_code(LicenseStatus status, bool kept, LicenseStatus? held)
    {
        Start();
        // Returns whether the stored licence is kept: NotFound deletes it, Expired keeps it marked
        // as held, and the other statuses keep it unmarked.
        Assert.Equal(kept, LicenseService.Instance.SettleRejected(LicenseService.Instance.CurrentLicense!, status));

        var stored = Storage.LoadAll().SingleOrDefault();
        Assert.Equal(kept, stored != null);
        Assert.Equal(held, stored?.HeldStatus);
        // A held licence stays without access after a restart too: only a server check-up restores it
        LicenseService.Initialize("MeldeTix Test", "prod", StubUrl.Value + "/license");
        Assert.Equal(kept && held == null, LicenseService.Instance.HasValidLicense);
    }

    [AvaloniaFact]
    public void Features_follow_the_licence_and_licensed_ones_leave_the_dismissed_store()
    {
        // The licence lists feat.addon next to prod.
        Start(claims => claims["products"] = new[] { "prod", "feat.addon" });
        LicenseService.RegisterFeatures(
            new FeatureProduct { Id = "feat.free", Name = "Free" },
            new FeatureProduct { Id = "feat.addon", Name = "Add-on", RequireLicense = true },
            new FeatureProduct { Id = "feat.other", Name = "Other", RequireLicense = true });

        // Free features need no licence, licensed ones need their id among the products (matched
        // ignoring case), and unregistered ids are off.
        Assert.True(LicenseService.HasFeature("feat.free"));
        Assert.True(LicenseService.HasFeature("FEAT.ADDON"));
        Assert.False(LicenseService.HasFeature("feat.other"));
        Assert.False(LicenseService.HasFeature("feat.unregistered"));

        // A dismissal of a feature the licence grants is not kept, so only feat.other remains.
        DismissedFeatureStore.Dismiss("feat.addon");
        DismissedFeatureStore.Dismiss("feat.other");
        Assert.Equal(["feat.other"], DismissedFeatureStore.GetAll());
        DismissedFeatureStore.Restore("feat.other");
        Assert.Empty(DismissedFeatureStore.GetAll());

        // A held licence no longer unlocks its add-ons
        LicenseService.Instance.SettleRejected(LicenseService.Instance.CurrentLicense!, LicenseStatus.Inactive);
        Assert.False(LicenseService.HasFeature("feat.addon"));
        // Free features are not affected by the hold.
        Assert.True(LicenseService.HasFeature("feat.free"));
    }

    [AvaloniaFact]
    public async Task Removing_the_licence_ends_its_proof_while_its_bound_data_waits_for_the_code()
    {
        // Start returns the signed token, which LicenseProof hands out while the licence is
        // present.
        var token = Start();
        Assert.Equal(token, LicenseProof.Provider!());
        Assert.Equal("Ada Tester", UserIdentity.Name);
        // Data saved under this licence, to be found again once the same code is back.
        Assert.True(LicenseBoundData.Current!.TrySave("layout", "{\"zoom\":2}"));

        var removed = await LicenseService.Instance.RemoveLicenseAsync();

        Assert.False(removed.ReleasedOnServer); // the stand-in never releases a device
        Assert.Null(LicenseService.Instance.CurrentLicense);
        Assert.Empty(Storage.LoadAll());
        Assert.Null(LicenseProof.Provider!());
        // Once the licence is removed the bound data cannot be read, yet it is not erased, as the
        // re-activation below shows.
        Assert.False(LicenseBoundData.Current!.TryLoad("layout", out _));

        Start(fresh: false); // the same code activated again
        Assert.True(LicenseBoundData.Current!.TryLoad("layout", out var json));
        Assert.Equal("{\"zoom\":2}", json);
    }

    [AvaloniaTheory]
    [InlineData(Code, false, LicenseStatus.NotFound)]
    [InlineData("DEMO-EFGH-IJKL-MNOP", false, LicenseStatus.DemoEnded)]
    [InlineData(Code, true, LicenseStatus.NetworkError)]
    public async Task A_typed_code_reaches_the_server_and_its_refusal_comes_back(string code, bool unreachable, LicenseStatus expected)
    {
        // In the unreachable case the API points at a fresh free port, which yields NetworkError.
        Start(code: code, apiUrl: unreachable ? "http://127.0.0.1:" + TestSupport.FreePort() : null);

        var result = await LicenseService.Instance.ValidateAsync(code, @explicit: true);

        Assert.False(result.HasLicense);
        Assert.Equal(expected, result.Status);
        // Every refusal comes with a message.
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        // Validation alone forgets only a demo the server no longer knows
        Assert.Equal(expected != LicenseStatus.DemoEnded, Storage.LoadAll().Any());
    }

    // L4: the app-switched sheet names the apps now on the licence and says why the installer did not open.
    [AvaloniaTheory]
    [InlineData(UpdateInstallOutcome.Launched, null)]
    [InlineData(UpdateInstallOutcome.InstallerMissing, "Could not get the installer")]
    [InlineData(UpdateInstallOutcome.VerificationFailed, "could not be verified")]
    [InlineData(UpdateInstallOutcome.Failed, "Could not open the installer")]
    public void App_switched_sheet_names_the_new_apps_and_the_installer_outcome(UpdateInstallOutcome outcome, string? message)
    {
        // The subtitle joins the licensed app names with "and"; OpenInstallerAsync returns the
        // outcome under test without launching anything.
        var sheet = new AppSwitchedSheet
        {
            AppName = "MeldeTix Planner",
            LicensedApps = [new LicensedApp { ProductName = "MeldeTix Designer" }, new LicensedApp { ProductName = "Power Tools" }],
            OpenInstallerAsync = () => Task.FromResult(outcome),
        };
        // The sheet is shown in a window before its named controls are looked up.
        var window = new Avalonia.Controls.Window { Content = sheet };
        window.Show();
        Assert.Equal("Your license is now for MeldeTix Designer and Power Tools", MeldeTix.UI.Controls.Sheet.GetSubtitle(sheet));

        var button = sheet.FindControl<Avalonia.Controls.Button>("OpenInstallerButton")!;
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        // Runs pending UI jobs so the click handler's work is done before the alert is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var error = sheet.FindControl<MeldeTix.UI.Controls.Alert>("ErrorAlert")!;
        // Launched shows no alert; every other outcome shows one that contains its text.
        Assert.Equal(message != null, error.IsVisible);
        if (message != null) Assert.Contains(message, error.Message);
    }
}
