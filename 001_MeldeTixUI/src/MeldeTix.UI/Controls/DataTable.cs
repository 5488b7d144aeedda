using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Theme;
using ReferenceEqualityComparer = System.Collections.Generic.ReferenceEqualityComparer;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Wrapper around the Avalonia DataGrid with a header toolbar that has a column-toggle popup
/// and an optional search textbox.
/// </summary>
[System.Obsolete("Use c:DataView instead. DataView wraps DataTable + GroupedDataTable met mode-switcher en uniforme toolbar. Deze class blijft beschikbaar als lower-level building block.")]
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    private TextBox? _externalSearchTextBox;
    private StackPanel? _externalSearchIcon;
    private Button? _externalColumnsButton;
    private Popup? _externalColumnsPopup;
    private StackPanel? _externalColumnsContent;
    private RotatingIcon? _externalColumnsChevron;
    private Panel? _externalToolbarHost;

    public DataTable()
    {
        _columns = new AvaloniaList<DataGridColumn>();
        // Property-change handlers are kept per row, so they can be detached from that row's items
        // later. A row that is never removed from this map keeps its handlers attached.
        _rowClassSubs = new Dictionary<DataGridRow, List<(INotifyPropertyChanged, PropertyChangedEventHandler)>>();
        _rowLoaderBars = new Dictionary<DataGridRow, (Border, IDisposable)>();
        // ConditionalWeakTable holds no strong reference to its keys. A column dropped from
        // Columns can be collected together with its entries here and in _declaredWidths.
        _headerMinMeasured = new ConditionalWeakTable<DataGridColumn, object>();
        _declaredWidths = new ConditionalWeakTable<DataGridColumn, DeclaredWidth>();
        _userPinned = new HashSet<DataGridColumn>();
        _spaceHidden = new HashSet<DataGridColumn>();
        // Every add, remove or replace on Columns only schedules a rebuild. Filling the list from
        // XAML or code therefore costs one rebuild of the inner grid columns, not one per item.
        _columns.CollectionChanged += (_, _) => ScheduleGridColumnsRebuild();
    }

    public IList<DataGridColumn> Columns => _columns;

    /// <summary>
    /// Coalesce + defer the inner-grid rebuild so several collection changes in a row lead to a
    /// single rebuild of the inner DataGrid.Columns.
    /// </summary>
    private void ScheduleGridColumnsRebuild()
    {
        // Requests made while a rebuild is already pending are merged into it.
        if (_columnRebuildScheduled) return;
        _columnRebuildScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the rebuild runs. A column change made during
            // RebuildGridColumns therefore schedules a fresh rebuild instead of being lost.
            _columnRebuildScheduled = false;
            RebuildGridColumns();
        }, DispatcherPriority.Loaded);
    }

    // ── Properties ──────────────────────────────────────────────────────────

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
    public IEnumerable ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
    public bool AutoGenerateColumns
    {
        get => GetValue(AutoGenerateColumnsProperty);
        set => SetValue(AutoGenerateColumnsProperty, value);
    }
    public bool CanUserReorderColumns
    {
        get => GetValue(CanUserReorderColumnsProperty);
        set => SetValue(CanUserReorderColumnsProperty, value);
    }
    public bool CanUserResizeColumns
    {
        get => GetValue(CanUserResizeColumnsProperty);
        set => SetValue(CanUserResizeColumnsProperty, value);
    }
    public bool CanUserSortColumns
    {
        get => GetValue(CanUserSortColumnsProperty);
        set => SetValue(CanUserSortColumnsProperty, value);
    }
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }
    public DataGridGridLinesVisibility GridLinesVisibility
    {
        get => GetValue(GridLinesVisibilityProperty);
        set => SetValue(GridLinesVisibilityProperty, value);
    }
    public DataGridSelectionMode SelectionMode
    {
        get => GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }
    public double TableMinHeight
    {
        get => GetValue(TableMinHeightProperty);
        set => SetValue(TableMinHeightProperty, value);
    }
    public bool ShowColumnHeaders
    {
        get => GetValue(ShowColumnHeadersProperty);
        set => SetValue(ShowColumnHeadersProperty, value);
    }

    public string DefaultSortBy
    {
        get => GetValue(DefaultSortByProperty);
        set => SetValue(DefaultSortByProperty, value);
    }

    public bool ShowCheckboxColumn
    {
        get => GetValue(ShowCheckboxColumnProperty);
        set => SetValue(ShowCheckboxColumnProperty, value);
    }

    /// <summary>Path on the row model the checkbox binds to (e.g. "IsSelected", "IsActive").</summary>
    public string CheckboxBinding
    {
        get => GetValue(CheckboxBindingProperty);
        set => SetValue(CheckboxBindingProperty, value);
    }

    /// <summary>Optional path on the row model that decides whether the row's checkbox is enabled.</summary>
    public string CheckboxEnabledBinding
    {
        get => GetValue(CheckboxEnabledBindingProperty);
        set => SetValue(CheckboxEnabledBindingProperty, value);
    }

    public int CheckedCount
    {
        get => _checkedCount;
        // CheckedCount is a direct property backed by _checkedCount. SetAndRaise raises the change
        // only when the value actually differs.
        protected set => SetAndRaise(CheckedCountProperty, ref _checkedCount, value);
    }

    /// <summary>Materialised list of every row whose <see cref="CheckboxBinding"/> reads true. Recomputed on demand.</summary>
    public IEnumerable<object> CheckedItems
    {
        get
        {
            // Before any items are filtered, the result is an empty array, never null.
            if (_filteredItemsSource == null) return Array.Empty<object>();
            var binding = CheckboxBinding;
            var result = new List<object>();
            // ToList takes a snapshot first, so a change to the source during the loop cannot
            // break the enumeration. Each call builds a new list.
            foreach (var row in _filteredItemsSource.Cast<object>().ToList())
                if (IsItemChecked(row, binding)) result.Add(row);
            return result;
        }
    }

    /// <summary>Show the search textbox in the toolbar.</summary>
    public bool ShowSearchBar
    {
        get => GetValue(ShowSearchBarProperty);
        set => SetValue(ShowSearchBarProperty, value);
    }

    public double SearchBarWidth
    {
        get => GetValue(SearchBarWidthProperty);
        set => SetValue(SearchBarWidthProperty, value);
    }

    /// <summary>Placeholder text shown in the search box when empty.</summary>
    public string SearchWatermark
    {
        get => GetValue(SearchWatermarkProperty);
        set => SetValue(SearchWatermarkProperty, value);
    }

    /// <summary>User-typed search string.</summary>
    public string SearchText
    {
        get => GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    /// <summary>
    /// When true, the toolbar TextBox shows its progress indicator, so the user gets visual
    /// feedback while a filter operation is running.
    /// </summary>
    public bool IsSearching
    {
        get => GetValue(IsSearchingProperty);
        set => SetValue(IsSearchingProperty, value);
    }

    public bool ShowColumnToggle
    {
        get => GetValue(ShowColumnToggleProperty);
        set => SetValue(ShowColumnToggleProperty, value);
    }

    /// <summary>Base key used to persist the grid config (sort + column visibility + order). Empty disables persistence.</summary>
    public string PersistenceKey
    {
        get => GetValue(PersistenceKeyProperty);
        set => SetValue(PersistenceKeyProperty, value);
    }

    /// <summary>
    /// True when the DataTable is nested inside a section header that hosts its toolbar via
    /// <see cref="ISectionHeaderToolbarProvider"/>.
    /// </summary>
    public bool IsEmbeddedInSectionHeader
    {
        get => GetValue(IsEmbeddedInSectionHeaderProperty);
        set => SetValue(IsEmbeddedInSectionHeaderProperty, value);
    }

    public bool ShowFooter
    {
        get => GetValue(ShowFooterProperty);
        set => SetValue(ShowFooterProperty, value);
    }
    public bool ShowNavigation
    {
        get => GetValue(ShowNavigationProperty);
        set => SetValue(ShowNavigationProperty, value);
    }
    public int SelectedCount
    {
        get => GetValue(SelectedCountProperty);
        protected set => SetValue(SelectedCountProperty, value);
    }
    public int TotalCount
    {
        get => GetValue(TotalCountProperty);
        protected set => SetValue(TotalCountProperty, value);
    }
    public int CurrentIndex
    {
        get => GetValue(CurrentIndexProperty);
        protected set => SetValue(CurrentIndexProperty, value);
    }

    // ── Empty state ──
    public StreamGeometry? EmptyIcon
    {
        get => GetValue(EmptyIconProperty);
        set => SetValue(EmptyIconProperty, value);
    }
    public string EmptyTitle
    {
        get => GetValue(EmptyTitleProperty);
        set => SetValue(EmptyTitleProperty, value);
    }
    public string? EmptyDescription
    {
        get => GetValue(EmptyDescriptionProperty);
        set => SetValue(EmptyDescriptionProperty, value);
    }
    public NoStateSize EmptySize
    {
        get => GetValue(EmptySizeProperty);
        set => SetValue(EmptySizeProperty, value);
    }

    // ── Search-empty state ──
    public StreamGeometry? SearchEmptyIcon
    {
        get => GetValue(SearchEmptyIconProperty);
        set => SetValue(SearchEmptyIconProperty, value);
    }
    public string? SearchEmptyTitle
    {
        get => GetValue(SearchEmptyTitleProperty);
        set => SetValue(SearchEmptyTitleProperty, value);
    }
    public string? SearchEmptyDescription
    {
        get => GetValue(SearchEmptyDescriptionProperty);
        set => SetValue(SearchEmptyDescriptionProperty, value);
    }
    public string? SearchEmptyButtonText
    {
        get => GetValue(SearchEmptyButtonTextProperty);
        set => SetValue(SearchEmptyButtonTextProperty, value);
    }
    public event EventHandler? SearchEmptyButtonClicked;
    public string? EmptyButtonText
    {
        get => GetValue(EmptyButtonTextProperty);
        set => SetValue(EmptyButtonTextProperty, value);
    }
    public StreamGeometry? EmptyButtonIcon
    {
        get => GetValue(EmptyButtonIconProperty);
        set => SetValue(EmptyButtonIconProperty, value);
    }
    public event EventHandler? EmptyButtonClicked;

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }
    public string LoadingText
    {
        get => GetValue(LoadingTextProperty);
        set => SetValue(LoadingTextProperty, value);
    }
    public string? LoadingDescription
    {
        get => GetValue(LoadingDescriptionProperty);
        set => SetValue(LoadingDescriptionProperty, value);
    }

    /// <summary>
    /// Inner <see cref="DataGrid"/> that ends up in the visual tree after <c>OnApplyTemplate</c>.
    /// </summary>
    public Avalonia.Controls.DataGrid? InnerDataGrid => _dataGrid;

    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<object?>? RowActivated;
    public event EventHandler<IReadOnlyList<object>>? RowDeleteRequested;

    /// <summary>Fires whenever the user-driven search text changes.</summary>
    public event EventHandler<string>? SearchTextChanged;

    /// <summary>Fires when one of the row checkboxes is toggled.</summary>
    public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;

    /// <summary>Fires after a bulk fill has been applied to the grid.</summary>
    public event EventHandler<DataTableFillContext>? BulkFillCompleted;

    /// <summary>Fires when a single cell edit starts.</summary>
    public event EventHandler<DataTableCellEdit>? CellEditStarting;

    /// <summary>Fires after a single cell edit has been committed to the grid.</summary>
    public event EventHandler<DataTableCellEdit>? CellEditCommitted;

    /// <summary>Currently selected items in the inner DataGrid. Null when the control has not been templated.</summary>
    public IList? SelectedItems => _dataGrid?.SelectedItems;

    /// <summary>Convenience pass-through to the inner DataGrid selection.</summary>
    public object? SelectedItem
    {
        get => _dataGrid?.SelectedItem;
        // Before the template is applied there is no grid, and the assignment is silently dropped.
        set { if (_dataGrid != null) _dataGrid.SelectedItem = value; }
    }

    /// <summary>
    /// Replaces the current selection with exactly these rows and, unless
    /// <paramref name="scrollIntoView"/> is false, scrolls the first selected row into view.
    /// </summary>
    public void SelectItems(IReadOnlyList<object> items, bool scrollIntoView = true)
    {
        // Before OnApplyTemplate this call does nothing: no selection, no events and no scroll.
        if (_dataGrid == null) return;

        // Single-mode DataGrids only work with `SelectedItem`, so a single-item selection goes
        // through that path (and an empty selection collapses to null).
        if (_dataGrid.SelectionMode == DataGridSelectionMode.Single)
        {
            var first = items.FirstOrDefault();
            // The item is reassigned only when it is a different reference. Repeated calls with
            // the same row then raise no grid selection change.
            if (!ReferenceEquals(_dataGrid.SelectedItem, first))
                _dataGrid.SelectedItem = first;
            // Scrolling happens only if the grid actually kept the item. If the grid refused it,
            // SelectedItem differs from first.
            if (scrollIntoView && first != null && ReferenceEquals(_dataGrid.SelectedItem, first))
                _dataGrid.ScrollIntoView(first, null);
            return;
        }

        var selectedItems = _dataGrid.SelectedItems;

        // Early exit: the caller passed the rows that are already selected.
        if (selectedItems.Count == items.Count)
        {
            // Comparison is by reference, not by Equals. Two equal but distinct row objects count
            // as different rows.
            var current = new HashSet<object?>(selectedItems.Cast<object?>(), ReferenceEqualityComparer.Instance);
            if (items.All(current.Contains)) return;
        }

        // The old selection is copied before Clear, because the event below needs it as the
        // removed set.
        var oldSelection = selectedItems.Cast<object?>().ToList();
        var newAccepted = new List<object>(items.Count);

        // Clear + Add with per-item filtering: items the grid rejects are skipped. The flag lets
        // the cascading selection handlers know the change is being restored programmatically.
        long stopwatchStartTicks = System.Diagnostics.Stopwatch.GetTimestamp();

        // The finally block resets the flag even when Clear or a handler throws. Otherwise later
        // user selections would still be treated as programmatic restores.
        _restoringSelection = true;
        try
        {
            selectedItems.Clear();
            foreach (var item in items)
            {
                try
                {
                    selectedItems.Add(item);
                    // Only items that Add accepted reach newAccepted. The event and the scroll
                    // target therefore reflect what the grid really holds, not what was requested.
                    newAccepted.Add(item);
                }
                catch (ArgumentException)
                {
                    // Item rejected by the grid's selection — ignore.
                }
            }
        }
        finally
        {
            _restoringSelection = false;
        }

        long afterSelectionTicks = System.Diagnostics.Stopwatch.GetTimestamp();

        // Refresh every dependent state explicitly after the batch.
        UpdateFillSelection();
        UpdateCounts();
        UpdateCurrentIndex();
        UpdateNavigationButtons();

        // Fire consumer-bound SelectionChanged with old→new diff.
        SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
            SelectingItemsControl.SelectionChangedEvent,
            oldSelection,
            newAccepted));

        long afterEventsTicks = System.Diagnostics.Stopwatch.GetTimestamp();

        // The scroll target is the first accepted item. A rejected first item in the request is
        // skipped.
        if (scrollIntoView && newAccepted.Count > 0)
            _dataGrid.ScrollIntoView(newAccepted[0], null);

        long stopwatchEndTicks = System.Diagnostics.Stopwatch.GetTimestamp();
        // Stopwatch.Frequency is in ticks per second. At 10,000,000 ticks per second, one tick is
        // 0.0001 ms, so 600,000 ticks is 60 ms.
        double msPerTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        double elapsedMs = (stopwatchEndTicks - stopwatchStartTicks) * msPerTick;
        // Only slow selections (50 ms or more in total) are logged. The log splits the time into
        // grid fill, SelectionChanged listeners and scrolling.
        if (elapsedMs >= 50)
        {
            double selectionMs = (afterSelectionTicks - stopwatchStartTicks) * msPerTick;
            double eventMs = (afterEventsTicks - afterSelectionTicks) * msPerTick;
            double scrollMs = (stopwatchEndTicks - afterEventsTicks) * msPerTick;
            MeldeTix.UI.Tracking.AppLogger.Log(
                $"[DataTable] select {newAccepted.Count} rows: fill {selectionMs:0} ms, " +
                $"listeners {eventMs:0} ms, scroll {scrollMs:0} ms ({GetType().Name})");
        }
    }

    /// <summary>Convenience: check every row via <see cref="CheckboxBinding"/>.</summary>
    public void SelectAll() => SetAllChecked(true);

    /// <summary>Convenience: uncheck every row via <see cref="CheckboxBinding"/>.</summary>
    public void DeselectAll() => SetAllChecked(false);

    // ── ISectionHeaderToolbarProvider ────────────────────────────────────────
    //
    // The DataTable pushes its interactive toolbar (search box + columns popup) into the
    // host panel via BuildToolbarItems.

    /// <summary>
    /// Creates the search <see cref="TextBox"/> used by the toolbar: Clearable class, search icon
    /// as <c>InnerRightContent</c>, visibility, watermark and progress bound to the owner.
    /// </summary>
    /// <param name="owner">The object the visibility / placeholder / progress bindings come from.</param>
    /// <param name="onTextChanged">Called for every TextChanged event the built TextBox raises.</param>
    internal static TextBox CreateToolbarSearchBox(AvaloniaObject owner,
        EventHandler<TextChangedEventArgs> onTextChanged)
    {
        var tb = new TextBox
        {
            Classes = { "Clearable" },
            VerticalAlignment = VerticalAlignment.Center
        };
        // These bindings resolve by the DataTable property names. Any owner passed in must expose
        // ShowSearchBar, SearchWatermark and IsSearching under those same names.
        tb.Bind(Visual.IsVisibleProperty, new Binding(nameof(ShowSearchBar)) { Source = owner });
        tb.Bind(TextBox.WatermarkProperty, new Binding(nameof(SearchWatermark)) { Source = owner });
        tb.Bind(ControlAssist.ShowProgressProperty, new Binding(nameof(IsSearching)) { Source = owner });

        var searchIconPath = new Avalonia.Controls.Shapes.Path { Classes = { "Icon", "Muted" } };
        // The icon is bound through a resource observable, so it follows resource or theme changes
        // instead of being read once.
        searchIconPath[!Avalonia.Controls.Shapes.Path.DataProperty] =
            searchIconPath.GetResourceObservable("SearchIcon").ToBinding();
        tb.InnerRightContent = searchIconPath;

        // The handler is subscribed here but never removed here. The caller owns the unsubscribe,
        // as ClearToolbarItems does for OnSearchTextChanged.
        tb.TextChanged += onTextChanged;
        return tb;
    }

    /// <summary>
    /// Creates the popup surface used for a column-toggle popup. Caller adds its own child
    /// controls to the returned panel.
    /// </summary>
    /// <param name="placementTarget">The button that anchors the popup.</param>
    /// <param name="content">Receives the inner StackPanel the caller adds children to.</param>
    internal static Popup CreateToolbarPopup(Control placementTarget, out Panel content)
    {
        // Spacing and padding come from dynamic resources, so the popup follows theme changes.
        var stack = new StackPanel { [!StackPanel.SpacingProperty] = new DynamicResourceExtension("SpacingTight") };
        var pad = new Border { [!Decorator.PaddingProperty] = new DynamicResourceExtension("PaddingXs"), Child = stack };
        pad.Classes.Add("PopupSurface");
        content = stack;
        // The popup opens below the button, aligned to its left edge, with a 4-pixel gap.
        return new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = 4,
            Child = pad
        };
    }

    public virtual void BuildToolbarItems(Panel host)
    {
        // Clearing first keeps repeated calls from leaving an old search box subscribed or old
        // children in the host.
        ClearToolbarItems(host);
        _externalToolbarHost = host;

        // ── Search box (left) ──
        _externalSearchTextBox = CreateToolbarSearchBox(this, OnSearchTextChanged);
        // Width is bound only here. The shared factory leaves the search box width to each caller.
        _externalSearchTextBox[!Layoutable.WidthProperty] = new Binding(nameof(SearchBarWidth)) { Source = this };
        host.Children.Add(_externalSearchTextBox);

        // ── Columns toggle (far right) ──
        var togglePanel = new Panel();
        togglePanel[!Layoutable.MarginProperty] = togglePanel.GetResourceObservable("SpacingLeftMd").ToBinding();
        togglePanel.Bind(Visual.IsVisibleProperty, new Binding(nameof(ShowColumnToggle)) { Source = this });

        _externalColumnsButton = new Button { Classes = { "Outline" } };
        // Label + chevron on the right that follows the popup's open state.
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("SpacingSm"),
            Children = { new TextBlock { Text = "Columns" } },
        };
        _externalColumnsChevron = new RotatingIcon
        {
            VerticalAlignment = VerticalAlignment.Center,
            Rotation = Avalonia.Media.Transformation.TransformOperations.Parse("rotate(90deg)")
        };
        _externalColumnsChevron.Classes.Add("Muted");
        _externalColumnsChevron[!RotatingIcon.DataProperty] = _externalColumnsChevron.GetResourceObservable("ChevronDownIcon").ToBinding();
        contentPanel.Children.Add(_externalColumnsChevron);
        _externalColumnsButton.Content = contentPanel;

        _externalColumnsPopup = CreateToolbarPopup(_externalColumnsButton, out var columnsContent);
        // The cast always holds, because CreateToolbarPopup always hands out a StackPanel.
        _externalColumnsContent = (StackPanel)columnsContent;

        // Chevron rotation follows the popup's open state.
        PopupToggle.Attach(_externalColumnsButton, _externalColumnsPopup, isOpen =>
        {
            // ClearToolbarItems can null the chevron while this callback is still attached to the
            // old button, so the null check is needed.
            if (_externalColumnsChevron != null)
                _externalColumnsChevron.Rotation = isOpen
                    ? null
                    : Avalonia.Media.Transformation.TransformOperations.Parse("rotate(90deg)");
        }, null, true);

        togglePanel.Children.Add(_externalColumnsButton);
        // The popup is a child of the same panel as its button, so host.Children.Clear removes
        // both together.
        togglePanel.Children.Add(_externalColumnsPopup);
        host.Children.Add(togglePanel);

        // Without a templated grid there are no grid columns to list. With the toggle hidden, the
        // menu is not filled.
        if (_dataGrid != null && ShowColumnToggle)
            PopulateColumnToggleMenu(_externalColumnsContent);
    }

    public virtual void ClearToolbarItems(Panel host)
    {
        // The search box is the only toolbar element with a handler attached by this class, so
        // only it needs an unsubscribe.
        if (_externalSearchTextBox != null)
        {
            _externalSearchTextBox.TextChanged -= OnSearchTextChanged;
            _externalSearchTextBox = null;
        }
        _externalColumnsButton = null;
        _externalColumnsPopup = null;
        _externalColumnsContent = null;
        _externalColumnsChevron = null;
        _externalToolbarHost = null;
        // This removes every child of the host, including children added by anyone other than this
        // control.
        host.Children.Clear();
    }
}
