/*
 * Headless Avalonia tests for the app's UI controls. Each test builds controls in code, shows them
 * through Open, drains the dispatcher, then drives them through properties, routed events or
 * simulated input and checks the visual tree. Some tests change process-wide state, such as the
 * theme mode, the merged resource dictionaries, preferences and toast history, and restore what
 * later tests read. The menu and notification tests call TestData.Reset first and use FpWindow,
 * whose key handling turns menu gestures into actions and toasts.
 */
using Avalonia;
using MeldeTix.UI.Interactions;
using Avalonia.Input;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Tests;

// U-theme: the library theme, the status controls, the Labeled* rows, the SettingsView section host, and the code input and popup toggle.
public class ControlsTests
{
    /// <summary>
    /// Shows the control in a 900 by 600 window and runs queued dispatcher jobs, so templates are
    /// applied and the visual tree can be searched as soon as this returns; the caller owns the
    /// returned window.
    /// </summary>
    internal static Window Open(Control content)
    {
        var window = new Window { Width = 900, Height = 600, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Builds a section whose only child is a TextBlock showing its title; locked, footer and
    /// keywords are off unless given.
    /// </summary>
    private static SettingsPage Page(string title, bool locked = false, bool footer = false, string? keywords = null)
        => new() { Title = title, IsLocked = locked, IsFooter = footer, Keywords = keywords, Children = { new TextBlock { Text = title } } };

    /// <summary>
    /// Fails the test unless the brush is a solid colour brush, then returns its colour so brushes
    /// from different theme variants can be compared by value.
    /// </summary>
    private static Color ColorOf(IBrush? brush) => Assert.IsAssignableFrom<ISolidColorBrush>(brush).Color;

    /// <summary>
    /// Finds the one NavItem button whose logical content shows the page title; Single makes the
    /// test fail if no button or more than one matches.
    /// </summary>
    private static Button Entry(SettingsView view, SettingsPage page)
        => view.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("NavItem")
            && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == page.Title));

