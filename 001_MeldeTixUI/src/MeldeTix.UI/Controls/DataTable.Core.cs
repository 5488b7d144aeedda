/*
 * The core part of the DataTable control. It registers the control's styled and direct properties,
 * keeps references to the template parts and the state fields the other parts share, and holds the
 * helpers they call. UpdateCounts, UpdateEmptyState and UpdateSearchBarState compare two sources:
 * the unfiltered source (or ItemsSource), which says whether there are any rows at all, and the
 * filtered source, which says what a search leaves. From those they set the counters, pick the
 * empty-state text and enable the search box. The column-width helpers feed one auto-width round
 * through _autoTarget. Distribute adds width to each column by weight, Shrink takes width back
 * down to each column's floor, and a width the user saved always wins over a measured one.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Kern van de DataTable: styled/direct properties, template-parts, staat en de
/// helpers die de overige delen gebruiken (tellers, lege staat, kolombreedtes).
/// </summary>
public partial class DataTable
{
    // ── Styled / direct properties ──────────────────────────────────────────

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(Title), string.Empty);
    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(Description), string.Empty);
    public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
        AvaloniaProperty.Register<DataTable, IEnumerable>(nameof(ItemsSource));
    public static readonly StyledProperty<bool> AutoGenerateColumnsProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(AutoGenerateColumns));
    /// <summary>
    /// The three user-interaction switches default to true, so reordering, resizing and sorting are
    /// on unless a page turns them off.
    /// </summary>
    public static readonly StyledProperty<bool> CanUserReorderColumnsProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(CanUserReorderColumns), true);
    public static readonly StyledProperty<bool> CanUserResizeColumnsProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(CanUserResizeColumns), true);
    public static readonly StyledProperty<bool> CanUserSortColumnsProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(CanUserSortColumns), true);
    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(IsReadOnly));
    public static readonly StyledProperty<DataGridGridLinesVisibility> GridLinesVisibilityProperty =
        AvaloniaProperty.Register<DataTable, DataGridGridLinesVisibility>(nameof(GridLinesVisibility), DataGridGridLinesVisibility.Horizontal);
    public static readonly StyledProperty<DataGridSelectionMode> SelectionModeProperty =
        AvaloniaProperty.Register<DataTable, DataGridSelectionMode>(nameof(SelectionMode), DataGridSelectionMode.Extended);
    public static readonly StyledProperty<double> TableMinHeightProperty =
        AvaloniaProperty.Register<DataTable, double>(nameof(TableMinHeight));
    public static readonly StyledProperty<bool> ShowColumnHeadersProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowColumnHeaders), true);
    public static readonly StyledProperty<string> DefaultSortByProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(DefaultSortBy), string.Empty);
    public static readonly StyledProperty<bool> ShowCheckboxColumnProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowCheckboxColumn));
    public static readonly StyledProperty<string> CheckboxBindingProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(CheckboxBinding), "IsSelected");
    public static readonly StyledProperty<string> CheckboxEnabledBindingProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(CheckboxEnabledBinding), string.Empty);
    /// <summary>
    /// A direct property, not a styled one: its value is read through the CheckedCount accessor on
    /// the instance rather than kept in the property store.
    /// </summary>
    public static readonly DirectProperty<DataTable, int> CheckedCountProperty =
        AvaloniaProperty.RegisterDirect<DataTable, int>(nameof(CheckedCount), o => o.CheckedCount);
    public static readonly StyledProperty<bool> ShowSearchBarProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowSearchBar));
    public static readonly StyledProperty<double> SearchBarWidthProperty =
        AvaloniaProperty.Register<DataTable, double>(nameof(SearchBarWidth), 220);
    public static readonly StyledProperty<string> SearchWatermarkProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(SearchWatermark), "Search…");
    /// <summary>
    /// The default binding mode is TwoWay, so a binding that gives no mode also writes typed search
    /// text back to its source.
    /// </summary>
    public static readonly StyledProperty<string> SearchTextProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(SearchText), string.Empty,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<bool> IsSearchingProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(IsSearching));
    public static readonly StyledProperty<bool> ShowColumnToggleProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowColumnToggle), true);
    public static readonly StyledProperty<string> PersistenceKeyProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(PersistenceKey), string.Empty);
    public static readonly StyledProperty<bool> IsEmbeddedInSectionHeaderProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(IsEmbeddedInSectionHeader));
    public static readonly StyledProperty<bool> ShowFooterProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowFooter));
    public static readonly StyledProperty<bool> ShowNavigationProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(ShowNavigation));
    public static readonly StyledProperty<int> SelectedCountProperty =
        AvaloniaProperty.Register<DataTable, int>(nameof(SelectedCount));
    public static readonly StyledProperty<int> TotalCountProperty =
        AvaloniaProperty.Register<DataTable, int>(nameof(TotalCount));
    /// <summary>
    /// -1 means no current row. With CurrentIndex -1 and TotalCount 3, UpdateNavigationButtons
    /// disables Previous (-1 &gt; 0 is false) and enables Next (-1 &lt; 2).
    /// </summary>
    public static readonly StyledProperty<int> CurrentIndexProperty =
        AvaloniaProperty.Register<DataTable, int>(nameof(CurrentIndex), -1);
    public static readonly StyledProperty<StreamGeometry?> EmptyIconProperty =
        AvaloniaProperty.Register<DataTable, StreamGeometry?>(nameof(EmptyIcon));
    public static readonly StyledProperty<string> EmptyTitleProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(EmptyTitle), "No items");
    public static readonly StyledProperty<string?> EmptyDescriptionProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(EmptyDescription));
    public static readonly StyledProperty<NoStateSize> EmptySizeProperty =
        AvaloniaProperty.Register<DataTable, NoStateSize>(nameof(EmptySize), NoStateSize.Medium);
    public static readonly StyledProperty<StreamGeometry?> SearchEmptyIconProperty =
        AvaloniaProperty.Register<DataTable, StreamGeometry?>(nameof(SearchEmptyIcon));
    public static readonly StyledProperty<string?> SearchEmptyTitleProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(SearchEmptyTitle), "No results");
    public static readonly StyledProperty<string?> SearchEmptyDescriptionProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(SearchEmptyDescription), "Nothing matches your search.");
    public static readonly StyledProperty<string?> SearchEmptyButtonTextProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(SearchEmptyButtonText));
    public static readonly StyledProperty<string?> EmptyButtonTextProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(EmptyButtonText));
    public static readonly StyledProperty<StreamGeometry?> EmptyButtonIconProperty =
        AvaloniaProperty.Register<DataTable, StreamGeometry?>(nameof(EmptyButtonIcon));
    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<DataTable, bool>(nameof(IsLoading));
    public static readonly StyledProperty<string> LoadingTextProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(LoadingText), "Loading");
    public static readonly StyledProperty<string?> LoadingDescriptionProperty =
        AvaloniaProperty.Register<DataTable, string?>(nameof(LoadingDescription));
    public static readonly StyledProperty<string> RowIsReadOnlyPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowIsReadOnlyPath), string.Empty);
    public static readonly StyledProperty<string> RowLoadingPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowLoadingPath), string.Empty);
    public static readonly StyledProperty<string> RowAccentPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowAccentPath), string.Empty);
    public static readonly StyledProperty<string> RowRejectedPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowRejectedPath), string.Empty);
    public static readonly StyledProperty<string> RowWarningPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowWarningPath), string.Empty);
    public static readonly StyledProperty<string> RowToolTipPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowToolTipPath), string.Empty);
    public static readonly StyledProperty<string> RowScopePathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowScopePath), string.Empty);
    public static readonly StyledProperty<string> RowAgentPathProperty =
        AvaloniaProperty.Register<DataTable, string>(nameof(RowAgentPath), string.Empty);

    // ── Constanten ──────────────────────────────────────────────────────────

    /// <summary>Kleinste breedte van een kolom tijdens slepen; ook de MinWidth van kolommen zonder eigen minimum.</summary>
    private const double DraggedMinWidth = 32;
    /// <summary>Aantal rijen dat voor de inhoudsbreedte bemonsterd wordt.</summary>
    private const int AutoWidthScanLimit = 200;
    /// <summary>Horizontale padding van een cel rond de tekst.</summary>
    private const double CellHorizontalChrome = 24;
    /// <summary>Extra breedte van een ComboBox (pijl + padding) tijdens het bewerken.</summary>
    private const double ComboEditChrome = 36;
    /// <summary>Bovengrens van de leesbare minimumbreedte van een ster-kolom.</summary>
    private const double StarReadableCap = 240;
    /// <summary>Backing field van <see cref="ScrollBar.Scroll"/>, om de grid via zijn eigen scrollbar te laten scrollen.</summary>
    private static readonly FieldInfo? ScrollEventField =
        typeof(ScrollBar).GetField("Scroll", BindingFlags.Instance | BindingFlags.NonPublic);

    // ── Template-parts ──────────────────────────────────────────────────────

    private DataGrid? _dataGrid;
    /// <summary>
    /// Any of these parts may be absent, so each helper below null-checks the part before touching
    /// it.
    /// </summary>
    private TextBox? _searchTextBox;
    private TextBlock? _selectedCountText;
    private TextBlock? _totalCountText;
    private Button? _columnsButton;
    private Popup? _columnsPopup;
    private Panel? _columnsContent;
    private Border? _outerBorder;
    private Border? _headerBackground;
    private Border? _inlineHeader;
    private Canvas? _rowLoaderOverlay;
    private ScrollViewer? _emptyScroll;
    private NoState? _emptyState;
    private Button? _previousButton;
    private Button? _nextButton;
    private CheckBox? _selectAllCheckBox;
    private object? _gridArea;

    // ── Staat ───────────────────────────────────────────────────────────────

    private readonly AvaloniaList<DataGridColumn> _columns;
    private DataGridTemplateColumn? _checkboxColumn;
    private int _checkedCount;
    /// <summary>
    /// Every check for whether any rows exist reads this field, falling back to ItemsSource when it
    /// is null, so a search that matches nothing is not taken for an empty table.
    /// </summary>
    private IEnumerable? _originalItemsSource;
    /// <summary>
    /// What the grid shows after the search filter. UpdateCounts reports its count as TotalCount,
    /// so during a search the total is the number of matches.
    /// </summary>
    private IEnumerable? _filteredItemsSource;
    private System.Collections.Specialized.INotifyCollectionChanged? _subscribedCollection;
    /// <summary>
    /// A System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
    /// </summary>
    private System.Timers.Timer? _searchTimer;
    private bool _columnRebuildScheduled;
    private bool _isUpdatingSelectAll;
    private bool _restoringSelection;
    private bool _sortSaveScheduled;
    private string? _lastSortedPath;
    private DataGridCollectionView? _sortTrackedView;
    private HashSet<string>? _userShownColumns;
    private readonly HashSet<DataGridColumn> _spaceHidden;
    private readonly HashSet<DataGridColumn> _userPinned;
    /// <summary>
    /// The values are boxed doubles, which is why HeaderMin unpacks them with a pattern. The weak
    /// table holds no strong reference to a column, so a removed column does not stay alive through
    /// it.
    /// </summary>
    private readonly ConditionalWeakTable<DataGridColumn, object> _headerMinMeasured;
    /// <summary>
    /// Read through DeclaredOf. A column with no entry here counts its current Width as its
    /// declared width.
    /// </summary>
    private readonly ConditionalWeakTable<DataGridColumn, DeclaredWidth> _declaredWidths;
    private Dictionary<DataGridColumn, double>? _contentWidths;
    private Dictionary<DataGridColumn, double>? _widthsAtPress;
    private Dictionary<DataGridColumn, DataGridLength>? _pendingWidths;
    private Dictionary<string, double>? _savedWidths;
    /// <summary>Doelbreedtes van de lopende <see cref="ApplyAutoWidths"/>-ronde; <see cref="Distribute"/> en <see cref="Shrink"/> werken erop.</summary>
    private Dictionary<DataGridColumn, double>? _autoTarget;
    private DataGridColumn? _dragColumn;
    private bool _settingWidths;
    private bool _applyingAutoWidths;
    private bool _widthsApplied;
    private bool _adjustingNeighbor;
    private bool _resetStarWidths;
    private bool _starRedistributeScheduled;
    private int _redistributeCount;
    private long _redistributeWindowStart;
    private DataGridColumnHeadersPresenter? _cachedHeadersPresenter;
    private ScrollBar? _cachedWheelScrollBar;
    private DataGrid? _headerMarkGrid;
    private DataGridColumn? _lastCellMarked;
    private DataGridRow? _editingRow;
    private DataTableCellEdit? _cellEdit;
    private List<object>? _fillSelection;
    private object? _collapseTarget;
    private DispatcherTimer? _collapseTimer;
    private TopLevel? _scrollTopLevel;
    private bool _isScrollLoopRunning;
    private double _currentScrollValue;
    private double _targetScrollValue;
    private TimeSpan _lastScrollFrameTime;
    /// <summary>
    /// Each row keeps the source it subscribed to together with the handler it used, so every
    /// handler can later be removed from that same source.
    /// </summary>
    private readonly Dictionary<DataGridRow, List<(INotifyPropertyChanged, PropertyChangedEventHandler)>> _rowClassSubs;
    private readonly Dictionary<DataGridRow, (Border clipper, IDisposable hook)> _rowLoaderBars;
    /// <summary>
    /// These are static and concurrent, so all tables share them. The value is nullable, so a path
    /// that finds no property can be stored as well.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> _pathPropertyCache = new();
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _stringPropertyCache = new();

    /// <summary>
    /// Vult de overige geselecteerde rijen bij een kolom met <see cref="DataTableFillMode.Custom"/>.
    /// </summary>
    public Action<DataTableFillContext>? BulkFillHandler { get; set; }

    /// <summary>True zolang een bulk-fill de geselecteerde rijen bijwerkt.</summary>
    protected bool IsBulkFilling { get; set; }

    // ── Tellers, navigatie en lege staat ────────────────────────────────────

    private void UpdateCounts()
    {
        // Without a grid or a selection list the count falls back to 0.
        SelectedCount = _dataGrid?.SelectedItems?.Count ?? 0;
        // Counts the filtered source, so during a search the total shows matches, not all rows; a
        // null source counts as 0.
        TotalCount = GetItemCount(_filteredItemsSource);
        if (_selectedCountText != null)
            _selectedCountText.Text = $"{SelectedCount} selected";
        if (_totalCountText != null)
            _totalCountText.Text = TotalCount == 1 ? "1 item" : $"{TotalCount} items";
    }

    /// <summary>
    /// Toont de lege staat: laden, geen rijen, of geen zoekresultaten. Anders verborgen.
    /// </summary>
    private void UpdateEmptyState()
    {
        if (_emptyScroll == null || _emptyState == null)
            return;

        // Text made only of spaces is not taken as a search here.
        bool searching = !string.IsNullOrWhiteSpace(SearchText);
        // No rows at all is checked first, so a search over an empty source shows the loading or
        // empty text, never the no-results text.
        if (GetItemCount(_originalItemsSource ?? ItemsSource) == 0)
        {
            // The loading text appears only while the source has no rows; with rows present,
            // IsLoading has no effect here.
            if (IsLoading)
            {
                _emptyState.Icon = null;
                _emptyState.Title = LoadingText;
                _emptyState.Description = LoadingDescription;
                _emptyState.ButtonText = null;
            }
            else
            {
                _emptyState.Icon = EmptyIcon;
                _emptyState.Title = EmptyTitle;
                _emptyState.Description = EmptyDescription;
                _emptyState.ButtonText = EmptyButtonText;
                _emptyState.ButtonIcon = EmptyButtonIcon;
            }
        }
        else if (searching && GetItemCount(_filteredItemsSource) == 0)
        {
            // Without a SearchEmptyIcon, the theme's SearchIcon resource for the current theme
            // variant is used. If that resource is missing or is not a StreamGeometry, no icon is
            // shown.
            _emptyState.Icon = SearchEmptyIcon
                ?? (this.TryFindResource("SearchIcon", ActualThemeVariant, out var icon) ? icon as StreamGeometry : null);
            _emptyState.Title = SearchEmptyTitle;
            _emptyState.Description = SearchEmptyDescription;
            _emptyState.ButtonText = SearchEmptyButtonText;
            _emptyState.ButtonIcon = null;
        }
        else
        {
            // Rows are visible, so the empty state is hidden, and the early return skips the size
            // and visibility setting below.
            _emptyScroll.IsVisible = false;
            return;
        }

        _emptyState.Size = EmptySize;
        _emptyScroll.IsVisible = true;
    }

    private void OnEmptyStateButtonClick(object? sender, RoutedEventArgs e)
    {
        // One button serves both states. If the source has rows, the empty state on view can only
        // be the search one; otherwise it is the plain empty state.
        if (GetItemCount(_originalItemsSource ?? ItemsSource) > 0)
            SearchEmptyButtonClicked?.Invoke(this, EventArgs.Empty);
        else
            EmptyButtonClicked?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateNavigationButtons()
    {
        if (_previousButton != null)
            _previousButton.IsEnabled = CurrentIndex > 0;
        if (_nextButton != null)
            _nextButton.IsEnabled = TotalCount > 0 && CurrentIndex < TotalCount - 1;
    }

    private void OnPreviousButtonClick(object? sender, RoutedEventArgs e) => MoveCurrent(-1);

    private void OnNextButtonClick(object? sender, RoutedEventArgs e) => MoveCurrent(1);

    private void MoveCurrent(int step)
    {
        if (_dataGrid == null || TotalCount == 0)
            return;
        // Steps from the grid's SelectedIndex, not from CurrentIndex, and clamps the result to the
        // rows. With 5 rows: from -1 (nothing selected) either step gives 0, and from 4 a step of
        // +1 stays at 4.
        var index = Math.Clamp(_dataGrid.SelectedIndex + step, 0, TotalCount - 1);
        _dataGrid.SelectedIndex = index;
        // Scrolls after selecting so the new row comes into view; the null column leaves the
        // horizontal position alone.
        if (_dataGrid.SelectedItem is { } item)
            _dataGrid.ScrollIntoView(item, null);
    }

    /// <summary>Zoeken kan alleen als er iets te doorzoeken is, of een zoekopdracht loopt.</summary>
    private void UpdateSearchBarState()
    {
        // Unlike UpdateEmptyState, this check takes whitespace-only text as a search, so the box
        // stays enabled and can still be cleared after the rows are gone.
        bool enabled = GetItemCount(_originalItemsSource ?? ItemsSource) > 0 || !string.IsNullOrEmpty(SearchText);
        if (_searchTextBox != null)
            _searchTextBox.IsEnabled = enabled;
        if (_externalSearchTextBox != null)
            _externalSearchTextBox.IsEnabled = enabled;
    }

    /// <summary>Legt de laadbalk van een rij over die rij, afgesneden onder de kolomkoppen.</summary>
    private void PositionClipper(Control clipper, DataGridRow row)
    {
        if (_rowLoaderOverlay == null)
            return;
        // TranslatePoint gives null when the row and the overlay share no visual root. Rows that
        // are not effectively visible are not placed at all.
        var origin = row.IsEffectivelyVisible ? row.TranslatePoint(default, _rowLoaderOverlay) : null;
        if (origin is not { } p)
        {
            clipper.IsVisible = false;
            return;
        }

        // The top is pushed down to the bottom of the column headers, so the bar never covers
        // them. Example: a row at Y 20 with height 32 and a header bottom of 40 gives top 40,
        // bottom 52 and height 12. A row at Y 0 ends at 32, which is above 40, so its bar is
        // hidden.
        double top = Math.Max(p.Y, GetHeaderBottom());
        double bottom = p.Y + row.Bounds.Height;
        clipper.IsVisible = bottom > top;
        Canvas.SetLeft(clipper, p.X);
        Canvas.SetTop(clipper, top);
        clipper.Width = row.Bounds.Width;
        clipper.Height = Math.Max(0, bottom - top);
    }

    /// <summary>Het item van de rij waarop dubbel geklikt is; niet voor kolomkoppen.</summary>
    private object? GetItemFromDoubleTap(TappedEventArgs e)
    {
        // A double tap inside a column header gives null, even though the header is also inside
        // the grid.
        if (e.Source is not Visual source || source.FindAncestorOfType<DataGridColumnHeader>(true) != null)
            return null;
        return source.FindAncestorOfType<DataGridRow>(true)?.DataContext;
    }

    private void ToggleItemChecked(object item)
    {
        // Items whose checkbox is disabled are left as they are.
        if (!IsItemCheckEnabled(item))
            return;
        var binding = CheckboxBinding;
        SetItemChecked(item, binding, !IsItemChecked(item, binding));
        // Het vinkje van een rij zonder change-notificatie volgt pas na het herladen.
        if (item is not INotifyPropertyChanged && _dataGrid != null)
        {
            // Setting the grid's source to null and back to the same source makes it build its
            // rows again, so they read the new value. The check-changed handling is then run
            // directly for this item.
            var reloaded = _dataGrid.ItemsSource;
            _dataGrid.ItemsSource = null;
            _dataGrid.ItemsSource = reloaded;
            OnItemCheckBoxChanged(item);
        }
    }

    /// <summary>
    /// An ICollection is counted by its Count. Any other sequence is walked in full, and several
    /// callers count the same source more than once per update.
    /// </summary>
    private static int GetItemCount(IEnumerable? items)
    {
        if (items == null)
            return 0;
        if (items is ICollection collection)
            return collection.Count;
        int count = 0;
        foreach (var _ in items)
            count++;
        return count;
    }

    // ── Kolombreedtes ───────────────────────────────────────────────────────

    /// <summary>Breedte die een kolom nodig heeft: de bewaarde breedte, anders de gemeten inhoud.</summary>
    private double GetContentWidth(DataGridColumn c)
    {
        // A saved width is returned as it is, with no floor, unlike LockedWidth. With no saved
        // width, a header minimum of 80 and a measured width of 120 give 120; an unmeasured column
        // gives 80.
        if (LoadSavedWidths().TryGetValue(GetColumnPersistKey(c), out var saved))
            return saved;
        return Math.Max(HeaderMin(c), MeasuredWidth(c) ?? 0);
    }

    /// <summary>
    /// The larger of the column's AutoFloor and its measured header width; a header that was never
    /// measured adds nothing.
    /// </summary>
    private double HeaderMin(DataGridColumn c) =>
        Math.Max(AutoFloor(c), _headerMinMeasured.TryGetValue(c, out var m) && m is double d ? d : 0);

    private double? MeasuredWidth(DataGridColumn c) =>
        _contentWidths != null && _contentWidths.TryGetValue(c, out var w) ? w : null;

    private DataGridLength DeclaredOf(DataGridColumn c) =>
        _declaredWidths.TryGetValue(c, out var dw) ? dw.Width : c.Width;

    private static bool IsStar(DataGridColumn c) => c.Width.IsStar;

    /// <summary>Vast: de gebruiker heeft de breedte bewaard, of de kolom declareert pixels.</summary>
    private bool IsLocked(DataGridColumn c) =>
        LoadSavedWidths().ContainsKey(GetColumnPersistKey(c)) || DeclaredOf(c).IsAbsolute;

    private bool IsGrowable(DataGridColumn c) => !IsLocked(c);

    private static bool IsResizable(DataGridColumn c) => c.CanUserResize;

    private static bool IsHidable(DataGridColumn c) => c is DataTableColumn { AutoHidePriority: > 0 };

    /// <summary>
    /// Every column that is not locked is a fill column, so fill and growable mean the same set.
    /// </summary>
    private bool IsFillColumn(DataGridColumn c) => IsGrowable(c);

    private double LockedWidth(DataGridColumn c)
    {
        // A saved width is raised to at least AutoFloor. Otherwise the declared Value is used,
        // which is a pixel width when the declared width is absolute.
        if (LoadSavedWidths().TryGetValue(GetColumnPersistKey(c), out var saved))
            return Math.Max(saved, AutoFloor(c));
        return DeclaredOf(c).Value;
    }

    private double StarMinWidth(DataGridColumn c) => ReadableMinOf(c, HeaderMin(c));

    /// <summary>
    /// The measured width, or the width the column has now when it was never measured, but never
    /// less than the header minimum.
    /// </summary>
    private double NaturalWidth(DataGridColumn c) => Math.Max(HeaderMin(c), MeasuredWidth(c) ?? c.ActualWidth);

    /// <summary>
    /// How far a column's target is above its floor: a target of 150 with a floor of 60 gives 90.
    /// Outside a round, or for a column with no target, it is 0.
    /// </summary>
    private double ShrinkCapacity(DataGridColumn c) =>
        _autoTarget != null && _autoTarget.TryGetValue(c, out var w) ? Math.Max(0, w - AutoFloor(c)) : 0;

    /// <summary>
    /// A 2* column weighs 2; any column that is not star weighs 1.
    /// </summary>
    private double StarWeight(DataGridColumn c) => DeclaredOf(c) is { IsStar: true } d ? d.Value : 1;

    /// <summary>
    /// Extra width goes out in proportion to natural width, so a wider column grows more.
    /// </summary>
    private double GrowWeight(DataGridColumn c) => NaturalWidth(c);

    /// <summary>
    /// Outside a round the weight is 1. During a round a column with no target gets the default 0,
    /// since GetValueOrDefault on a double returns 0.
    /// </summary>
    private double VisibleWeight(DataGridColumn c) => _autoTarget?.GetValueOrDefault(c) ?? 1;

    /// <summary>
    /// Weighting by remaining capacity makes all columns reach their floors at the same point
    /// instead of one hitting its floor first.
    /// </summary>
    private double ShrinkWeight(DataGridColumn c) => ShrinkCapacity(c);

    /// <summary>Verdeelt <paramref name="amount"/> extra breedte naar gewicht over de kolommen.</summary>
    private void Distribute(List<DataGridColumn> columns, Func<DataGridColumn, double> weight, double amount)
    {
        // Nothing is added outside a round, with no columns, or for an amount of zero or less.
        // Each column passed in must already have a target, since the indexer below throws for a
        // missing key.
        if (_autoTarget == null || columns.Count == 0 || amount <= 0)
            return;
        double total = columns.Sum(weight);
        foreach (var c in columns)
            _autoTarget[c] += total > 0 ? amount * weight(c) / total : amount / columns.Count;
    }

    /// <summary>
    /// Haalt <paramref name="amount"/> breedte naar gewicht van de kolommen af, niet onder hun
    /// minimum. Geeft terug wat niet meer af kon.
    /// </summary>
    private double Shrink(List<DataGridColumn> columns, Func<DataGridColumn, double> weight, double amount)
    {
        // Outside a round nothing can be taken, so the full amount is handed back.
        if (_autoTarget == null)
            return amount;
        var open = columns.Where(c => ShrinkCapacity(c) > 0).ToList();
        // One pass may hit some columns' capacity and leave a rest, so the pass repeats over the
        // columns that still have room. Example with equal weights: amount 100, A with capacity
        // 20, B with 200. Pass one cuts 20 from A and 50 from B, leaving 30; pass two takes the 30
        // from B. A rest under half a pixel ends the loop.
        while (amount > 0.5 && open.Count > 0)
        {
            double total = open.Sum(weight);
            double taken = 0;
            foreach (var c in open)
            {
                double share = total > 0 ? amount * weight(c) / total : amount / open.Count;
                double cut = Math.Min(share, ShrinkCapacity(c));
                _autoTarget[c] -= cut;
                taken += cut;
            }
            amount -= taken;
            open = open.Where(c => ShrinkCapacity(c) > 0).ToList();
            // Stops when a pass takes almost nothing, so the loop always ends.
            if (taken < 0.01)
                break;
        }
        // Hands back what could not be cut, never below 0, so the caller can tell the columns are
        // at their floors.
        return Math.Max(0, amount);
    }
}

/// <summary>Hoe een bewerkte cel de overige geselecteerde rijen vult.</summary>
public enum DataTableFillMode
{
    /// <summary>Geen eigen keuze: de tabel vult met dezelfde waarde (een tekstreeks telt door), bij één-rij-selectie niet.</summary>
    None,
    /// <summary>Doortellen vanaf de bewerkte waarde met de FillStep van de kolom.</summary>
    Auto,
    /// <summary>Dezelfde waarde in elke geselecteerde rij.</summary>
    Same,
    /// <summary>De tabel laat het vullen over aan <see cref="DataTable.BulkFillHandler"/>.</summary>
    Custom
}

/// <summary>Status van een cel, bepaalt de tekstkleur.</summary>
public enum CellState
{
    None,
    Ok,
    Warning,
    Error,
    Info
}

/// <summary>Gegevens bij het aan- of uitvinken van rijen in een <see cref="DataTable"/>.</summary>
public class CheckedChangedEventArgs : EventArgs
{
    public CheckedChangedEventArgs(int checkedCount, int totalCount, IEnumerable<object> checkedItems)
    {
        CheckedCount = checkedCount;
        TotalCount = totalCount;
        CheckedItems = checkedItems;
    }

    public int CheckedCount { get; }
    public int TotalCount { get; }
    public IEnumerable<object> CheckedItems { get; }
}
