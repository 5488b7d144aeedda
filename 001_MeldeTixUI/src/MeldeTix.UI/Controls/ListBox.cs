/*
 * Renders a bound collection either as a column grid under a header row or as two-line cards,
 * building both the header and the per-row template from Columns. It keeps three selection models:
 * checkbox multi-select in SelectedItems (CanSelect), single click-select in SelectedItem
 * (CanClickSelect), and Ctrl/Shift multi-click that also fills SelectedItems (MultiClickSelect).
 * Each row is a ListBoxItem whose pointer handlers record a drag candidate; OnDragOver and OnDrop
 * then reorder within this list, move the item into another list, or raise ItemDroppedOnItem,
 * always by mutating ItemsSource as an IList. Collection-change notifications from ItemsSource
 * prune the selection, except while a drop is moving a selected block. The header, template and
 * size limits need the template parts found in OnApplyTemplate and a non-empty Columns; until both
 * exist, those builders return early.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Reusable list component with optional column headers and drag-drop support.
/// </summary>
public partial class ListBox : ItemsControl
{
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ListBox, string>(nameof(Title));
    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<ListBox, string>(nameof(Description));
    public static readonly StyledProperty<double> ListHeightProperty =
        AvaloniaProperty.Register<ListBox, double>(nameof(ListHeight), double.NaN);
    public static readonly StyledProperty<bool> ShowHeaderProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(ShowHeader), true);
    public static readonly StyledProperty<bool> CanReorderProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(CanReorder));
    public static readonly StyledProperty<bool> CanDragDropProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(CanDragDrop));
    public static readonly StyledProperty<bool> CanSelectProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(CanSelect));
    public static readonly StyledProperty<bool> CanDropOnItemProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(CanDropOnItem));
    public static readonly StyledProperty<bool> MultiClickSelectProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(MultiClickSelect));
    public static readonly StyledProperty<bool> ShowDragHandleProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(ShowDragHandle));
    public static readonly StyledProperty<bool> ShowItemCountProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(ShowItemCount));
    /// <summary>
    /// When set, double-tapping a row moves its item into this other list through MoveItemToList
    /// instead of raising ItemDoubleClicked and ItemActivated.
    /// </summary>
    public static readonly StyledProperty<ListBox?> DoubleClickTargetListProperty =
        AvaloniaProperty.Register<ListBox, ListBox?>(nameof(DoubleClickTargetList));
    /// <summary>
    /// Defaults to Columns; Card swaps the row template for BuildCardItemTemplate, hides the header
    /// border and uses a 50 px rather than 36 px fallback row height.
    /// </summary>
    public static readonly StyledProperty<ListBoxDisplayMode> DisplayModeProperty =
        AvaloniaProperty.Register<ListBox, ListBoxDisplayMode>(nameof(DisplayMode), ListBoxDisplayMode.Columns);
    /// <summary>
    /// Enables the single-item SelectedItem model; switching it off clears SelectedItem in
    /// OnPropertyChanged.
    /// </summary>
    public static readonly StyledProperty<bool> CanClickSelectProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(CanClickSelect));
    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(IsReadOnly));
    /// <summary>
    /// Name of a property on each item, read by reflection in ApplyAgentRowClass; when it holds
    /// true the row gets the "is-agent" class, and the class follows later PropertyChanged
    /// notifications for that name.
    /// </summary>
    public static readonly StyledProperty<string?> RowAgentPathProperty =
        AvaloniaProperty.Register<ListBox, string?>(nameof(RowAgentPath));
    public static readonly StyledProperty<object?> HeaderActionProperty =
        AvaloniaProperty.Register<ListBox, object?>(nameof(HeaderAction));
    public static readonly StyledProperty<ContextMenu?> ItemContextMenuProperty =
        AvaloniaProperty.Register<ListBox, ContextMenu?>(nameof(ItemContextMenu));
    public static readonly StyledProperty<StreamGeometry?> EmptyIconProperty =
        AvaloniaProperty.Register<ListBox, StreamGeometry?>(nameof(EmptyIcon));
    public static readonly StyledProperty<string?> EmptyTitleProperty =
        AvaloniaProperty.Register<ListBox, string?>(nameof(EmptyTitle));
    public static readonly StyledProperty<string?> EmptyDescriptionProperty =
        AvaloniaProperty.Register<ListBox, string?>(nameof(EmptyDescription));
    public static readonly StyledProperty<NoStateSize> EmptySizeProperty =
        AvaloniaProperty.Register<ListBox, NoStateSize>(nameof(EmptySize), NoStateSize.Medium);
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(IsLoading));
    public static readonly StyledProperty<string> LoadingTextProperty =
        AvaloniaProperty.Register<ListBox, string>(nameof(LoadingText), "Loading");
    public static readonly StyledProperty<string?> LoadingDescriptionProperty =
        AvaloniaProperty.Register<ListBox, string?>(nameof(LoadingDescription));
    /// <summary>
    /// A value of 0 or less means no cap; a positive count is turned into a pixel MaxHeight by
    /// UpdateMaxHeightFromVisibleItems, and MinVisibleItems works the same way for MinHeight.
    /// </summary>
    public static readonly StyledProperty<int> MaxVisibleItemsProperty =
        AvaloniaProperty.Register<ListBox, int>(nameof(MaxVisibleItems));
    public static readonly StyledProperty<int> MinVisibleItemsProperty =
        AvaloniaProperty.Register<ListBox, int>(nameof(MinVisibleItems));
    public static readonly StyledProperty<bool> IsEmbeddedInSectionHeaderProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(IsEmbeddedInSectionHeader));
    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<ListBox, bool>(nameof(IsCompact));
    /// <summary>
    /// Read-only direct property over _columns: callers edit the collection in place, and every
    /// add, remove or replace rebuilds the header and the item template through OnColumnsChanged.
    /// </summary>
    public static readonly DirectProperty<ListBox, AvaloniaList<ListBoxColumn>> ColumnsProperty =
        AvaloniaProperty.RegisterDirect<ListBox, AvaloniaList<ListBoxColumn>>(nameof(Columns), o => o.Columns);
    /// <summary>
    /// Kept equal to SelectedItems.Count by every method that changes the checkbox or multi-click
    /// selection; it is not changed by SelectedItem.
    /// </summary>
    public static readonly DirectProperty<ListBox, int> SelectedCountProperty =
        AvaloniaProperty.RegisterDirect<ListBox, int>(nameof(SelectedCount), o => o.SelectedCount);
    /// <summary>
    /// Shows "(selected/total)" when CanSelect is on and "(total)" otherwise, as built in
    /// UpdateItemCountText.
    /// </summary>
    public static readonly DirectProperty<ListBox, string> ItemCountTextProperty =
        AvaloniaProperty.RegisterDirect<ListBox, string>(nameof(ItemCountText), o => o.ItemCountText);

    /// <summary>
    /// Data formats of the drag payload: the dragged item itself; the source ItemsSource list, set
    /// only when that source is an IList; and the source ListBox, which lets a drop target tell a
    /// same-list reorder from a cross-list move.
    /// </summary>
    public static readonly string ItemFormat = "application/x-meldetix-item";
    public static readonly string SourceListFormat = "SourceList";
    public static readonly string SourceListBoxFormat = "SourceListBox";

    /// <summary>
    /// Direct property with a setter so bindings can drive click-select; changing it refreshes row
    /// highlights and raises SelectionChanged.
    /// </summary>
    public static readonly DirectProperty<ListBox, object?> SelectedItemProperty =
        AvaloniaProperty.RegisterDirect<ListBox, object?>(nameof(SelectedItem), o => o.SelectedItem, (o, v) => o.SelectedItem = v);

    /// <summary>
    /// Shared by every ListBox instance and keyed by item type and property name; a name the type
    /// lacks is stored as null, so the failed reflection lookup runs only once per pair.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> _agentPathPropertyCache = new();

    private readonly AvaloniaList<ListBoxColumn> _columns = new();
    /// <summary>
    /// Starts as "(0)", the text UpdateItemCountText produces for an empty list with CanSelect off.
    /// </summary>
    private string _itemCountText = "(0)";
    private int _selectedCount;
    /// <summary>
    /// One entry per realized row: the item it subscribed to and the exact handler, so the same
    /// delegate can be removed when the row is cleared or prepared for another item.
    /// </summary>
    private readonly Dictionary<ListBoxItem, (INotifyPropertyChanged src, PropertyChangedEventHandler handler)> _agentRowSubs;

    private NoState? _emptyState;
    private TextBlock? _itemCountTextBlock;
    private Grid? _headerGrid;
    private ScrollViewer? _itemsScroll;
    /// <summary>
    /// Both heights stay 0 until the first layout pass reports a real size;
    /// UpdateMaxHeightFromVisibleItems falls back to fixed estimates while they are 0.
    /// </summary>
    private double _measuredHeaderHeight;
    private double _measuredRowHeight;

    /// <summary>
    /// The select-all box is recreated by every BuildHeader call; _isUpdatingSelectAll marks
    /// programmatic IsChecked changes so they are not taken as user clicks.
    /// </summary>
    private CheckBox? _selectAllCheckBox;
    private bool _isUpdatingSelectAll;
    /// <summary>
    /// _selectionAnchor is the fixed end of Shift ranges and moves only on plain or Ctrl clicks;
    /// _keyCursor is the moving end during Shift+arrow extension.
    /// </summary>
    private object? _selectionAnchor;
    private object? _keyCursor;
    /// <summary>
    /// True only while OnDrop removes and reinserts a dragged block, so OnItemsCollectionChanged
    /// does not strip those items from the selection.
    /// </summary>
    private bool _movingSelectionBlock;

    /// <summary>
    /// Drag candidate recorded on a left press; it becomes a real drag only after the pointer
    /// travels more than 5 px, at which point _isDragging turns true.
    /// </summary>
    private ListBoxItem? _draggedItem;
    private object? _draggedData;
    private Point _dragStartPoint;
    private bool _isDragging;
    /// <summary>
    /// Last pointer position over the list during a reorder drag, kept so the auto-scroll timer can
    /// refresh the drop indicator while the pointer stays still.
    /// </summary>
    private Point _lastDragPoint;
    private Avalonia.Threading.DispatcherTimer? _dragScrollTimer;
    /// <summary>
    /// Pixels scrolled per timer tick; negative scrolls up, positive scrolls down, 0 stops the
    /// timer.
    /// </summary>
    private double _dragScrollDelta;

    /// <summary>
    /// Holds items in the order they were selected, not list order; ResolveDragBlock reorders them
    /// by list position when a block is dragged.
    /// </summary>
    public ObservableCollection<object> SelectedItems { get; }

    /// <summary>
    /// Raises both ItemDoubleClicked and ItemActivated, so handlers on ItemActivated see
    /// double-clicks as well as the Enter key.
    /// </summary>
    private void RaiseItemDoubleClicked(object? item)
    {
        ItemDoubleClicked?.Invoke(this, new ItemDoubleClickedEventArgs(item!));
        ItemActivated?.Invoke(this, new ItemActivatedEventArgs(item));
    }

    private void RaiseItemActivated(object? item) =>
        ItemActivated?.Invoke(this, new ItemActivatedEventArgs(item));

    private void RaiseItemDeleteRequested(object? item) =>
        ItemDeleteRequested?.Invoke(this, new ItemDeleteRequestedEventArgs(item));

    /// <summary>
    /// Reports SelectedCount and ItemCount as they stand at the moment of raising, so callers set
    /// the count before calling this.
    /// </summary>
    private void RaiseSelectionChanged() =>
        SelectionChanged?.Invoke(this, new ListBoxSelectionChangedEventArgs(SelectedCount, ItemCount));

    public event EventHandler<ItemDroppedOnItemEventArgs>? ItemDroppedOnItem;

    public bool IsLoading { get => GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
    public string LoadingText { get => GetValue(LoadingTextProperty); set => SetValue(LoadingTextProperty, value); }
    public string? LoadingDescription { get => GetValue(LoadingDescriptionProperty); set => SetValue(LoadingDescriptionProperty, value); }

    public int MaxVisibleItems { get => GetValue(MaxVisibleItemsProperty); set => SetValue(MaxVisibleItemsProperty, value); }
    public int MinVisibleItems { get => GetValue(MinVisibleItemsProperty); set => SetValue(MinVisibleItemsProperty, value); }
    public bool IsEmbeddedInSectionHeader { get => GetValue(IsEmbeddedInSectionHeaderProperty); set => SetValue(IsEmbeddedInSectionHeaderProperty, value); }
    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    // Columns
    public AvaloniaList<ListBoxColumn> Columns => _columns;

    // Events
    public event EventHandler<ItemDoubleClickedEventArgs>? ItemDoubleClicked;
    public event EventHandler<ItemActivatedEventArgs>? ItemActivated;
    public event EventHandler<ItemDeleteRequestedEventArgs>? ItemDeleteRequested;
    public event EventHandler<ListBoxSelectionChangedEventArgs>? SelectionChanged;

    public string Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public double ListHeight { get => GetValue(ListHeightProperty); set => SetValue(ListHeightProperty, value); }
    public bool ShowHeader { get => GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }

    public bool CanReorder { get => GetValue(CanReorderProperty); set => SetValue(CanReorderProperty, value); }
    public bool CanDragDrop { get => GetValue(CanDragDropProperty); set => SetValue(CanDragDropProperty, value); }
    public bool CanDropOnItem { get => GetValue(CanDropOnItemProperty); set => SetValue(CanDropOnItemProperty, value); }
    public bool CanSelect { get => GetValue(CanSelectProperty); set => SetValue(CanSelectProperty, value); }
    public bool MultiClickSelect { get => GetValue(MultiClickSelectProperty); set => SetValue(MultiClickSelectProperty, value); }
    public bool ShowDragHandle { get => GetValue(ShowDragHandleProperty); set => SetValue(ShowDragHandleProperty, value); }
    public bool ShowItemCount { get => GetValue(ShowItemCountProperty); set => SetValue(ShowItemCountProperty, value); }
    public ListBox? DoubleClickTargetList
    {
        get => GetValue(DoubleClickTargetListProperty);
        set => SetValue(DoubleClickTargetListProperty, value);
    }
    public bool CanClickSelect { get => GetValue(CanClickSelectProperty); set => SetValue(CanClickSelectProperty, value); }
    public bool IsReadOnly { get => GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public string? RowAgentPath { get => GetValue(RowAgentPathProperty); set => SetValue(RowAgentPathProperty, value); }
    public object? HeaderAction { get => GetValue(HeaderActionProperty); set => SetValue(HeaderActionProperty, value); }
    public ContextMenu? ItemContextMenu { get => GetValue(ItemContextMenuProperty); set => SetValue(ItemContextMenuProperty, value); }

    /// <summary>
    /// Called with the data item when a container is about to show its context
    /// menu (right-click). Fires before any command runs, so the host can swap
    /// <see cref="ItemContextMenu"/> immediately if the menu should vary by target.
    /// </summary>
    public event Action<object?>? ItemContextRequested;

    /// <summary>
    /// The data item that was most recently context-requested via right-click.
    /// </summary>
    public object? ContextRequestedItem { get; private set; }
    private object? _selectedItem;
    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // SetAndRaise returns false when the new value equals the stored one, so repeated
            // assignments neither repaint rows nor raise SelectionChanged.
            if (SetAndRaise(SelectedItemProperty, ref _selectedItem, value))
            {
                UpdateClickSelectionVisuals();
                RaiseSelectionChanged();
            }
        }
    }

    public ListBoxDisplayMode DisplayMode
    {
        get => GetValue(DisplayModeProperty);
        set => SetValue(DisplayModeProperty, value);
    }


    public StreamGeometry? EmptyIcon { get => GetValue(EmptyIconProperty); set => SetValue(EmptyIconProperty, value); }
    public string? EmptyTitle { get => GetValue(EmptyTitleProperty); set => SetValue(EmptyTitleProperty, value); }
    public string? EmptyDescription { get => GetValue(EmptyDescriptionProperty); set => SetValue(EmptyDescriptionProperty, value); }
    public NoStateSize EmptySize { get => GetValue(EmptySizeProperty); set => SetValue(EmptySizeProperty, value); }

    public int SelectedCount { get => _selectedCount; private set => SetAndRaise(SelectedCountProperty, ref _selectedCount, value); }
    public string ItemCountText { get => _itemCountText; private set => SetAndRaise(ItemCountTextProperty, ref _itemCountText, value); }
    /// <summary>
    /// Either capability enables drag-candidate tracking on press and the rows' drag handles; which
    /// drops are accepted is decided separately in OnDragOver and OnDrop.
    /// </summary>
    private bool CanDrag => CanReorder || CanDragDrop;

    public ListBox()
    {
        SelectedItems = new ObservableCollection<object>();
        _agentRowSubs = new Dictionary<ListBoxItem, (INotifyPropertyChanged src, PropertyChangedEventHandler handler)>();
        // AllowDrop on the list itself makes it receive DragOver, Drop and DragLeave even where no
        // row lies under the pointer.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragLeaveEvent, OnDragLeave);
        // Registered for the tunnel phase so arrow, Home, End, Enter and Delete reach this list
        // before descendant rows get a chance to handle them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        _columns.CollectionChanged += OnColumnsChanged;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Keyboard navigation is skipped when focus is inside a TextBox or ComboBox so their own
        // cursor keys keep working; the key is marked handled only when MoveSelectionByKey reports
        // it did the navigation.
        if (e.Key is Key.Up or Key.Down or Key.Home or Key.End &&
            e.Source is not TextBox and not ComboBox &&
            MoveSelectionByKey(e.Key, e.KeyModifiers))
        {
            e.Handled = true;
            return;
        }

        // Enter and Delete act only on the click-selected item and are handled only when a
        // listener exists, otherwise the key keeps routing to other controls.
        var item = SelectedItem;
        if (item is null) return;

        if (e.Key == Key.Enter && ItemActivated is not null)
        {
            e.Handled = true;
            RaiseItemActivated(item);
        }
        else if (e.Key == Key.Delete && ItemDeleteRequested is not null)
        {
            e.Handled = true;
            RaiseItemDeleteRequested(item);
        }
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        BuildHeader();
        UpdateItemTemplate();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Template parts are looked up by name; a missing part leaves its field null and the
        // methods that need it return early.
        _emptyState = e.NameScope.Find<NoState>("PART_EmptyState");
        _itemCountTextBlock = e.NameScope.Find<TextBlock>("PART_ItemCount");
        _headerGrid = e.NameScope.Find<Grid>("PART_HeaderGrid");
        _itemsScroll = e.NameScope.Find<ScrollViewer>("PART_ItemsScroll");
        // Measure the rendered header and row heights so the visible-item
        // height limit uses real sizes instead of the fallback estimates.
        var headerBorder = e.NameScope.Find<Border>("PART_HeaderBorder");
        if (headerBorder is not null)
            headerBorder.LayoutUpdated += (_, _) =>
            {
                var h = headerBorder.Bounds.Height;
                // Changes of 0.5 px or less are ignored; recomputing MaxHeight triggers another
                // layout pass, and the threshold keeps sub-pixel jitter from looping through it.
                if (h > 0 && Math.Abs(_measuredHeaderHeight - h) > 0.5)
                {
                    _measuredHeaderHeight = h;
                    UpdateMaxHeightFromVisibleItems();
                }
            };
        var itemsPresenter = e.NameScope.Find<ItemsPresenter>("PART_ItemsPresenter");
        if (itemsPresenter is not null)
            itemsPresenter.LayoutUpdated += (_, _) =>
            {
                // Takes the height of the first realized child with a positive height as the row
                // height, so the visible-item limit assumes rows of equal height.
                var container = itemsPresenter.Panel?.Children
                    .OfType<Control>().FirstOrDefault(c => c.Bounds.Height > 0);
                if (container is null) return;
                var h = container.Bounds.Height;
                if (Math.Abs(_measuredRowHeight - h) > 0.5)
                {
                    _measuredRowHeight = h;
                    UpdateMaxHeightFromVisibleItems();
                }
            };
        // Builds run here because Columns may have been filled before the header grid existed, and
        // BuildHeader returns early without it.
        BuildHeader();
        UpdateItemTemplate();
        UpdateEmptyState();
        UpdateItemCountText();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Detaching removes the collection-change subscription so the source collection does not
        // keep this control alive.
        if (ItemsSource is INotifyCollectionChanged incc)
        {
            incc.CollectionChanged -= OnItemsCollectionChanged;
        }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Clear stale containers (e.g. placeholder rows) the moment data binds,
        // before the new source's first container is generated.
        if (change.Property == ItemsControl.ItemsSourceProperty
            && change.NewValue is not null && change.OldValue is null
            && Items.Count > 0)
        {
            Items.Clear();
        }

        base.OnPropertyChanged(change);
        if (change.Property == ItemsControl.ItemsSourceProperty)
        {
            // Moves the collection-change subscription from the old source to the new one; the
            // selection and anchor are reset because they refer to objects of the old source.
            if (change.OldValue is INotifyCollectionChanged oldIncc)
            {
                oldIncc.CollectionChanged -= OnItemsCollectionChanged;
            }
            if (change.NewValue is INotifyCollectionChanged newIncc)
            {
                newIncc.CollectionChanged += OnItemsCollectionChanged;
            }
            SelectedItems.Clear();
            SelectedCount = 0;
            _selectionAnchor = null;
            UpdateEmptyState();
            UpdateItemCountText();
        }
        else if (change.Property == ItemCountProperty)
        {
            UpdateEmptyState();
            UpdateItemCountText();
        }
        else if (change.Property == IsLoadingProperty)
        {
            UpdateEmptyState();
        }
        else if (change.Property == CanSelectProperty)
        {
            // Turning checkbox selection off drops the whole checkbox selection and rebuilds the
            // header without its select-all column.
            if (change.NewValue is bool b && !b)
            {
                SelectedItems.Clear();
                SelectedCount = 0;
            }
            BuildHeader();
            UpdateItemCountText();
        }
        else if (change.Property == DisplayModeProperty)
        {
            BuildHeader();
            UpdateItemTemplate();
            UpdateMaxHeightFromVisibleItems();
        }
        else if (change.Property == MaxVisibleItemsProperty || change.Property == MinVisibleItemsProperty)
        {
            UpdateMaxHeightFromVisibleItems();
        }
        else if (change.Property == CanClickSelectProperty)
        {
            if (change.NewValue is bool cb && !cb)
            {
                SelectedItem = null;
            }
        }
        else if (change.Property == ShowDragHandleProperty || change.Property == CanReorderProperty || change.Property == CanDragDropProperty)
        {
            // Refresh visible handles and header so they react to updated caps
            foreach (var row in GetRealizedContainers().OfType<ListBoxItem>())
            {
                row.ShowDragHandle = ShowDragHandle && CanDrag;
                row.UseDragDropIcon = CanDragDrop;
            }
            BuildHeader();
        }
    }

    /// <summary>
    /// Converts item counts into pixel limits. Example: MaxVisibleItems 5 in Columns mode, before
    /// any measurement, with the header shown: 5 × 36 + 42 + 2 = 224 px. When both counts are 0 or
    /// less, both limits are cleared so the list sizes to its content.
    /// </summary>
    private void UpdateMaxHeightFromVisibleItems()
    {
        var max = MaxVisibleItems;
        var min = MinVisibleItems;
        if (max <= 0 && min <= 0)
        {
            ClearValue(MaxHeightProperty);
            ClearValue(MinHeightProperty);
            return;
        }
        // Prefer measured geometry; fall back to default row and header
        // heights only before the first layout pass measures.
        var rowHeight = _measuredRowHeight > 0
            ? _measuredRowHeight
            : (DisplayMode == ListBoxDisplayMode.Card ? 50d : 36d);
        var headerHeight = ShowHeader
            ? (_measuredHeaderHeight > 0 ? _measuredHeaderHeight : 42d)
            : 0d;
        if (max > 0)
            MaxHeight = max * rowHeight + headerHeight + 2;
        else
            ClearValue(MaxHeightProperty);
        if (min > 0)
            MinHeight = min * rowHeight + headerHeight + 2;
        else
            ClearValue(MinHeightProperty);
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // During a block move the remove-and-insert notifications are skipped for selection
        // pruning so moved items stay selected; the counts and empty state are still refreshed.
        if (_movingSelectionBlock)
        {
            UpdateEmptyState();
            UpdateItemCountText();
            return;
        }

        // Remove and Replace name the removed items in OldItems; a Reset has none, so the
        // selection is checked against the whole current source instead. Add leaves the selection
        // unchanged.
        if (e.Action == NotifyCollectionChangedAction.Remove ||
            e.Action == NotifyCollectionChangedAction.Replace ||
            e.Action == NotifyCollectionChangedAction.Reset)
        {
            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                    SelectedItems.Remove(item);
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                PruneSelectionToItems();
            }
            SelectedCount = SelectedItems.Count;
        }
        UpdateEmptyState();
        UpdateItemCountText();
    }

    private void PruneSelectionToItems()
    {
        // A null or empty source clears the selection at once. Otherwise the loop walks backward
        // so RemoveAt does not shift the indexes still to be checked; membership uses the items'
        // own equality.
        var set = ItemsSource?.Cast<object>().ToHashSet();
        if (set is null || set.Count == 0)
        {
            SelectedItems.Clear();
            return;
        }
        for (int i = SelectedItems.Count - 1; i >= 0; i--)
        {
            if (!set.Contains(SelectedItems[i]))
                SelectedItems.RemoveAt(i);
        }
    }

    private void UpdateEmptyState()
    {
        if (_emptyState is null) return;
        // The empty state shows only when there are no items, at least one of icon, title or
        // description is configured, and loading is off, so it never appears together with the
        // loading view.
        var hasEmpty = EmptyIcon is not null || !string.IsNullOrEmpty(EmptyTitle) || !string.IsNullOrEmpty(EmptyDescription);
        var empty = ItemCount == 0;
        _emptyState.IsVisible = empty && hasEmpty && !IsLoading;
    }

    private void UpdateItemCountText()
    {
        // Example: CanSelect on with 2 of 7 items selected gives "(2/7)"; with CanSelect off it
        // gives "(7)". The template's count text block is also written directly.
        ItemCountText = CanSelect ? $"({SelectedCount}/{ItemCount})" : $"({ItemCount})";
        if (_itemCountTextBlock is not null)
            _itemCountTextBlock.Text = ItemCountText;
    }


    private void BuildHeader()
    {
        // Nothing is built until the header grid exists and Columns is non-empty, so the
        // template's default header stays in place until then.
        if (_headerGrid is null || _columns.Count == 0) return;

        // Card mode: no header needed
        if (DisplayMode == ListBoxDisplayMode.Card)
        {
            _headerGrid.ColumnDefinitions.Clear();
            _headerGrid.Children.Clear();
            if (_headerGrid.Parent is Border cardBorder) cardBorder.IsVisible = false;
            return;
        }

        if (_headerGrid.Parent is Border border) border.IsVisible = ShowHeader;

        _headerGrid.ColumnDefinitions.Clear();
        _headerGrid.Children.Clear();

        // The previous select-all box is unhooked before being dropped so its handler cannot fire
        // from the discarded control.
        if (_selectAllCheckBox is not null)
        {
            _selectAllCheckBox.IsCheckedChanged -= OnSelectAllCheckBoxChanged;
            _selectAllCheckBox = null;
        }

        int colIndex = 0;
        _headerGrid.ColumnSpacing = 8;

        // Leading column lines up with the rows' drag handles.
        int dragColumn = -1;
        // Column order is: an optional 20 px drag-handle column, an optional Auto column for the
        // select-all box, then one column per entry in Columns, each width parsed by
        // ParseColumnWidth.
        if (ShowDragHandle && CanDrag)
        {
            _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20)));
            dragColumn = colIndex++;
        }

        if (CanSelect)
        {
            _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _selectAllCheckBox = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _selectAllCheckBox.IsCheckedChanged += OnSelectAllCheckBoxChanged;
            Grid.SetColumn(_selectAllCheckBox, colIndex);
            _headerGrid.Children.Add(_selectAllCheckBox);
            colIndex++;
        }

        for (int i = 0; i < _columns.Count; i++)
        {
            var col = _columns[i];
            var width = ParseColumnWidth(col.Width);
            _headerGrid.ColumnDefinitions.Add(new ColumnDefinition(width));

            // Small font, no uppercase, no letter-spacing
            if (!string.IsNullOrEmpty(col.Header))
            {
                var headerText = new TextBlock
                {
                    Text = col.Header,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = ParseAlignment(col.Alignment),
                };
                headerText.Classes.Add("Small");
                if (!string.IsNullOrEmpty(col.Color))
                {
                    // Color names a resource key; binding the brush to GetResourceObservable makes
                    // the header follow changes to that resource such as a theme switch.
                    var brush = new SolidColorBrush();
                    brush.Bind(SolidColorBrush.ColorProperty, headerText.GetResourceObservable(col.Color));
                    headerText.Foreground = brush;
                }
                else
                {
                    headerText.Classes.Add("Muted");
                }
                // A left-aligned first header starts in the drag column and spans
                // up to its own column.
                bool dragLabel = i == 0 && dragColumn >= 0 && !CanSelect
                    && headerText.HorizontalAlignment == HorizontalAlignment.Left;
                Grid.SetColumn(headerText, dragLabel ? dragColumn : colIndex);
                if (dragLabel) Grid.SetColumnSpan(headerText, (colIndex - dragColumn + 1));
                _headerGrid.Children.Add(headerText);
            }
            colIndex++;
        }

        UpdateSelectAllState();
    }

    private void OnSelectAllCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked set by UpdateSelectAllState must not trigger SelectAll or DeselectAll; a null
        // (indeterminate) value triggers neither.
        if (_isUpdatingSelectAll) return;
        if (_selectAllCheckBox?.IsChecked == true)
        {
            SelectAll();
        }
        else if (_selectAllCheckBox?.IsChecked == false)
        {
            DeselectAll();
        }
    }

    private void UpdateSelectAllState()
    {
        if (_selectAllCheckBox is null) return;
        _isUpdatingSelectAll = true;
        var total = ItemCount;
        var count = SelectedCount;
        // None selected gives unchecked, all selected gives checked, anything between gives
        // indeterminate. With zero items the first test wins, so the box shows unchecked.
        if (count == 0)
            _selectAllCheckBox.IsChecked = false;
        else if (count == total)
            _selectAllCheckBox.IsChecked = true;
        else
            _selectAllCheckBox.IsChecked = null;
        _isUpdatingSelectAll = false;
    }

    private void UpdateItemTemplate()
    {
        // With no columns the template is left alone, keeping any ItemTemplate set from outside.
        if (_columns.Count == 0)
            return;

        ItemTemplate = DisplayMode == ListBoxDisplayMode.Card
            ? BuildCardItemTemplate()
            : BuildColumnsItemTemplate();
    }

    private IDataTemplate BuildColumnsItemTemplate()
    {
        // Each row gets one grid column per entry in Columns. A cell is a ComboBox for the
        // ComboBox type, a ContentControl for the Template type with a CellTemplate, otherwise
        // text bound to BindingPath; a column matching none of these stays empty. Recycling is
        // off, so each item gets freshly built controls.
        return new FuncDataTemplate<object>((item, _) =>
        {
            var grid = new Grid { ColumnSpacing = 8 };

            for (int i = 0; i < _columns.Count; i++)
            {
                var col = _columns[i];
                var width = ParseColumnWidth(col.Width);
                grid.ColumnDefinitions.Add(new ColumnDefinition(width));

                if (col.ColumnType == ListBoxColumnType.ComboBox)
                {
                    var combo = new ComboBox
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };
                    if (!string.IsNullOrEmpty(col.OptionsBinding))
                    {
                        // Options and the current choice both come from paths on the row's item;
                        // the TwoWay mode writes the user's choice back into the item.
                        combo.Bind(ItemsControl.ItemsSourceProperty,
                            new Avalonia.Data.Binding(col.OptionsBinding));
                    }
                    if (!string.IsNullOrEmpty(col.SelectedBinding))
                    {
                        combo.Bind(SelectingItemsControl.SelectedItemProperty,
                            new Avalonia.Data.Binding(col.SelectedBinding)
                            {
                                Mode = Avalonia.Data.BindingMode.TwoWay
                            });
                    }
                    Grid.SetColumn(combo, i);
                    grid.Children.Add(combo);
                }
                else if (col.ColumnType == ListBoxColumnType.Template && col.CellTemplate is not null)
                {
                    var cc = new ContentControl
                    {
                        ContentTemplate = col.CellTemplate,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    // A binding without a path binds Content to the row's data context itself, so
                    // the CellTemplate receives the whole item.
                    cc.Bind(ContentControl.ContentProperty, new Avalonia.Data.Binding());
                    Grid.SetColumn(cc, i);
                    grid.Children.Add(cc);
                }
                else if (!string.IsNullOrEmpty(col.BindingPath))
                {
                    var text = new TextBlock
                    {
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = ParseAlignment(col.Alignment)
                    };
                    text.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(col.BindingPath));

                    if (col.RenderAsBadge)
                    {
                        var badge = new Badge
                        {
                            Variant = BadgeVariant.Neutral,
                            Animate = false,
                            HorizontalAlignment = ParseAlignment(col.Alignment),
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        badge.Bind(Badge.TextProperty, new Avalonia.Data.Binding(col.BindingPath));
                        Grid.SetColumn(badge, i);
                        grid.Children.Add(badge);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(col.Color))
                        {
                            var brush = new SolidColorBrush();
                            brush.Bind(SolidColorBrush.ColorProperty, text.GetResourceObservable(col.Color));
                            text.Foreground = brush;
                        }

                        // With a sub-path the cell becomes a stack: the main value in semibold,
                        // aligned to the bottom, over a muted caption.
                        if (!string.IsNullOrEmpty(col.SubBindingPath))
                        {
                            var subText = new TextBlock
                            {
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                HorizontalAlignment = ParseAlignment(col.Alignment),
                            };
                            subText.Classes.Add("Caption");
                            subText.Classes.Add("Muted");
                            subText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(col.SubBindingPath));

                            var stack = new StackPanel
                            {
                                Orientation = Orientation.Vertical,
                                [!StackPanel.SpacingProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SpacingTight"),
                                VerticalAlignment = VerticalAlignment.Center,
                                HorizontalAlignment = ParseAlignment(col.Alignment),
                            };

                            text.Classes.Add("SemiBold");
                            text.VerticalAlignment = VerticalAlignment.Bottom;

                            stack.Children.Add(text);
                            stack.Children.Add(subText);

                            Grid.SetColumn(stack, i);
                            grid.Children.Add(stack);
                        }
                        else
                        {
                            Grid.SetColumn(text, i);
                            grid.Children.Add(text);
                        }
                    }
                }
            }

            return grid;
        }, supportsRecycling: false);
    }

    private IDataTemplate BuildCardItemTemplate()
    {
        // Card rows use the first column as a semibold title, the second as a muted description on
        // a row spanning both grid columns, and, when there are three or more columns, a muted
        // right-hand text from the first right-aligned column or else the last one. Example: three
        // columns with none right-aligned puts the third column's value on the right.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var outer = new Grid
            {
                [!Grid.RowSpacingProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SpacingTight")
            };
            outer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            outer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            outer.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // Column 0: title | description
            var nameStack = new StackPanel();
            Grid.SetColumn(nameStack, 0);

            if (_columns.Count > 0)
            {
                var col0 = _columns[0];
                var title = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.FontSizeProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeMd"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                title.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(col0.BindingPath));
                if (!string.IsNullOrEmpty(col0.Color))
                {
                    var brush = new SolidColorBrush();
                    brush.Bind(SolidColorBrush.ColorProperty, title.GetResourceObservable(col0.Color));
                    title.Foreground = brush;
                }
                // Hosted without width demand so long text trims instead of widening the card.
                nameStack.Children.Add(new NoWidthDemandHost { Child = title });
            }

            if (_columns.Count > 1)
            {
                var col1 = _columns[1];
                var desc = new TextBlock
                {
                    [!TextBlock.FontSizeProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeXs"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                desc.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(col1.BindingPath));
                ApplyMutedColor(desc);
                // Hosted without width demand so long text trims instead of widening the card.
                var descHost = new NoWidthDemandHost { Child = desc };
                Grid.SetRow(descHost, 1);
                Grid.SetColumnSpan(descHost, 2);
                outer.Children.Add(descHost);
            }

            outer.Children.Add(nameStack);

            // Column 1: last interesting column (prefer one with Alignment="Right", fallback to last)
            if (_columns.Count > 2)
            {
                // The search covers all columns, so if the first column is right-aligned its value
                // also appears as the right-hand text.
                var rightCol = _columns.FirstOrDefault(c => string.Equals(c.Alignment, "Right", StringComparison.OrdinalIgnoreCase))
                               ?? _columns[^1];
                var rightText = new TextBlock
                {
                    [!TextBlock.FontSizeProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("FontSizeXs"),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(12, 0, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                rightText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(rightCol.BindingPath));
                ApplyMutedColor(rightText);
                Grid.SetColumn(rightText, 1);
                outer.Children.Add(rightText);
            }

            return outer;
        }, supportsRecycling: false);
    }

    private void ApplyMutedColor(TextBlock textBlock)
    {
        // Resolve the MutedColor resource for the current theme variant.
        if (this.TryFindResource("MutedColor", ActualThemeVariant, out var color)
            && color is global::Avalonia.Media.Color c)
        {
            textBlock.Foreground = new global::Avalonia.Media.SolidColorBrush(c);
        }
    }

    /// <summary>
    /// Examples: null or blank gives Auto; "*" gives 1*; "2*" gives 2*; "auto" in any case gives
    /// Auto; "120" gives 120 px. Text that fits none of these, such as "wide" or "x*", also gives
    /// Auto.
    /// </summary>
    private static GridLength ParseColumnWidth(string? width)
    {
        if (string.IsNullOrWhiteSpace(width))
            return GridLength.Auto;

        // `*` and `N*` parse as proportional star widths.
        if (width == "*")
            return new GridLength(1, GridUnitType.Star);
        if (width.EndsWith("*") && double.TryParse(width.TrimEnd('*'), out var stars))
            return new GridLength(stars, GridUnitType.Star);

        if (width.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return GridLength.Auto;

        if (double.TryParse(width, out var px))
            return new GridLength(px, GridUnitType.Pixel);

        return GridLength.Auto; // Invalid -> Auto
    }

    /// <summary>
    /// Compared case-insensitively; any value other than center or right, including "stretch",
    /// falls back to Left.
    /// </summary>
    private static HorizontalAlignment ParseAlignment(string alignment) => alignment.ToLowerInvariant() switch
    {
        "center" => HorizontalAlignment.Center,
        "right" => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Left
    };

    /// <summary>
    /// Only runs in click-select mode and only reaches realized rows; a row counts as selected when
    /// its data is the same reference as SelectedItem or equal to it, and rows without data are
    /// unselected.
    /// </summary>
    private void UpdateClickSelectionVisuals()
    {
        if (!CanClickSelect) return;
        foreach (var row in this.GetVisualDescendants().OfType<ListBoxItem>())
        {
            row.IsSelected = row.DataContext is not null &&
                (ReferenceEquals(row.DataContext, _selectedItem) || Equals(row.DataContext, _selectedItem));
        }
    }

    internal void SetItemSelected(object item, bool isSelected)
    {
        // Entry point for rows toggling their own selection; it has effect only when checkbox or
        // multi-click selection is on, and it never adds the same item twice.
        if (!CanSelect && !MultiClickSelect) return;
        if (isSelected)
        {
            if (!SelectedItems.Contains(item))
                SelectedItems.Add(item);
        }
        else
        {
            SelectedItems.Remove(item);
        }
        SelectedCount = SelectedItems.Count;
        UpdateItemCountText();
        UpdateSelectAllState();
        RaiseSelectionChanged();
    }

    internal bool IsItemSelected(object item) => SelectedItems.Contains(item);

    private bool MoveSelectionByKey(Key key, KeyModifiers modifiers)
    {
        // Returns false, letting the key route on, when neither click model is on or the source is
        // null or empty.
        if ((!CanClickSelect && !MultiClickSelect) || ItemsSource is null) return false;
        var items = ItemsSource.Cast<object>().ToList();
        if (items.Count == 0) return false;
        var extend = MultiClickSelect && modifiers.HasFlag(KeyModifiers.Shift);
        // The starting point is SelectedItem for single select, the anchor for plain multi-select
        // arrows, and the key cursor, falling back to the anchor, when Shift extends.
        var basis = !MultiClickSelect ? _selectedItem : (extend ? (_keyCursor ?? _selectionAnchor) : _selectionAnchor);
        int current = basis is not null ? items.IndexOf(basis) : -1;
        // Example with five items: nothing selected, Down picks index 0 and Up picks index 4; from
        // index 2, Up gives 1 and Down gives 3; from index 4, Down stays at 4.
        int target = key switch
        {
            Key.Home => 0,
            Key.End => items.Count - 1,
            Key.Up => current < 0 ? items.Count - 1 : Math.Max(0, current - 1),
            _ => current < 0 ? 0 : Math.Min(items.Count - 1, current + 1),
        };
        // Reaching an end still reports the key as handled, so the list keeps focus instead of
        // passing the arrow on.
        if (target == current) return true;
        var item = items[target];

        if (MultiClickSelect)
        {
            // Without Shift, the selection is cleared and ClickSelect makes the target the single
            // selection and the new anchor; with Shift it selects the range from the anchor to the
            // target and moves only the key cursor.
            if (!extend)
                SelectedItems.Clear();
            ClickSelect(item, extend ? KeyModifiers.Shift : KeyModifiers.None);
        }
        else
        {
            SelectedItem = item;
        }

        // The container for the target may exist only after the scroll's layout pass, so focusing
        // is posted at Loaded priority rather than done here.
        ScrollIntoView(target);
        // Focus after layout, once the scrolled-in container exists.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ContainerFromIndex(target)?.Focus(NavigationMethod.Directional), Avalonia.Threading.DispatcherPriority.Loaded);
        return true;
    }

    internal void ClickSelect(object item, KeyModifiers modifiers)
    {
        if (!MultiClickSelect || ItemsSource is null) return;
        bool ctrl = modifiers.HasFlag(KeyModifiers.Control);
        bool shift = modifiers.HasFlag(KeyModifiers.Shift);

        // Example: items A to E, anchor B, Shift-click on D selects B, C and D; Ctrl+Shift adds
        // that range to the existing selection. The anchor does not move, and if either end is not
        // in the list nothing is added.
        if (shift && _selectionAnchor is not null)
        {
            var items = ItemsSource.Cast<object>().ToList();
            int anchorIdx = items.IndexOf(_selectionAnchor);
            int clickedIdx = items.IndexOf(item);
            if (anchorIdx >= 0 && clickedIdx >= 0)
            {
                if (!ctrl)
                    SelectedItems.Clear();
                int min = Math.Min(anchorIdx, clickedIdx);
                int max = Math.Max(anchorIdx, clickedIdx);
                for (int i = min; i <= max; i++)
                {
                    if (!SelectedItems.Contains(items[i]))
                        SelectedItems.Add(items[i]);
                }
            }
        }
        else if (ctrl)
        {
            // Ctrl toggles the clicked item and moves the anchor to it.
            if (SelectedItems.Contains(item))
                SelectedItems.Remove(item);
            else
                SelectedItems.Add(item);
            _selectionAnchor = item;
        }
        else
        {
            // A plain click on an item that is already part of a multi-selection keeps the
            // selection, so a drag started there moves the whole block through ResolveDragBlock;
            // it moves the anchor and returns without raising SelectionChanged.
            if (SelectedItems.Count > 1 && SelectedItems.Contains(item))
            {
                _selectionAnchor = item;
                return;
            }
            SelectedItems.Clear();
            SelectedItems.Add(item);
            _selectionAnchor = item;
        }

        // The key cursor follows every click so a later Shift+arrow continues from the clicked
        // item.
        _keyCursor = item;
        SelectedCount = SelectedItems.Count;
        UpdateItemCountText();
        RefreshSelectionHighlight();
        RaiseSelectionChanged();
    }

    private void RefreshSelectionHighlight()
    {
        // Syncs realized rows with SelectedItems; rows without data are left as they are.
        foreach (var row in this.GetVisualDescendants().OfType<ListBoxItem>())
        {
            if (row.DataContext is not null)
            {
                row.IsSelected = IsItemSelected(row.DataContext);
            }
        }
    }

    public void SelectAll()
    {
        // Only works in checkbox mode and only with a source; null entries are skipped, so the
        // count can be lower than ItemCount.
        if (!CanSelect || ItemsSource is null) return;
        SelectedItems.Clear();
        foreach (var item in ItemsSource)
        {
            if (item is not null) SelectedItems.Add(item);
        }
        SelectedCount = SelectedItems.Count;
        UpdateItemCountText();
        foreach (var row in this.GetVisualDescendants().OfType<ListBoxItem>())
            row.IsSelected = true;
        UpdateSelectAllState();
        RaiseSelectionChanged();
    }

    public void DeselectAll()
    {
        if (!CanSelect) return;
        SelectedItems.Clear();
        SelectedCount = 0;
        UpdateItemCountText();
        foreach (var row in this.GetVisualDescendants().OfType<ListBoxItem>())
            row.IsSelected = false;
        UpdateSelectAllState();
        RaiseSelectionChanged();
    }

    /// <summary>
    /// Every item gets a new ListBoxItem; no container is shared between items.
    /// </summary>
    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey)
        => new ListBoxItem();

    // Bypass recycling so every container reliably fires
    // PrepareContainerForItemOverride on item change.
    protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey)
    {
        // Items that are ListBoxItem instances already serve as their own containers; a null
        // recycle key keeps containers out of recycling.
        recycleKey = null;
        return item is not ListBoxItem;
    }

    protected override void PrepareContainerForItemOverride(Control container, object? item, int index)
    {
        base.PrepareContainerForItemOverride(container, item, index);
        if (container is not ListBoxItem listBoxItem)
            return;

        // Pushes the list's current settings onto the row; a locked row shows its icon and never
        // becomes a drag candidate in OnItemPointerPressed.
        listBoxItem.ParentListBox = this;
        listBoxItem.ShowDragHandle = ShowDragHandle && CanDrag;
        listBoxItem.IsLocked = IsItemLocked?.Invoke(item) ?? false;
        listBoxItem.LockedIcon = listBoxItem.IsLocked ? ItemLockedIcon?.Invoke(item) : null;
        listBoxItem.UseDragDropIcon = CanDragDrop;
        listBoxItem.ShowCheckBox = CanSelect;

        // Apply readonly styling directly on the container.
        if (IsReadOnly)
            listBoxItem.Classes.Add("readonly");
        else
            listBoxItem.Classes.Remove("readonly");

        HookAgentRowClass(listBoxItem, item);

        // Click-select runs last, so when both models are on, the row's highlight follows
        // SelectedItem.
        if (item is not null && (CanSelect || MultiClickSelect))
            listBoxItem.IsSelected = IsItemSelected(item);

        if (item is not null && CanClickSelect)
            listBoxItem.IsSelected = ReferenceEquals(item, _selectedItem) || Equals(item, _selectedItem);

        if (ItemContextMenu is not null)
        {
            listBoxItem.ContextMenu = ItemContextMenu; // shared, assigned once per container
        }
        // Every handler attached here is removed in ClearContainerForItemOverride; the two must
        // stay paired or handlers would stack when a container is prepared again.
        listBoxItem.AddHandler(Avalonia.Controls.Control.ContextRequestedEvent, OnItemContextRequested);

        listBoxItem.PointerPressed += OnItemPointerPressed;
        listBoxItem.PointerReleased += OnItemPointerReleased;
        listBoxItem.PointerMoved += OnItemPointerMoved;
        listBoxItem.DoubleTapped += OnItemDoubleTapped;
    }

    protected override void ClearContainerForItemOverride(Control container)
    {
        base.ClearContainerForItemOverride(container);
        if (container is ListBoxItem listBoxItem)
        {
            listBoxItem.ParentListBox = null;
            // The shared menu is detached so a container that has left the list does not keep it.
            listBoxItem.ContextMenu = null; // shared menu; detach it from the container
            listBoxItem.RemoveHandler(Avalonia.Controls.Control.ContextRequestedEvent, OnItemContextRequested);
            listBoxItem.PointerPressed -= OnItemPointerPressed;
            listBoxItem.PointerReleased -= OnItemPointerReleased;
            listBoxItem.PointerMoved -= OnItemPointerMoved;
            listBoxItem.DoubleTapped -= OnItemDoubleTapped;
            UnhookAgentRowClass(listBoxItem);
        }
    }

    private void HookAgentRowClass(ListBoxItem row, object? item)
    {
        // Unhooking first ensures a row prepared for a new item stops listening to the previous
        // item.
        UnhookAgentRowClass(row);
        var path = RowAgentPath;
        if (string.IsNullOrWhiteSpace(path) || item is null)
        {
            row.Classes.Set("is-agent", false);
            return;
        }
        ApplyAgentRowClass(row, item, path);
        if (item is INotifyPropertyChanged source)
        {
            // The handler ignores other property names; notifications raised off the UI thread are
            // posted to it because the row's classes may only be changed there.
            PropertyChangedEventHandler handler = (_, args) =>
            {
                if (args.PropertyName != path) return;
                if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
                    ApplyAgentRowClass(row, item, path);
                else
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyAgentRowClass(row, item, path));
            };
            source.PropertyChanged += handler;
            _agentRowSubs[row] = (source, handler);
        }
    }

    private void UnhookAgentRowClass(ListBoxItem row)
    {
        if (!_agentRowSubs.TryGetValue(row, out var sub)) return;
        sub.src.PropertyChanged -= sub.handler;
        _agentRowSubs.Remove(row);
    }

    private static void ApplyAgentRowClass(ListBoxItem row, object item, string path)
    {
        // A missing property or any value other than boolean true leaves the "is-agent" class off.
        var agent = _agentPathPropertyCache.GetOrAdd(
                (item.GetType(), path),
                static k => k.Item1.GetProperty(k.Item2))?.GetValue(item);
        row.Classes.Set("is-agent", agent is bool ag && ag);
    }

    private void OnItemContextRequested(object? sender, Avalonia.Controls.ContextRequestedEventArgs e)
    {
        if (sender is ListBoxItem item)
        {
            // Records the row's item before raising ItemContextRequested so handlers can read
            // ContextRequestedItem.
            ContextRequestedItem = item.DataContext;
            ItemContextRequested?.Invoke(ContextRequestedItem);
        }
    }

    private void OnItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBoxItem item)
            return;

        // Surface any right-click as a context-request so the host can show the
        // menu keyed to whatever item was just right-clicked.
        var pointerProps = e.GetCurrentPoint(item).Properties;
        // Right presses raise the same context notification as the ContextRequested route, so the
        // host can swap the menu before it opens.
        if (pointerProps.IsRightButtonPressed)
        {
            ContextRequestedItem = item.DataContext;
            ItemContextRequested?.Invoke(ContextRequestedItem);
        }

        if (CanDrag && pointerProps.IsLeftButtonPressed && !item.IsLocked)
        {
            _draggedItem = item;
            _draggedData = item.DataContext;
            // The start point is taken in list coordinates, matching OnItemPointerMoved, so the 5
            // px threshold is measured the same way even if the row moves.
            _dragStartPoint = e.GetPosition(this);
            _isDragging = false;
        }
    }

    private void OnItemPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!CanDrag || _draggedItem is null || _draggedData is null || _isDragging)
            return;

        var delta = e.GetPosition(this) - _dragStartPoint;
        // Movement beyond 5 px on either axis starts the drag; _isDragging is set before the first
        // await in StartDragOperationAsync, so later moves return early instead of starting a
        // second drag.
        if (Math.Abs(delta.X) > 5 || Math.Abs(delta.Y) > 5)
        {
            _ = StartDragOperationAsync(e);
        }
    }

    private async Task StartDragOperationAsync(PointerEventArgs e)
    {
        if (_draggedItem is null || _draggedData is null)
            return;

        _isDragging = true;
        // Every realized row of the dragged block gets the "dragging" class, though only the
        // pressed item travels in the payload; the receiving list rebuilds the block itself.
        foreach (var c in ContainersFor(ResolveDragBlock(_draggedData)))
            c.Classes.Add("dragging");
        var dataObject = new DataObject();
        dataObject.Set(ItemFormat, _draggedData);
        if (ItemsSource is IList sourceList)
        {
            dataObject.Set(SourceListFormat, sourceList);
            dataObject.Set(SourceListBoxFormat, this);
        }

        try
        {
            // Any exception from the drag is swallowed, and the finally block always clears drag
            // classes, fields, drop indicators and the scroll timer.
            await DragDrop.DoDragDrop(e, dataObject, DragDropEffects.Move);
        }
        catch (Exception)
        {
            // ignore, fallthrough to reset drag state
        }
        finally
        {
            ResetDragState();
        }
    }

    private void OnItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release that never became a drag clears the candidate so a later pointer move cannot
        // start a drag from it.
        if (!_isDragging)
        {
            _draggedItem = null;
            _draggedData = null;
        }
    }

    private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not ListBoxItem item)
            return;

        if (item.DataContext is not { } itemData)
            return;

        // Skip if double-click originated on a combobox so combobox editing works
        if (e.Source is Visual sourceVisual && sourceVisual.FindAncestorOfType<ComboBox>(includeSelf: true) != null)
            return;

        // If connected to another list box, move item there instead of raising an event
        if (DoubleClickTargetList is { } targetList)
        {
            // The event is marked handled in both branches so the double-tap does not reach outer
            // controls.
            MoveItemToList(itemData, targetList);
            e.Handled = true;
            return;
        }

        RaiseItemDoubleClicked(itemData);
        e.Handled = true;
    }

    public void MoveItemToList(object item, ListBox targetList)
    {
        // Does nothing unless both sources are IList and the source holds the item; the item is
        // removed first and then appended at the end of the target.
        if (ItemsSource is not IList sourceCollection)
            return;

        if (targetList.ItemsSource is not IList targetCollection)
            return;

        if (!sourceCollection.Contains(item))
            return;

        // Remove from source
        sourceCollection.Remove(item);

        // Add to target
        targetCollection.Add(item);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        var data = e.Data;
        // A drag from anywhere that did not add the source-ListBox format gives a null source, so
        // neither reordering nor the cross-list move accepts it.
        var sourceListBox = data.Contains(SourceListBoxFormat)
            ? data.Get(SourceListBoxFormat) as ListBox
            : null;

        var isSame = sourceListBox is not null && ReferenceEquals(sourceListBox, this);

        // CanReorder: must be same list.
        // CanDragDrop: must be a different list, and source must allow drag.
        bool canAccept = false;
        // Reordering needs the same list with CanReorder; a cross-list move needs CanDragDrop on
        // both this list and the source list.
        if (CanReorder && isSame)
            canAccept = true;
        else if (CanDragDrop && !isSame && sourceListBox?.CanDragDrop == true)
            canAccept = true;

        // Drop-on-item: within the same list when it does not reorder
        if (!canAccept && CanDropOnItem && CanDragDrop && isSame && data.Contains(ItemFormat))
        {
            var targetItem = ItemAt(e.GetPosition(this));
            ClearDropIndicators();
            if (targetItem is not null && !Equals(targetItem.DataContext, data.Get(ItemFormat)))
            {
                targetItem.Classes.Add("drop-onto");
                e.DragEffects = DragDropEffects.Move;
            }
            else
            {
                e.DragEffects = DragDropEffects.None;
            }
            return;
        }

        if (!canAccept || !data.Contains(ItemFormat))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        e.DragEffects = DragDropEffects.Move;

        // Only a reorder shows above or below indicators and auto-scrolls; an accepted cross-list
        // drop appends at the end, so no position is shown.
        if (CanReorder && isSame)
        {
            _lastDragPoint = e.GetPosition(this);
            UpdateDropIndicator(_lastDragPoint);
            UpdateDragScroll(_lastDragPoint);
        }
        else
        {
            ClearDropIndicators();
            StopDragScroll();
        }
    }

    private void UpdateDropIndicator(Point position)
    {
        // Indicators are cleared first so only one row ever carries an above or below class.
        ClearDropIndicators();
        if (ResolveDropTarget(position) is { } target)
            target.item.Classes.Add(target.before ? "drop-above" : "drop-below");
    }

    // (item, top Y in list coordinates).
    private (ListBoxItem item, double? y) AnchorOf(ListBoxItem c) =>
        (c, c.TranslatePoint(new Point(0, 0), this)?.Y);

    /// <summary>
    /// The item under the drop, and whether the drop lands above (before) it.
    /// </summary>
    private (ListBoxItem item, bool before)? ResolveDropTarget(Point position)
    {
        // Rows are ordered by their top in list coordinates, dropping any that cannot be mapped.
        // Example: a row at y 100 with height 40 gives before for y 115 (below 120) and after for
        // y 130. A point past every row resolves to after the last row; no rows gives null.
        var anchors = this.GetVisualDescendants().OfType<ListBoxItem>()
            .Select(AnchorOf)
            .Where(t => t.y.HasValue)
            .OrderBy(t => t.y!.Value)
            .ToList();
        if (anchors.Count == 0) return null;
        foreach (var (item, yValue) in anchors)
        {
            var y = yValue!.Value;
            if (position.Y < y + item.Bounds.Height)
                return (item, position.Y < y + item.Bounds.Height / 2);
        }

        return (anchors[^1].item, false);
    }

    /// <summary>
    /// Depth is how far into the 28 px edge band the pointer is, scaled between 0.2 and 1. Example:
    /// depth 14 gives 0.5, depth 2 is clamped to 0.2, depth 40 is clamped to 1.
    /// </summary>
    static double Ramp(double depth) => Math.Clamp(depth / 28, 0.2, 1) * DragScrollStep;

    private void UpdateDragScroll(Point position)
    {
        var sv = _itemsScroll;
        // Content that fits the viewport cannot scroll, so the timer is stopped.
        if (sv is null || sv.Extent.Height <= sv.Viewport.Height)
        {
            StopDragScroll();
            return;
        }
        var vTop = sv.TranslatePoint(new Point(0, 0), this)?.Y ?? 0;
        var vBottom = vTop + sv.Bounds.Height;
        const double edge = 28;
        // Above the top band the delta is negative and scrolls up, below the bottom band it is
        // positive and scrolls down, anywhere between it is 0 and scrolling stops.
        _dragScrollDelta = position.Y < vTop + edge ? -Ramp(vTop + edge - position.Y)
            : position.Y > vBottom - edge ? Ramp(position.Y - (vBottom - edge))
            : 0;
        if (_dragScrollDelta == 0)
        {
            StopDragScroll();
            return;
        }
        // One step runs at once and the 16 ms timer keeps stepping with the latest delta while the
        // pointer stays in a band.
        StepDragScroll();
        StartDragScroll();
    }

    void StartDragScroll()
    {
        // Only one timer exists at a time; repeated DragOver calls just update the delta it uses.
        if (_dragScrollTimer is not null) return;
        _dragScrollTimer = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(16), Avalonia.Threading.DispatcherPriority.Normal, (_, _) =>
        {
            StepDragScroll();
        });
        _dragScrollTimer.Start();
    }

    void StopDragScroll()
    {
        _dragScrollTimer?.Stop();
        _dragScrollTimer = null;
        _dragScrollDelta = 0;
    }

    void StepDragScroll()
    {
        var sv = _itemsScroll;
        if (sv is null || _dragScrollDelta == 0) { StopDragScroll(); return; }
        var max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
        // The offset is clamped between 0 and extent minus viewport; steps that would change it by
        // less than 0.01 px are skipped, though the timer keeps running until stopped.
        var target = Math.Clamp(sv.Offset.Y + _dragScrollDelta, 0, max);
        if (Math.Abs(target - sv.Offset.Y) < 0.01) return;
        sv.Offset = sv.Offset.WithY(target);
        // The indicator is recomputed at the stored pointer position because the rows moved
        // underneath a still pointer.
        UpdateDropIndicator(_lastDragPoint);
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        ClearDropIndicators();
        StopDragScroll();
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        ClearDropIndicators();
        StopDragScroll();

        var data = e.Data;
        // Only a list-backed source can accept a drop, and the payload must carry an item.
        if (ItemsSource is not IList list || !data.Contains(ItemFormat))
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var dragged = data.Get(ItemFormat);
        if (dragged is null)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        var sourceListBox = data.Contains(SourceListBoxFormat)
            ? data.Get(SourceListBoxFormat) as ListBox
            : null;

        var isSame = sourceListBox is not null && ReferenceEquals(sourceListBox, this);
        var sourceList = data.Contains(SourceListFormat)
            ? data.Get(SourceListFormat) as IList
            : null;

        // The accept rules are checked again here with the same tests as OnDragOver.
        bool canAccept = false;
        if (CanReorder && isSame)
            canAccept = true;
        else if (CanDragDrop && !isSame && sourceListBox?.CanDragDrop == true)
            canAccept = true;

        // Drop-on-item: within the same list when it does not reorder
        if (!canAccept && CanDropOnItem && CanDragDrop && isSame)
        {
            var targetItem = ItemAt(e.GetPosition(this));
            if (targetItem is not null)
            {
                var droppedOnData = targetItem.DataContext;
                if (droppedOnData is not null && !Equals(droppedOnData, dragged))
                {
                    e.DragEffects = DragDropEffects.Move;
                    // Dropping onto another item leaves both collections unchanged; the host
                    // decides what happens through ItemDroppedOnItem.
                    ItemDroppedOnItem?.Invoke(this, new ItemDroppedOnItemEventArgs(dragged, droppedOnData));
                    return;
                }
            }
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (!canAccept)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (CanReorder && isSame)
        {
            var position = e.GetPosition(this);
            if (ResolveDropTarget(position) is { } target)
            {
                if (target.item.DataContext is { } targetData)
                {
                    // A multi-selection drags as a block, keeping its relative order.
                    var block = ResolveDragBlock(dragged);
                    // Dropping onto a member of the dragged block leaves the list unchanged,
                    // though the effect still reports Move.
                    if (!block.Contains(targetData))
                    {
                        var insertBefore = target.before;
                        _movingSelectionBlock = true;
                        try
                        {
                            // The target index is looked up after the block is removed because the
                            // removal shifts it. Example: A B C D E with block B, C dropped below
                            // E: removal leaves A D E, E is at index 2, insertion at 3 gives A D E
                            // B C.
                            foreach (var b in block) list.Remove(b);
                            var targetIdx = list.IndexOf(targetData);
                            var insertIdx = targetIdx < 0 ? list.Count : Math.Clamp(insertBefore ? targetIdx : targetIdx + 1, 0, list.Count);
                            for (int k = 0; k < block.Count; k++)
                                list.Insert(insertIdx + k, block[k]);
                        }
                        finally { _movingSelectionBlock = false; }
                    }
                }
            }
        }
        else if (CanDragDrop && !isSame && sourceList is not null)
        {
            // A cross-list move transfers only the dragged item, not a selected block, and appends
            // it at the end of this list.
            sourceList.Remove(dragged);
            list.Add(dragged);
        }

        e.DragEffects = DragDropEffects.Move;
    }

    private void ClearDropIndicators()
    {
        // Clears only realized rows, which are the only rows the indicator methods mark.
        foreach (var container in this.GetVisualDescendants().OfType<ListBoxItem>())
        {
            container.Classes.Remove("drop-above");
            container.Classes.Remove("drop-below");
            container.Classes.Remove("drop-onto");
        }
    }

    private ListBoxItem? ItemAt(Point position)
    {
        // Returns the first realized row whose rectangle in list coordinates contains the point,
        // or null over empty space.
        foreach (var container in this.GetVisualDescendants().OfType<ListBoxItem>())
        {
            var origin = container.TranslatePoint(new Point(0, 0), this);
            if (origin is null) continue;
            var bounds = new Rect(origin.Value, container.Bounds.Size);
            if (bounds.Contains(position))
                return container;
        }
        return null;
    }

    /// <summary>
    /// The items that move together for a drag. A multi-selection drags its
    /// selected items, kept in list order; starting the drag on an unselected
    /// item drags only that item.
    /// </summary>
    private List<object> ResolveDragBlock(object? dragged)
    {
        if (dragged is null) return [];
        // Example: selected D and B with source order A B C D gives the block B, D in list order;
        // a drag from an unselected item, fewer than two selected items, or multi-click off gives
        // just the dragged item.
        if (!MultiClickSelect || SelectedItems.Count < 2 || !SelectedItems.Contains(dragged))
            return [dragged];
        return ItemsSource?.Cast<object>().Where(SelectedItems.Contains).ToList() is { Count: > 0 } ordered
            ? ordered
            : [dragged];
    }

    /// <summary>
    /// The realized containers for the given items, for the whole-block drag feedback.
    /// </summary>
    private List<ListBoxItem> ContainersFor(IReadOnlyCollection<object> items) =>
        this.GetVisualDescendants()
            .OfType<ListBoxItem>()
            .Where(c => c.DataContext is { } data && items.Contains(data))
            .ToList();

    private void ResetDragState()
    {
        // Every realized row loses "dragging", not only the block's rows, so rows realized during
        // the drag are covered too.
        foreach (var container in this.GetVisualDescendants().OfType<ListBoxItem>())
            container.Classes.Remove("dragging");
        _draggedItem = null;
        _draggedData = null;
        _isDragging = false;
        ClearDropIndicators();
        StopDragScroll();
    }
}

/// <summary>
/// The column builder checks only ComboBox and Template; the other value uses the text path through
/// BindingPath.
/// </summary>
public enum ListBoxColumnType { Binding, ComboBox, Template }

/// <summary>
/// Represents a column definition for the list box.
/// </summary>
public class ListBoxColumn
{
    public string? Header { get; set; }
    /// <summary>
    /// An empty path gives an empty text cell in Columns mode, while card rows still bind to it.
    /// </summary>
    public string BindingPath { get; set; } = "";
    public string? SubBindingPath { get; set; }
    /// <summary>
    /// Read through ParseColumnWidth, so anything unparseable becomes Auto.
    /// </summary>
    public string Width { get; set; } = "Auto"; // Pixel, Star, or Auto
    /// <summary>
    /// Read through ParseAlignment, where any unknown value becomes Left.
    /// </summary>
    public string Alignment { get; set; } = "Left"; // Left, Center, or Right (lowercase accepted too)
    public bool AllowsSorting { get; set; } = false;
    /// <summary>
    /// A resource key, not a color value; headers, text cells and card titles bind their brush to
    /// this resource.
    /// </summary>
    public string? Color { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Only applies to Binding-type columns with a BindingPath; the value is then shown in a
    /// neutral Badge instead of plain text.
    /// </summary>
    public bool RenderAsBadge { get; set; } = false;
    public ListBoxColumnType ColumnType { get; set; } = ListBoxColumnType.Binding;
    /// <summary>
    /// Both paths are resolved against each row's item when the ColumnType is ComboBox.
    /// </summary>
    public string? OptionsBinding { get; set; }   // Items path for ComboBox options list
    public string? SelectedBinding { get; set; }  // Per-row path for selected option (TwoWay)
    public IDataTemplate? CellTemplate { get; set; } // Custom content for Template-type columns
}
