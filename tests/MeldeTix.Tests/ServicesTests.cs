/*
 * Exercises the app services through their static entry points: crash reports, update checks and
 * signed update manifests, keyboard shortcuts, undo and redo, stored credentials and onboarding.
 * Several of these services keep process-wide state, such as preferences, the consent path, the
 * shortcut singleton and the credential store. The tests therefore point that state at fresh temp
 * folders, or remove what they added in a finally block. A static constructor registers a P-256
 * public key whose private half signs the test manifests. Receiver is a local HTTP listener that
 * records what was posted and answers with a status that can be changed, and Step is a scriptable
 * onboarding page.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Tests;

// U3, U6, U7, U9, U12, U13: the rules the app services rest on.
public class ServicesTests
{
    /// <summary>
    /// Written into the kid claim of every manifest SignManifest builds, and registered with
    /// SignedToken under the same id so verification can find the public key.
    /// </summary>
    private const string KeyId = "services-test";
    /// <summary>
    /// One key pair per test run; SignManifest signs with it unless another key is passed, which is
    /// how the unknown-key case is built.
    /// </summary>
    private static readonly ECDsa SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    static ServicesTests()
    {
        // ??= keeps a shared folder that is already set instead of replacing it.
        AppPaths.SharedFolderForTests ??= Directory.CreateTempSubdirectory("meldetix-tests-").FullName;
        // The public half goes in as base64 SubjectPublicKeyInfo, so UpdateManifest.Verify accepts
        // tokens signed with SigningKey.
        SignedToken.AddKeyForTests(KeyId, Convert.ToBase64String(SigningKey.ExportSubjectPublicKeyInfo()));
    }

    // ---- crash reports (U3) ----

    [Fact]
    public async Task Crash_queued_offline_is_sent_on_the_next_start_with_the_report_form_email()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Consent is read from a per-test file and the cached answer is dropped, so a consent
        // state left behind by another test can't turn reports off here.
        CrashReporter.ConsentPathOverride = Path.Combine(folder, "consent.json");
        CrashReporter.ResetConsentCache();
        PreferencesService.Preferences.Set("bugreport.email", "anna@example.com");
        var queue = Path.Combine(folder, "crashes.pending");

        // The first start points at a port with no listener, so the send fails and the report is
        // expected to land as a single line in crashes.pending.
        CrashReporter.Initialize(ClosedUrl(), "Tests", "1.0", folder);
        await CrashReporter.SendCrashAsync(new InvalidOperationException("boom"));
        Assert.Single(File.ReadAllLines(queue));
        Assert.False(CrashReporter.LastAutoReport!.Sent);

        // The second start uses a live receiver; NotifyIfCrashed is expected to flush the queue in
        // the background, which is why the next line polls for LastSession.
        using var receiver = new Receiver();
        CrashReporter.Initialize(receiver.Url, "Tests", "1.0", folder);
        CrashReporter.NotifyIfCrashed();
        await WaitUntil(() => CrashReporter.LastAutoReport is { LastSession: true });

        Assert.True(CrashReporter.LastAutoReport!.Sent);
        Assert.False(File.Exists(queue));
        // Assert.Single also checks that exactly one POST arrived; the email comes from the
        // bugreport.email preference set above.
        using var sent = JsonDocument.Parse(Assert.Single(receiver.Bodies));
        Assert.Equal("crash", sent.RootElement.GetProperty("kind").GetString());
        Assert.Equal("boom", sent.RootElement.GetProperty("message").GetString());
        Assert.Equal("anna@example.com", sent.RootElement.GetProperty("email").GetString());
    }

    [Fact]
    public async Task Switching_reports_off_drops_the_queue_and_sticks()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        CrashReporter.ConsentPathOverride = Path.Combine(folder, "consent.json");
        CrashReporter.ResetConsentCache();
        var queue = Path.Combine(folder, "crashes.pending");
        CrashReporter.Initialize(ClosedUrl(), "Tests", "1.0", folder);

        await CrashReporter.EnqueueExternalReportAsync("{\"kind\":\"crash\"}");
        Assert.True(File.Exists(queue));

        // Switching off is expected to delete the pending queue at once.
        CrashReporter.AutomaticReportsEnabled = false;
        Assert.False(File.Exists(queue));
        // Dropping the cache forces a re-read of the consent file, which shows the off setting was
        // persisted and not just held in memory.
        CrashReporter.ResetConsentCache();
        Assert.False(CrashReporter.AutomaticReportsEnabled);
        // While reports are off, a new report is expected not to be queued.
        await CrashReporter.EnqueueExternalReportAsync("{\"kind\":\"crash\"}");
        Assert.False(File.Exists(queue));
        // Restores the default for later tests that share CrashReporter state.
        CrashReporter.AutomaticReportsEnabled = true;
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("{\"automatic\":false}", false)]
    [InlineData("{\"automatic\":true}", true)]
    [InlineData("not json", true)]
    public void Only_an_explicit_off_switches_reports_off(string? file, bool expected)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "consent.json");
        // In the null case the file is left absent rather than written empty.
        if (file != null) File.WriteAllText(path, file);
        CrashReporter.ConsentPathOverride = path;
        CrashReporter.ResetConsentCache();
        Assert.Equal(expected, CrashReporter.AutomaticReportsEnabled);
    }

    // ---- updates (U6) ----

    [Fact]
    public async Task Update_check_is_retried_after_a_failure_and_then_throttled()
    {
        // Sets the running version so that 2.0.0 from the server counts as newer.
        AppInfo._appVersion = "1.0.0";
        PreferencesService.Preferences.Set(UpdateService.CheckOnStartupKey, true);
        // The server starts by answering 500, so the first check must fail.
        using var server = new Receiver("{\"products\":[{\"productId\":\"ThrottleTest\",\"latestVersion\":\"2.0.0\"}]}") { Status = 500 };
        UpdateService.Initialize(server.Url, "ThrottleTest", isBeta: false);

        Assert.Equal(UpdateCheckResult.Error, await UpdateService.CheckAsync());
        server.Status = 200;
        // After a failure the next check is expected to reach the server again instead of being
        // throttled.
        Assert.Equal(UpdateCheckResult.UpdateAvailable, await UpdateService.CheckAsync());
        Assert.Equal("2.0.0", UpdateService.AppUpdate!.Version);
        Assert.Equal(UpdateCheckResult.UpdateAvailable, await UpdateService.CheckAsync());
        Assert.Equal("2.0.0", await UpdateService.RunStartupCheckAsync());
        // The third check and the startup check reuse the cached result, so there are only two
        // requests: the failed one and the successful one.
        Assert.Equal(2, server.Bodies.Count);
        // Paths[1] is the successful request; it must target getProducts and carry the product id
        // as the first entry of productIds.
        Assert.EndsWith("/getProducts", server.Paths[1]);
        using (var request = JsonDocument.Parse(server.Bodies[1]))
            Assert.Equal("ThrottleTest", request.RootElement.GetProperty("productIds")[0].GetString());

        // A restart within the window restores the result without asking the server.
        UpdateService.Initialize(server.Url, "ThrottleTest", isBeta: false);
        // Initialize is expected to restore the last result from stored state while inside the
        // throttle window.
        Assert.Equal(UpdateCheckResult.UpdateAvailable, UpdateService.Status);
        PreferencesService.Preferences.Set(UpdateService.CheckOnStartupKey, false);
        // With the startup preference off, the startup check returns null and sends nothing, so
        // the count stays at 2.
        Assert.Null(await UpdateService.RunStartupCheckAsync());
        Assert.Equal(2, server.Bodies.Count);
    }

    /// <summary>
    /// Version parts compare as numbers: 1.10.0 is newer than 1.2.0 because 10 &gt; 2. A leading v
    /// or a beta suffix on the current version does not make an equal release an update. An empty
    /// current version accepts any remote one, and an empty remote never counts.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.10.0", true)]
    [InlineData("v2.0.0", "2.0.0", false)]
    [InlineData("2.0.0-beta", "2.0.0", false)]
    [InlineData("", "0.1", true)]
    [InlineData("2.0.0", "", false)]
    public void Only_a_strictly_newer_version_is_an_update(string current, string remote, bool expected)
        => Assert.Equal(expected, UpdateService.IsNewerVersion(current, remote));

    [Fact]
    public void Signed_manifest_pins_the_download()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "installer");
        // The manifest pins the SHA-256 of the text installer and a size of 9, its UTF-8 byte
        // length. The expected version v1.2.3 matches the signed 1.2.3, and the returned Version
        // comes back without the v.
        var manifest = UpdateManifest.Verify(SignManifest(HashOf("installer"), 9), "Installer", "v1.2.3");
        Assert.Equal("1.2.3", manifest.Version);
        UpdateManifest.VerifyFile(manifest, file);

        // Changing the content breaks the pinned hash; a failed check is expected to delete the
        // file.
        File.WriteAllText(file, "tampered");
        Assert.Throws<UpdateVerificationException>(() => UpdateManifest.VerifyFile(manifest, file));
        Assert.False(File.Exists(file));
    }

    [Theory]
    [InlineData("product")]
    [InlineData("version")]
    [InlineData("platform")]
    [InlineData("type")]
    [InlineData("hash")]
    [InlineData("unknown key")]
    [InlineData("missing")]
    public void A_manifest_for_anything_else_is_refused(string fault)
    {
        // Each case changes one claim of an otherwise valid manifest, and the remaining case
        // passes an empty token.
        var token = fault switch
        {
            "product" => SignManifest(productId: "Other"),
            "version" => SignManifest(version: "1.2.4"),
            "platform" => SignManifest(platform: "beos"),
            "type" => SignManifest(typ: "license"),
            "hash" => SignManifest(sha256: "abc"),
            "unknown key" => SignManifest(key: ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            _ => "",
        };
        // Verify gets the product and version a valid manifest would match, so only the changed
        // claim can cause the refusal.
        Assert.Throws<UpdateVerificationException>(() => UpdateManifest.Verify(token, "Installer", "1.2.3"));
    }

    // ---- keyboard shortcuts (U9) ----

    [Theory]
    [InlineData("Ctrl+Shift+F9", KeyModifiers.Control | KeyModifiers.Shift, true)]
    [InlineData("ctrl+shift+f9", KeyModifiers.Control | KeyModifiers.Shift, true)]
    [InlineData("Ctrl+F9", KeyModifiers.Control | KeyModifiers.Shift, false)]
    [InlineData("F9", KeyModifiers.Shift, false)]
    public async Task A_shortcut_fires_only_on_its_exact_modifiers(string gesture, KeyModifiers pressed, bool fires)
    {
        if (OperatingSystem.IsMacOS()) return; // Ctrl is Cmd there
        var fired = false;
        // Rows one and two show that gestures parse case-insensitively. F9 must fire only with
        // exactly the listed modifiers; extra or missing ones must not match.
        ShortcutService.Instance.Register(gesture, "Test", () => fired = true);
        try
        {
            var handled = await ShortcutService.Instance.TryHandleAsync(new KeyEventArgs { Key = Key.F9, KeyModifiers = pressed });
            // The returned flag reports whether a shortcut ran, so it must agree with the action's
            // side effect.
            Assert.Equal(fires, handled);
            Assert.Equal(fires, fired);
        }
        finally { ShortcutService.Instance.Unregister(gesture); }
    }

    [Fact]
    public async Task Conflicting_shortcuts_run_one_action()
    {
        var svc = ShortcutService.Instance;
        var ran = new List<string>();
        var owner = new Border();
        svc.Register("Alt+F8", "Listed", () => ran.Add("listed"));
        svc.RegisterMenuShortcut("Alt+F8", "Menu", () => ran.Add("menu"));     // gives way to the listed one
        svc.Register("Alt+F7", "Old", () => ran.Add("old"), owner);
        svc.Register("Alt+F7", "New", () => ran.Add("new"), owner);            // replaces the old one
        // An owner-bound registration whose canExecute returns false is expected to give way to
        // another registration of the same gesture.
        svc.Register("Alt+F6", "Blocked", () => ran.Add("blocked"), owner, canExecute: () => false);
        svc.Register("Alt+F6", "Fallback", () => ran.Add("fallback"));
        try
        {
            foreach (var key in new[] { Key.F8, Key.F7, Key.F6 })
                await svc.TryHandleAsync(new KeyEventArgs { Key = key, KeyModifiers = KeyModifiers.Alt });
            // Each key press runs one action: F8 the listed one over the menu one, F7 the
            // replacement, and F6 the fallback because the blocked one can't execute.
            Assert.Equal(["listed", "new", "fallback"], ran);
        }
        finally
        {
            // The singleton outlives the test, so cleanup works both by gesture and by owner.
            svc.Unregister("Alt+F8");
            svc.Unregister("Alt+F6");
            svc.UnregisterOwner(owner);
        }
    }

    // ---- undo and redo (U12) ----

    [Fact]
    public void Undo_and_redo_walk_the_stacks_and_a_new_change_drops_the_redo()
    {
        var manager = new UndoRedoManager();
        var value = 0;
        // Records a change as it happens: it captures the old value, applies the new one, and
        // pushes an action whose undo restores the old value and whose redo reapplies the new one.
        void Set(int to)
        {
            var from = value;
            value = to;
            manager.Push(new DelegateUndoableAction("set", () => value = from, () => value = to));
        }

        Set(1);
        Set(2);
        manager.Undo();
        manager.Undo();
        Assert.Equal(0, value);
        Assert.False(manager.CanUndo);
        // Undo on an empty stack is expected to do nothing, so the following Redo restores 1.
        manager.Undo();
        manager.Redo();
        Assert.Equal(1, value);
        // Pushing a new change clears the redo stack; undoing it then returns to 1, not to 2.
        Set(5);
        Assert.False(manager.CanRedo);
        manager.Undo();
        Assert.Equal(1, value);
    }

    [Fact]
    public void A_composite_change_is_undone_last_part_first()
    {
        var log = new List<string>();
        var change = new CompositeUndoableAction("two");
        change.Add(new DelegateUndoableAction("a", () => log.Add("-a"), () => log.Add("+a")));
        change.Add(new DelegateUndoableAction("b", () => log.Add("-b"), () => log.Add("+b")));
        var manager = new UndoRedoManager();
        manager.Push(change);
        manager.Undo();
        manager.Redo();
        // Undo runs the parts in reverse order, b before a, and redo runs them in the order they
        // were added.
        Assert.Equal(["-b", "-a", "+a", "+b"], log);
    }

    // ---- sign-in (U13) ----

    [Fact]
    public void Remembered_credentials_round_trip_and_a_damaged_store_starts_over()
    {
        var store = CredentialStorage.Instance;
        var service = "tests-" + Guid.NewGuid();
        Assert.True(store.TrySave(service, "anna", "geheim"));
        // The upper-cased service name is expected to find the entry, so service keys compare
        // case-insensitively.
        Assert.True(store.TryGet(service.ToUpperInvariant(), out var user, out var password));
        Assert.Equal(("anna", "geheim"), (user, password));
        var file = Path.Combine(AppPaths.AccountFolder, "Credentials.dat");
        // The password must not appear as plain text in the file.
        Assert.DoesNotContain("geheim", File.ReadAllText(file));
        // On Unix the file is expected to be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));

        store.Remove(service);
        Assert.False(store.TryGet(service, out _, out _));

        // Overwrites the store with bytes it can't read; TryGet must then return false rather than
        // throw, and a later save starts a new store.
        File.WriteAllBytes(file, [2, 1, 2, 3]);
        Assert.False(store.TryGet(service, out _, out _));
        Assert.True(store.TrySave(service, "anna", "geheim"));
        Assert.True(store.TryGet(service, out _, out _));
        store.Remove(service);
    }

    // ---- onboarding (U7) ----

    [Fact]
    public void Flow_keeps_its_order_drops_repeats_and_appends_unplaced_steps()
    {
        var a = new Step("a");
        var unknown = new List<string>();
        // The second b is dropped as a repeat, and the Company entry adds no step in this build.
        // missing is not among the given steps, so its key goes to the unknown callback. c was
        // never placed, so it is appended after b and a.
        var flow = new OnboardingFlow().Page("b").Page(a).Page("b").Company().Page("missing");
        var steps = flow.Build([new Step("c"), new Step("b")], hasCompanies: false, consents: [], unknown.Add);
        Assert.Equal(["b", "a", "c"], steps.Select(s => s.Key));
        Assert.Equal(["missing"], unknown);
    }

    [Fact]
    public void Next_saves_the_page_passes_skipped_ones_and_stops_at_a_blocked_one()
    {
        // skipped reports IsSkipped, and last refuses to continue while Blocked is true.
        Step first = new("first"), skipped = new("skipped") { Skipped = true }, last = new("last") { Blocked = true };
        var vm = new OnboardingViewModel([first, skipped, last]);
        var completed = false;
        vm.Completed += () => completed = true;

        // Next saves the current page and passes the skipped one, landing on last; the skipped
        // page is never saved.
        vm.Next();
        Assert.Same(last, vm.Current);
        Assert.True(first.Saved);
        Assert.False(skipped.Saved);
        // While last is blocked, Next is expected to do nothing, not even save.
        vm.Next();
        Assert.False(last.Saved);
        // Back also passes the skipped page and returns to first.
        vm.Back();
        Assert.Same(first, vm.Current);
        vm.Next();
        last.Blocked = false;
        // Once unblocked, Next on the final page saves it and raises Completed.
        vm.Next();
        Assert.True(last.Saved);
        Assert.True(completed);
    }

    [AvaloniaFact]
    public void First_run_setup_asks_for_the_company_while_there_is_none_and_a_consent_until_it_is_answered()
    {
        TestData.Reset();
        // A fresh workgroup with no parts leaves no company, so the company step must be pending.
        LibraryLocation.CreateWorkgroup(TestData.NewFolder(), "Fresh", WorkgroupParts.None, AppPaths.LocalWorkgroupFolder);
        bool? shared = null;
        // The consent answer stays null until saved; its getter and setter both work on the local
        // shared.
        OnboardingService.RegisterConsent(new("test-data", "Share test data", "", () => shared, answer => shared = answer));
        try
        {
            var steps = OnboardingService.PendingSteps();
            // The company step must be a CompanySetupStep, and the consent must appear as a
            // PrivacyRow inside the single SetupStep.
            var company = Assert.IsType<CompanySetupStep>(steps.Single(s => s.Key == OnboardingFlow.CompanyKey));
            var privacy = steps.OfType<SetupStep>().Single().Rows.OfType<PrivacyRow>().Single();

            var view = (CompanySetupView)company.CreateContent();
            Dispatcher.UIThread.RunJobs();   // the name box has taken the draft's name, as on screen, before it is typed over
            view.Draft.Name = "Fresh Co";
            company.Save();
            ((StackPanel)privacy.CreateControl()).Children.OfType<LabeledToggleSwitch>().Single(t => t.Title == "Share test data").IsChecked = true;
            privacy.Save();

            // Both saves must take effect: the company gets the typed name, the consent becomes
            // true, and both steps then report done.
            Assert.Equal(("Fresh Co", true), (CompanyService.Company?.Name, shared));
            Assert.True(company.IsDone && privacy.IsDone);
        }
        finally
        {
            // Forgets the workgroup and resets test data so later tests don't see this company.
            LibraryLocation.Forget(LibraryLocation.WorkgroupFolder);
            TestData.Reset();
        }
    }

    // ---- helpers ----

    private sealed class Step(string key) : OnboardingStep
    {
        /// <summary>
        /// Init-only, so a page's skip state is fixed at creation; Blocked can change mid-test, and
        /// Saved records whether Save ran.
        /// </summary>
        public bool Skipped { get; init; }
        public bool Blocked { get; set; }
        public bool Saved { get; private set; }
        public override string Key => key;
        public override string Title => key;
        public override bool IsDone => false;
        public override bool IsSkipped => Skipped;
        public override bool CanContinue => !Blocked;
        public override Control CreateContent() => null!;
        public override void Save() => Saved = true;
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 of the UTF-8 text, the form used in the sha256 claim.
    /// </summary>
    private static string HashOf(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// With default arguments the claims describe a manifest for product Installer, version 1.2.3
    /// and the current platform; each parameter lets a test change a single claim.
    /// </summary>
    private static string SignManifest(string? sha256 = null, long size = 9, string productId = "Installer",
        string version = "1.2.3", string? platform = null, string typ = "build", ECDsa? key = null)
    {
        var claims = new Dictionary<string, object>
        {
            ["v"] = SignedToken.Version, ["typ"] = typ, ["kid"] = KeyId, ["productId"] = productId,
            ["version"] = version, ["platform"] = platform ?? UpdateManifest.CurrentPlatform,
            ["sha256"] = sha256 ?? HashOf("installer"), ["size"] = size, ["iat"] = DateTimeOffset.UtcNow,
        };
        // Uses the registered key unless a different one is passed.
        return TestSupport.Sign(claims, key ?? SigningKey);
    }

    /// <summary>
    /// Gets a free port that nothing listens on, so requests to it fail to connect.
    /// </summary>
    private static string ClosedUrl() => $"http://127.0.0.1:{TestSupport.FreePort()}/reports";


    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for up to 200 rounds, about ten seconds.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        // Asserts once more after the loop, so a timeout fails the test.
        Assert.True(condition());
    }

    /// <summary>Answers every POST with <see cref="Status"/> and the given body, and keeps what it got.</summary>
    private sealed class Receiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public List<string> Bodies { get; } = [];
        public List<string> Paths { get; } = [];
        /// <summary>
        /// Read for each request, so a test can change it between calls.
        /// </summary>
        public int Status { get; set; } = 200;

        public Receiver(string reply = "{}")
        {
            Url = $"http://127.0.0.1:{TestSupport.FreePort()}/receiver";
            // HttpListener prefixes must end with a slash; any path under Url is accepted.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The background loop serves one request at a time until the listener is closed by
            // Dispose.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        // The lists are filled from the loop's thread; tests read them after their
                        // awaited calls have completed.
                        Bodies.Add(await reader.ReadToEndAsync());
                        Paths.Add(context.Request.Url!.AbsolutePath);
                    }
                    // The status is set before the body is written, because headers go out with
                    // the first write.
                    context.Response.StatusCode = Status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
