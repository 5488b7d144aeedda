/*
 * Shows recent toast notifications from ToastHistory as a preferences section and lets the user
 * clear them all, delete one, or run an entry's action. Load rebuilds the bound collection from
 * ToastHistory.Recent and sets whether the Clear button is visible. Clearing, deleting and the
 * history's Changed event all end in a Load. The Changed handler is added when the control
 * attaches to the visual tree and removed when it detaches. Save does nothing.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls;

public partial class NotificationsHistoryControl : UserControl, IPreferenceSection
{
    /// <summary>
    /// Bound once as ItemsSource in the constructor; Load refills this same instance rather than
    /// replacing it.
    /// </summary>
    readonly ObservableCollection<ToastHistoryEntry> _items = [];

    public bool IsEmbeddedInSheet
    {
        get => GetValue(IsEmbeddedInSheetProperty);
        set => SetValue(IsEmbeddedInSheetProperty, value);
    }

    public static readonly StyledProperty<bool> IsEmbeddedInSheetProperty =
        AvaloniaProperty.Register<NotificationsHistoryControl, bool>(nameof(IsEmbeddedInSheet), false);

    public double ListMinHeight
    {
        get => GetValue(ListMinHeightProperty);
        set => SetValue(ListMinHeightProperty, value);
    }

    public double ListMaxHeight
    {
        get => GetValue(ListMaxHeightProperty);
        set => SetValue(ListMaxHeightProperty, value);
    }

    public static readonly StyledProperty<double> ListMinHeightProperty =
        AvaloniaProperty.Register<NotificationsHistoryControl, double>(nameof(ListMinHeight), 0);

    public static readonly StyledProperty<double> ListMaxHeightProperty =
        AvaloniaProperty.Register<NotificationsHistoryControl, double>(nameof(ListMaxHeight), double.PositiveInfinity);

    public NotificationsHistoryControl()
    {
        InitializeComponent();

        UnsavedChanges.SetIgnore(this, true);

        NotificationsList.ItemsSource = _items;
        NotificationsList.ItemContextRequested += OnNotificationItemContextRequested;
        // The Delete key deletes the selected entry, as the context menu's Delete (which shows that key) does.
        NotificationsList.ItemDeleteRequested += (_, e) => Delete(e.Item);

        Loaded += (_, _) => Load();

        // Pairing the subscribe on attach with the unsubscribe on detach keeps the ToastHistory
        // event from holding on to a control that is no longer shown.
        AttachedToVisualTree += (_, _) => ToastHistory.Changed += OnHistoryChanged;
        DetachedFromVisualTree += (_, _) => ToastHistory.Changed -= OnHistoryChanged;
    }

    /// <summary>
    /// Posting to the UI thread lets Changed be raised from any thread before the bound collection
    /// is touched.
    /// </summary>
    void OnHistoryChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(Load);

    public void Load()
    {
        var entries = ToastHistory.Recent;
        _items.Clear();
        foreach (var entry in entries)
            _items.Add(entry);
        // With an empty history the Clear button is hidden; with one or more entries it is shown.
        ClearButton.IsVisible = _items.Count > 0;
    }

    public void Save() { }

    void OnClearClick(object? sender, RoutedEventArgs e)
    {
        ToastHistory.Clear();
        Load();
    }

    void OnNotificationItemContextRequested(object? item)
    {
        // When no history entry is under the pointer, the Open item and its separator are hidden.
        if (item is not ToastHistoryEntry entry)
        {
            OpenMenuItem.IsVisible = false;
            OpenSeparator.IsVisible = false;
            return;
        }

        var showOpen = entry.HasActiveAction;
        OpenMenuItem.IsVisible = showOpen;
        OpenSeparator.IsVisible = showOpen;
        if (showOpen)
            OpenMenuItem.Header = string.IsNullOrEmpty(entry.ActionLabel) ? "Open" : entry.ActionLabel;
    }

    void OnContextActionClick(object? sender, RoutedEventArgs e)
    {
        if (NotificationsList.ContextRequestedItem is not ToastHistoryEntry entry)
            return;
        // The entry's own command is used when it can run; otherwise a handler is looked up by
        // ActionKey, and nothing happens if none resolves.
        if (entry.ActionCommand?.CanExecute(null) == true)
            entry.ActionCommand.Execute(null);
        else
            ToastActionRegistry.Resolve(entry.ActionKey)?.Invoke();
    }

    void OnContextDeleteClick(object? sender, RoutedEventArgs e) => Delete(NotificationsList.ContextRequestedItem);

    void Delete(object? item)
    {
        // A null or non-entry item is ignored; otherwise the reload keeps the list and Clear
        // button in step with the history.
        if (item is not ToastHistoryEntry entry)
            return;
        ToastHistory.Remove(entry);
        Load();
    }
}