    [AvaloniaFact]
    public void Theme_draws_the_controls_and_follows_light_and_dark()
    {
        var badge = new Badge { Text = "Beta", Variant = BadgeVariant.Success };
        var alert = new Alert { Title = "Failed", Message = "No network", Variant = AlertVariant.Error };
        var toggle = new LabeledToggleSwitch { Title = "Check on startup" };
        // The Success class with IsActive off marks a finished card; the test expects its bar to
        // show full at 100 even though Value is 30.
        var card = new ProgressCard { Classes = { "Success" }, IsActive = false, Value = 30, Content = new TextBlock() };
        var view = new SettingsView { Pages = { Page("License"), Page("Terms") } };
        var window = Open(new StackPanel { Children = { badge, alert, toggle, card, view } });

        Assert.NotNull(toggle.FindDescendantOfType<ToggleSwitch>());
        Assert.Contains(alert.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "No network" && t.IsVisible);
        var bar = card.FindDescendantOfType<ProgressBar>()!;
        Assert.True(bar.IsVisible);   // a finished card keeps a full bar
        Assert.Equal(100, bar.Value);

        // Switching to dark and then back to light checks that the badge foreground is resolved
        // again for each variant instead of keeping the first colour.
        PreferencesService.Preferences.ThemeMode = ThemeMode.Dark;
        ThemeApplier.ApplyThemeMode();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
        var dark = ColorOf(badge.Foreground);

        PreferencesService.Preferences.ThemeMode = ThemeMode.Light;
        ThemeApplier.ApplyThemeMode();
        Dispatcher.UIThread.RunJobs();
        // The light badge colour must equal the SuccessColor resource resolved for the light
        // variant.
        Assert.True(Application.Current!.TryGetResource("SuccessColor", ThemeVariant.Light, out var light));
        Assert.Equal(light, ColorOf(badge.Foreground));
        Assert.NotEqual(dark, ColorOf(badge.Foreground));

        // The default cover image must be embedded as an avares asset at this path.
        Assert.True(Avalonia.Platform.AssetLoader.Exists(new Uri("avares://MeldeTix.UI/Assets/Defaults/MeldeTixCover.png")));
        // The beta overlay both ThemeApplier and the installer load by its avares URI.
        var merged = Application.Current.Resources.MergedDictionaries;
        // ApplyBetaColors is expected to append a ResourceInclude as the last merged dictionary;
        // later merged dictionaries win lookups, so the app must then resolve PrimaryColor to the
        // overlay's value.
        ThemeApplier.ApplyBetaColors();
        try
        {
            var beta = Assert.IsType<ResourceInclude>(merged[^1]);
            Assert.True(beta.TryGetResource("PrimaryColor", ThemeVariant.Light, out var accent));
            Assert.True(Application.Current.TryGetResource("PrimaryColor", ThemeVariant.Light, out var used));
            Assert.Equal(accent, used);
        }
        finally
        {
            // Removing the appended dictionary in finally gives later tests the normal accent
            // again, even when an assertion above fails.
            merged.RemoveAt(merged.Count - 1);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void SettingsView_opens_only_unlocked_sections()
    {
        var license = Page("License");
        var terms = Page("Terms", locked: true);
        var help = Page("Help", footer: true);
        var view = new SettingsView { Pages = { license, terms, help } };
        var window = Open(view);

        // With no explicit selection, the first page is selected when the view appears.
        Assert.Same(license, view.SelectedPage);
        Assert.False(Entry(view, terms).IsEnabled);
        // Show on a locked page is ignored, and the selection stays on the license page.
        view.Show(terms);
        Assert.Same(license, view.SelectedPage);

        // Unlocking at run time re-enables the entry without rebuilding the view, and Show then
        // succeeds.
        terms.IsLocked = false;
        Assert.True(Entry(view, terms).IsEnabled);
        view.Show(terms);
        Assert.Same(terms, view.SelectedPage);
        // Only the selected page is enabled and hit-testable; hidden pages have both turned off,
        // so they take neither focus nor clicks.
        Assert.True(terms.IsEnabled && terms.IsHitTestVisible);
        Assert.False(license.IsEnabled || license.IsHitTestVisible);

        // A footer page is reached through its nav button like any other page; raising Click
        // directly skips pointer input, and the clicked entry gains the Selected class.
        Entry(view, help).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Same(help, view.SelectedPage);
        Assert.Contains("Selected", Entry(view, help).Classes);
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsView_search_keeps_matching_sections_and_says_when_none_match()
    {
        var license = Page("License");
        var products = Page("Products", keywords: "apps download");
        var view = new SettingsView { Pages = { license, products } };
        var window = Open(view);
        // The search box and the no-results text are found by their template part names, so
        // renaming those parts breaks this test.
        var search = view.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "PART_Search");
        var noResults = view.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Name == "PART_NoResults");

        // "download" matches only the Products keywords, so that page is selected and is the only
        // visible nav entry.
        search.Text = "download";
        Dispatcher.UIThread.RunJobs();   // TextChanged comes after the change
        Assert.Same(products, view.SelectedPage);
        Assert.Single(view.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("NavItem") && b.IsVisible);

        // With no match at all, the selection becomes null and the no-results text shows.
        search.Text = "zzz";
        Dispatcher.UIThread.RunJobs();
        Assert.Null(view.SelectedPage);
        Assert.True(noResults.IsVisible);

        view.Show(license);   // opening a section from code clears a search that hides it
        Dispatcher.UIThread.RunJobs();
        Assert.Same(license, view.SelectedPage);
        Assert.False(noResults.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void Labeled_rows_follow_their_inner_control_both_ways()
    {
        var toggle = new LabeledToggleSwitch { Title = "Toasts" };
        var combo = new LabeledComboBox { Title = "Theme", ItemsSource = new[] { "Light", "Dark" } };
        var number = new LabeledNumericUpDown { Title = "Days", Minimum = 1, Maximum = 30, Value = 7 };
        var check = new LabeledCheckBox { Title = "Libraries" };
        var window = Open(new StackPanel { Children = { toggle, combo, number, check } });

        var inner = toggle.FindDescendantOfType<ToggleSwitch>()!;
        // SetCurrentValue on the inner control plays the part of user input; the row's own
        // property must follow it, and setting the row's property must flow back in.
        inner.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        Assert.True(toggle.IsChecked);
        toggle.IsChecked = false;
        Assert.False(inner.IsChecked);

        combo.FindDescendantOfType<ComboBox>()!.SetCurrentValue(SelectingItemsControl.SelectedItemProperty, "Dark");
        Assert.Equal("Dark", combo.SelectedItem);

        var upDown = number.FindDescendantOfType<NumericUpDown>()!;
        Assert.Equal(7, upDown.Value);
        // NumericUpDown holds a decimal, so 12m is set on the inner control while the row's value
        // is compared against 12.
        upDown.SetCurrentValue(NumericUpDown.ValueProperty, 12m);
        Assert.Equal(12, number.Value);

        check.FindDescendantOfType<CheckBox>()!.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        Assert.True(check.IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void Labeled_radio_buttons_of_one_group_uncheck_each_other()
    {
        // The two rows are separate controls sharing only a GroupName, so checking the inner radio
        // of one must uncheck the other across rows; RunJobs lets the group update run before the
        // checks.
        var keep = new LabeledRadioButton { GroupName = "UninstallData", Title = "Keep my data", IsChecked = true };
        var remove = new LabeledRadioButton { GroupName = "UninstallData", Title = "Also remove my data" };
        var window = Open(new StackPanel { Children = { keep, remove } });

        remove.FindDescendantOfType<RadioButton>()!.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        Dispatcher.UIThread.RunJobs();
        Assert.True(remove.IsChecked);
        Assert.False(keep.IsChecked);
        window.Close();
    }

    // G7 OtpInput, G9 PopupToggle: the code boxes of the licence pages and the chip popups of the tables.
    [AvaloniaFact]
    public void Otp_input_spreads_a_pasted_code_over_its_groups_and_reports_it_complete()
    {
        var otp = new OtpInput();
        string? completed = null;
        otp.CodeCompleted += (_, code) => completed = code;
        Open(otp);

        // Eight characters fill only two of the groups, so the code is not complete and
        // CodeCompleted stays silent.
        otp.SetCode("abcd-efgh");
        Assert.False(otp.IsComplete);
        Assert.Null(completed);

        // Sixteen characters without separators fill all four groups of four; Code joins them with
        // hyphens, and the same text is passed to CodeCompleted.
        otp.SetCode("ABCDEFGHJKLMNPQR");
        Assert.True(otp.IsComplete);
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", otp.Code);
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", completed);

        // Clear empties every group, leaving Code as an empty string.
        otp.Clear();
        Assert.Equal("", otp.Code);
    }

    [AvaloniaFact]
    public void Popup_toggle_opens_on_click_and_closes_on_a_press_outside()
    {
        var button = new Button { Content = "Columns" };
        var popup = new Popup { PlacementTarget = button, Child = new Border { Width = 100, Height = 50 } };
        var states = new List<bool>();
        var panel = new StackPanel { Children = { button, popup } };
        var window = Open(panel);
        // Attach runs after the window is shown; states records each open state the toggle
        // reports.
        PopupToggle.Attach(button, popup, states.Add, toggleOnClick: true);

        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(popup.IsOpen);

        // Point (500, 250) is in the middle of the 900 by 600 window, away from the button at the
        // top of the panel, so the press counts as outside; the recorded states are open, then
        // closed.
        window.MouseDown(new Point(500, 250), MouseButton.Left);
        window.MouseUp(new Point(500, 250), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.False(popup.IsOpen);
        Assert.Equal([true, false], states);
    }

    // U9: XAML sets an item's Header and InputGesture after it joined the window; a submenu item has no top level of its own.
    [AvaloniaFact]
    public void Menu_item_shortcuts_run_their_item_once_with_its_toast_unless_toasts_are_off()
    {
        TestData.Reset();
        var save = new FpMenuItem();
        var refresh = new FpMenuItem();
        var window = new FpWindow { SaveWindowBounds = false, Content = new Menu { Items = { new FpMenuItem { Header = "Tools", Items = { save } }, refresh } } };
        window.Show();
        (save.Header, save.InputGesture, refresh.Header, refresh.InputGesture) = ("Save", KeyGesture.Parse("Ctrl+S"), "Refresh", KeyGesture.Parse("F5"));
        var ran = new List<object?>();
        // Save reacts through its Click event and Refresh through a Command, so the shortcut path
        // is checked for both ways an item can run.
        save.Click += (_, _) => ran.Add(save.Header);
        refresh.Command = new ActionCommand(() => ran.Add(refresh.Header));

        // Each key press must run its item exactly once and add a toast; Recent lists the newest
        // entry first, so Refresh's toast is at index 0.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.F5, RawInputModifiers.None);
        Assert.Equal(["Save", "Refresh"], ran);
        Assert.Equal("Refresh action triggered", ToastHistory.Recent[0].ContentLine);
        Assert.Equal("Save action triggered", ToastHistory.Recent[1].ContentLine);

        // With shortcut toasts off, the item still runs (count 3) but adds no toast, so Refresh's
        // toast stays newest; the preference is turned back on right after the key press.
        PreferencesService.Preferences.ShowShortcutToast = false;
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        PreferencesService.Preferences.ShowShortcutToast = true;
        Assert.Equal(3, ran.Count);
        Assert.Equal("Refresh action triggered", ToastHistory.Recent[0].ContentLine);
        window.Close();
    }

    /// <summary>
    /// Minimal ICommand that can always run; it never raises CanExecuteChanged, so the event
    /// accessors store nothing.
    /// </summary>
    private sealed class ActionCommand(Action run) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }

    // U9: the Notifications page deletes the selected entry on the Delete key, as its context menu's Delete shows.
    [AvaloniaFact]
    public void Notifications_delete_the_selected_entry_on_the_Delete_key()
    {
        // Reset gives the toast history a known folder before two toasts are added; each becomes a
        // history entry shown by the control.
        TestData.Reset();
        MeldeTixApp.ToastManager.CreateToast("Kept").ShowSuccess();
        MeldeTixApp.ToastManager.CreateToast("Gone").ShowSuccess();
        var window = new FpWindow { SaveWindowBounds = false, Content = new NotificationsHistoryControl() };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The row for "Gone" is found through its bound ToastHistoryEntry, not by its position.
        var gone = window.GetVisualDescendants().OfType<MeldeTix.UI.Controls.ListBoxItem>().First(i => ((ToastHistoryEntry)i.DataContext!).Title == "Gone");

        TableTests.Click(window, gone);
        // After the row is clicked, Delete must remove only that entry from the history and keep
        // the other.
        window.KeyPressQwerty(PhysicalKey.Delete, RawInputModifiers.None);
        Assert.DoesNotContain(ToastHistory.Recent, e => e.Title == "Gone");
        Assert.Contains(ToastHistory.Recent, e => e.Title == "Kept");
        window.Close();
    }
}
