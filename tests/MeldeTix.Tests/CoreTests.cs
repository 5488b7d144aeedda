/*
 * Tests for the app window, toasts, shortcuts, saved window bounds, item sorting, preferences
 * persistence and log redaction. The static constructor sets the shared folder for tests to a
 * fresh temp directory unless one is already set. Several tests use process-wide singletons: the
 * toast manager and history, the shortcut service and the preferences. They undo their own
 * registrations where a later test would see them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Tests;

// U1, U2, U11, U14: the window, toasts, preferences and the log a report carries.
public class CoreTests
{
    static CoreTests()
    {
        // ??= keeps a folder another class already chose, such as the one TestData.Reset sets, so
        // all test classes write to one place.
        AppPaths.SharedFolderForTests ??= Directory.CreateTempSubdirectory("meldetix-tests-").FullName;
    }

    // ---- toasts ----

    [AvaloniaFact]
    public void Toast_shows_in_the_window_and_lands_in_the_history()
    {
        var window = new FpWindow { Content = new TextBlock { Text = "page" } };
        window.Show();
        // FpWindow adds a ToastHost to its visual tree; Single fails if there is none or more than
        // one.
        var host = window.GetVisualDescendants().OfType<ToastHost>().Single();
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        ToastHistory.Changed += count;

        // The loading toast is dismissed at once, so only the success toast should stay in the
        // host, and only the success toast reaches the history.
        var handle = MeldeTixApp.ToastManager.CreateToast("Logo saved").WithContent("Line one\nline two").ShowSuccess();
        MeldeTixApp.ToastManager.CreateToast("Saving before closing").ShowLoading(Notification.Loading).Dismiss();

        Assert.Single(host.Children);
        var entry = ToastHistory.Recent.First(e => e.Title == "Logo saved");
        // ContentLine holds only the first line of multi-line content, and a toast without an
        // action key has no active action.
        Assert.Equal(("Line one", Notification.Success, false), (entry.ContentLine, entry.Variant, entry.HasActiveAction));
        Assert.DoesNotContain(ToastHistory.Recent, e => e.Title == "Saving before closing");

        // Dismissing removes the toast from the host, but its history entry stays until Remove;
        // the Changed count of 2 covers everything between subscribing and unsubscribing.
        handle.Dismiss();
        ToastHistory.Remove(entry);
        ToastHistory.Changed -= count;
        Assert.Empty(host.Children);
        Assert.DoesNotContain(entry, ToastHistory.Recent);
        Assert.Equal(2, changes);
        window.Close();
    }

    [Fact]
    public void Tracked_toast_goes_to_the_log_and_history_keys_resolve_their_action()
    {
        // Track also writes the toast to the app log in the form "[TOAST] Variant: Title -
        // Content".
        MeldeTixApp.ToastManager.CreateToast("Crash report pending").WithContent("sent later").Track().ShowWarning();
        Assert.Contains(AppLogger.GetRecentLogs(), l => l.Contains("[TOAST] Warning: Crash report pending - sent later"));

        var opened = false;
        // Action keys live in a process-wide registry, so this key carries a test-specific prefix;
        // an unknown key resolves to null.
        ToastActionRegistry.Register("core-tests.open", () => opened = true);
        Assert.True(new ToastHistoryEntry { ActionKey = "core-tests.open" }.HasActiveAction);
        ToastActionRegistry.Resolve("core-tests.open")!();
        Assert.True(opened);
        Assert.Null(ToastActionRegistry.Resolve("core-tests.unknown"));
    }

    // ---- window ----

    [AvaloniaFact]
    public void Window_carries_the_layers_and_hands_unhandled_keys_to_the_shortcuts()
    {
        var window = new FpWindow { Content = new TextBox() };
        window.Show();
        // FpWindow must add exactly one sheet overlay and one dialog overlay around its content.
        Assert.Single(window.GetVisualDescendants().OfType<SheetOverlay>());
        Assert.Single(window.GetVisualDescendants().OfType<DialogOverlay>());

        var ran = 0;
        // The shortcut is registered with this window as its owner; Ctrl+J has no registration, so
        // only Ctrl+K runs it, even with a TextBox as content. Unregistering in finally keeps the
        // registration from leaking into later tests.
        ShortcutService.Instance.Register("Ctrl+K", "Core test", () => ran++, owner: window);
        try
        {
            window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
            window.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.Control);
        }
        finally
        {
            ShortcutService.Instance.Unregister("Ctrl+K", window);
        }
        Assert.Equal(1, ran);

        // A window that brings its own sheet layer does not get a second one.
        var own = new FpWindow { Content = new Grid { Children = { new SheetOverlay() } } };
        own.Show();
        Assert.Single(own.GetVisualDescendants().OfType<SheetOverlay>());
        window.Close();
        own.Close();
    }

    [AvaloniaFact]
    public void Window_comes_back_where_and_as_large_as_it_was_closed()
    {
        // The size and position of the first window are saved on Close and applied to the next
        // SecondWindow, which sets no size itself.
        var first = new SecondWindow { Width = 640, Height = 420 };
        first.Show();
        first.Position = new PixelPoint(120, 90);
        first.Close();

        var again = new SecondWindow();
        again.Show();
        Assert.Equal((new PixelPoint(120, 90), 640d, 420d), (again.Position, again.Width, again.Height));
        again.Close();

        // With SaveWindowBounds off, the window keeps the size given in code instead of the saved
        // 640 by 420.
        var fixedSize = new SecondWindow { SaveWindowBounds = false, Width = 300, Height = 200 };
        fixedSize.Show();
        Assert.Equal((300d, 200d), (fixedSize.Width, fixedSize.Height));
        fixedSize.Close();
    }

    [AvaloniaTheory]
    [InlineData(5000, 5000, false, false)]   // off every screen: not restored
    [InlineData(40, 60, true, true)]         // maximized: restored maximized
    public void Window_position_store_guards_off_screen_and_keeps_maximized(int x, int y, bool maximized, bool restored)
    {
        // The name depends on x, so the two cases save under different names and cannot restore
        // each other's data.
        var name = $"Guard{x}";
        var window = new Window { Width = 500, Height = 400, Position = new PixelPoint(x, y) };
        window.Show();
        if (maximized)
            window.WindowState = WindowState.Maximized;
        WindowPositionService.SaveWindowPosition(window, name);
        window.Close();

        // The second window starts at (1, 1), so a restore shows as a change: in the off-screen
        // case the position stays, and in the maximized case it moves to (40, 60) and the window
        // becomes maximized.
        var again = new Window { Position = new PixelPoint(1, 1) };
        WindowPositionService.LoadWindowPosition(again, name);
        Assert.Equal(restored, again.Position == new PixelPoint(x, y));
        Assert.Equal(maximized ? WindowState.Maximized : WindowState.Normal, again.WindowState);
    }

    /// <summary>
    /// Gives the bounds test a window type of its own for its three windows.
    /// </summary>
    private sealed class SecondWindow : FpWindow;

    [AvaloniaFact]
    public void Choices_sort_by_their_rule_and_an_empty_rule_keeps_the_listed_order_and_selection()
    {
        var units = new[] { "Meters", "Feet", "Millimeters" };
        var box = new ComboBox { ItemsSource = new[] { "Truss 10", "Truss 2", "Bar" } };
        // Under the Natural rule "Bar" sorts first and "Truss 2" comes before "Truss 10"; SetRule
        // replaces ItemsSource with the sorted sequence.
        ItemsSort.SetRule(box, "Natural");
        Assert.Equal(["Bar", "Truss 2", "Truss 10"], box.ItemsSource!.Cast<string>());

        var picker = new ComboBox { ItemsSource = units, SelectedIndex = 0 };
        ItemsSort.SetRule(picker, "Natural");
        // Clearing the rule with "" must hand back the same array instance and keep the selected
        // item.
        ItemsSort.SetRule(picker, "");
        Assert.Same(units, picker.ItemsSource);
        Assert.Equal("Meters", picker.SelectedItem);
    }

    // ---- preferences ----

    [Fact]
    public void Preferences_and_window_setups_survive_a_restart()
    {
        var prefs = PreferencesService.Preferences;
        prefs.ThemeMode = ThemeMode.Light;
        prefs.Set("table.widths", new Dictionary<string, double> { ["Name"] = 120.5 });
        prefs.Set("table.broken", "not a number");
        AppDataStore.Data.WindowSetups["core-tests"] = new() { ["Main"] = new WindowSettings { X = 5, Width = 800 } };
        // Save writes the preferences and window setups; replacing the in-memory preferences and
        // then calling Load shows that the values come back from disk.
        PreferencesService.Save();

        AppDataStore.Data.Preferences = new UserPreferences();
        AppDataStore.Load();

        prefs = PreferencesService.Preferences;
        Assert.Equal(ThemeMode.Light, prefs.ThemeMode);
        Assert.Equal(120.5, prefs.Get<Dictionary<string, double>>("table.widths")!["Name"]);
        // "table.broken" holds a string, so reading it as int yields the default 0 instead of
        // throwing, and a missing key yields null.
        Assert.Equal(0, prefs.Get<int>("table.broken"));         // malformed: the default, no throw
        Assert.Null(prefs.Get<Dictionary<string, double>>("table.none"));
        Assert.Equal(800, AppDataStore.Data.WindowSetups["core-tests"]["Main"].Width);
    }

    [Fact]
    public void Preferences_copied_from_another_app_keep_this_apps_onboarding()
    {
        // The current app marks its own onboarding step as done before the copy.
        PreferencesService.Preferences.Set("onboarding.done.mine", true);
        var other = new UserPreferences { ConfirmExit = false };
        other.Set("onboarding.done.theirs", true);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "user_preferences.fpdata");
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new AppData { Preferences = other }));

        // CopyPreferencesFrom takes ordinary settings such as ConfirmExit from the file, keeps
        // this app's onboarding keys and leaves out the other app's ones; a file that is not JSON
        // returns false.
        Assert.True(AppDataStore.CopyPreferencesFrom(file));
        var prefs = PreferencesService.Preferences;
        Assert.Equal((false, true, false), (prefs.ConfirmExit, prefs.Has("onboarding.done.mine"), prefs.Has("onboarding.done.theirs")));

        File.WriteAllText(file, "{ not json");
        Assert.False(AppDataStore.CopyPreferencesFrom(file));
    }

    // ---- log ----

    [Theory]
    [InlineData("connect 192.168.1.20 failed", "connect [ip] failed")]
    [InlineData("peer fe80::1 gone", "peer [ip] gone")]
    [InlineData(@"open \\nas01\shows\a.fpproj", @"open \\[host]\shows\a.fpproj")]
    [InlineData("mount smb://nas01/shows", "mount smb://[host]/shows")]
    [InlineData("at 12:30:45 with Avalonia 11.3.23", "at 12:30:45 with Avalonia 11.3.23")]
    public void Redaction_removes_addresses_and_hosts_but_keeps_times_and_versions(string line, string expected)
        => Assert.Equal(expected, LogRedactor.Redact(line));

    [Fact]
    public void Report_log_has_the_recent_lines_without_the_home_folder()
    {
        // The warning embeds a path under the user's home folder; RedactLines must turn that
        // prefix into "~" and keep the rest of the line.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        PackageLog.Warn("CoreTests", $"could not read {Path.Combine(home, "shows", "a.fpproj")}");

        var sent = LogRedactor.RedactLines(AppLogger.GetRecentLogs());
        Assert.Contains(sent, l => l.EndsWith($"[CoreTests] WARN could not read {Path.Combine("~", "shows", "a.fpproj")}"));
        // Redact passes null through as null.
        Assert.Null(LogRedactor.Redact(null));
    }
}
