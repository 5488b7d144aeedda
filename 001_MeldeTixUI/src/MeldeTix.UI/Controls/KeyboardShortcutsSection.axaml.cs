/*
 * Lists the keyboard shortcuts marked for display, one row per description with that action's
 * distinct key texts joined, and keeps the shortcut-toast preference in step with a toggle. Load
 * runs each time the control is loaded. It hides the whole section when nothing is listed;
 * otherwise it binds the rows and sets the toggle from stored preferences. Toggle changes are
 * written and saved at once, so Save has nothing to do.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Controls;

public partial class KeyboardShortcutsSection : UserControl, IPreferenceSection
{
    public KeyboardShortcutsSection()
    {
        InitializeComponent();
        Loaded += OnControlLoaded;
        ToastToggle.PropertyChanged += OnToastTogglePropertyChanged;
    }

    private void OnControlLoaded(object? sender, RoutedEventArgs e) => Load();

    public void Load()
    {
        // Shortcuts that share a description merge into one row, and repeated key texts are
        // dropped: entries "Copy"/"Ctrl+C" and "Copy"/"Ctrl+Insert" give one row showing "Ctrl+C
        // ·  Ctrl+Insert".
        var shortcuts = ShortcutService.Instance.All
            .Where(s => s.ShowInList)
            .GroupBy(s => s.Description)
            .Select(g => new ShortcutRow(
                Description: g.Key,
                DisplayText: string.Join("  ·  ",
                    g.Select(s => s.DisplayText).Distinct())))
            .ToList();

        if (shortcuts.Count == 0)
        {
            IsVisible = false;
            return;
        }

        ShortcutsList.ItemsSource = shortcuts;
        // If this value differs from the toggle's current state, the change handler runs and saves
        // the same value back.
        ToastToggle.IsChecked = PreferencesService.Preferences.ShowShortcutToast;
        IsVisible = true;
    }

    public void Save()
    {
        // Toast toggle is applied immediately on change.
    }

    private void OnToastTogglePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property on the toggle, so only IsChecked changes may
        // reach the preference write.
        if (e.Property != LabeledToggleSwitch.IsCheckedProperty) return;
        PreferencesService.Preferences.ShowShortcutToast = ToastToggle.IsChecked;
        PreferencesService.Save();
    }

    /// <summary>Row model for the shortcut list: the action name and its bindings.</summary>
    private sealed record ShortcutRow(string Description, string DisplayText);
}
