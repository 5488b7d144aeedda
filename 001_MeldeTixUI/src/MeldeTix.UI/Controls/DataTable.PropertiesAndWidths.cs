/*
 * Handles the DataTable's property changes, items-source wiring and default sorting, search
 * debouncing, header visibility, and the automatic spreading of column widths. A change of
 * ItemsSource runs OnItemsSourceChanged, which calls SyncItemsSource. That may wrap the source in
 * a sorted DataGridCollectionView and then re-hooks the collection-change handlers. Width work is
 * posted at Loaded priority through InvalidateAutoWidths, which leads to UpdateColumnMaxWidths,
 * EnsureHeaderMinWidths and ApplyAutoWidths. These share the cached fields _contentWidths,
 * _widthsApplied, _pendingWidths and _autoTarget. _originalItemsSource and _filteredItemsSource
 * are kept in step with whatever the grid actually shows.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Advanced data table.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    #region Search Timer
    // System.Timers AutoReset=false stopt na Elapsed, 300ms tussen laatste toetsaanslag en filter.
    private void EnsureSearchTimer()
    {
        // The timer is created once and reused by later calls. No SynchronizingObject is set, so
        // Elapsed is raised on a thread-pool thread rather than the UI thread.
        if (_searchTimer != null)
            return;

        // Interval of 300 ms. Together with AutoReset false, each Start yields at most one
        // Elapsed.
        _searchTimer = new System.Timers.Timer(300);
        _searchTimer.Elapsed += OnSearchTimerElapsed;
        _searchTimer.AutoReset = false;
    }

    protected void RestartSearchTimer()
    {
        EnsureSearchTimer();
        // Stopping before starting restarts the countdown, so filtering waits 300 ms after the
        // last call. Example: calls at 0, 100 and 250 ms give a single Elapsed at about 550 ms.
        _searchTimer!.Stop();
        _searchTimer.Start();
    }

    #endregion

    #region AvaloniaProperty Change Handler

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call comes first so Avalonia's own handling of the property runs before this
        // class reacts.
        base.OnPropertyChanged(change);

        if (change.Property == ItemsSourceProperty)
        {
            OnItemsSourceChanged();

            // The old collection must be unhooked, or it would keep triggering width invalidation
            // after the table has moved on to a new source.
            if (change.OldValue is INotifyCollectionChanged oldAuto)
                oldAuto.CollectionChanged -= OnItemsForAutoWidthChanged;
            if (change.NewValue is INotifyCollectionChanged newAuto)
                newAuto.CollectionChanged += OnItemsForAutoWidthChanged;
            // Drops cached content widths, because they were measured against the previous items.
            InvalidateAutoWidths();
            return;
        }

        if (change.Property == EmptySizeProperty)
        {
            UpdateInlineEmptyHook();
            return;
        }

        if (change.Property == IsLoadingProperty)
        {
            UpdateEmptyState();
            return;
        }

        if (change.Property == EmptyButtonTextProperty  ||
            change.Property == EmptyButtonIconProperty  ||
            change.Property == EmptyTitleProperty       ||
            change.Property == EmptyDescriptionProperty ||
            change.Property == EmptyIconProperty        ||
            change.Property == SearchEmptyTitleProperty ||
            change.Property == SearchEmptyDescriptionProperty ||
            change.Property == SearchEmptyIconProperty)
        {
            // Re-render wanneer een inhoudelijke parameter van de empty-state veranderd wordt.
            UpdateEmptyState();
            return;
        }

        if (change.Property == ShowColumnHeadersProperty)
        {
            UpdateHeadersVisibility();
            return;
        }

        if (change.Property == ShowCheckboxColumnProperty)
        {
            // The checkbox column is rebuilt on every toggle. Widths are invalidated only once the
            // template has produced the grid.
            UpdateCheckboxColumn();
            // Checkbox-kolom toggelen moet auto-widths invalideren.
            if (_dataGrid != null)
                InvalidateAutoWidths();
            return;
        }

        if (change.Property == CheckboxBindingProperty ||
            change.Property == CheckboxEnabledBindingProperty)
        {
            UpdateCheckboxColumn();
            return;
        }

        if (change.Property == SearchTextProperty)
        {
            // SearchText changes that arrive before the template is applied are ignored here.
            if (_dataGrid != null)
            {
                string current = _searchTextBox?.Text ?? string.Empty;
                // Filtering runs from here only when embedded in a section header, when no search
                // box exists, or when the box text differs ordinally from SearchText. For example,
                // "abc" and "ABC" count as different.
                if (IsEmbeddedInSectionHeader || _searchTextBox == null || !string.Equals(current, SearchText, StringComparison.Ordinal))
                {
                    // Lege input → synchroon filter wissen; anders debounced via de search-timer.
                    if (string.IsNullOrWhiteSpace(SearchText))
                    {
                        // Any pending debounce is cancelled so that a delayed filter for older
                        // text cannot run after the clear.
                        _searchTimer?.Stop();
                        IsSearching = false;
                        ApplyFilter(string.Empty);
                    }
                    else
                    {
                        // Non-blank text sets IsSearching right away, while the actual filter
                        // waits for the timer.
                        IsSearching = true;
                        RestartSearchTimer();
                    }
                }
            }
        }
        else if (change.Property == ShowColumnToggleProperty)
        {
            if (_dataGrid != null)
            {
                if (ShowColumnToggle)
                {
                    // The built-in popup menu is filled only when both its button and popup parts
                    // exist. The external content host is filled independently, so both can be
                    // populated in one pass.
                    if (_columnsButton != null && _columnsPopup != null)
                    {
                        PopulateColumnToggleMenu(null);
                        SetupColumnsMenuTracking();
                    }

                    if (_externalColumnsContent != null)
                    {
                        PopulateColumnToggleMenu(_externalColumnsContent);
                    }
                }
                else
                {
                    // Turning the toggle off empties both menu hosts instead of hiding them.
                    _columnsContent?.Children.Clear();
                    _externalColumnsContent?.Children.Clear();
                }
            }
        }
        else if (change.Property == IsReadOnlyProperty)
        {
            if (_dataGrid != null)
            {
                // Before the template is applied, IsReadOnly is not pushed from this handler.
                _dataGrid.IsReadOnly = IsReadOnly;
            }
        }
        else if (change.Property == IsEmbeddedInSectionHeaderProperty)
        {
            ApplyEmbeddedStyling();
        }
    }

    /// <summary>
    /// Acts only when IsEmbeddedInSectionHeader is true. It removes borders, corner rounding and
    /// the outer background.
    /// </summary>
    private void ApplyEmbeddedStyling()
    {
        if (!IsEmbeddedInSectionHeader) return;

        // Visual-tree: zoek DataGrid + outerBorder en verwijder rand-chrome.
        if (_dataGrid != null)
        {
            _dataGrid.BorderThickness = new Thickness(0);
            // Defer visual-updates naar Loaded om template-children tijd te geven.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var gridBorder = _dataGrid.GetVisualDescendants().OfType<Avalonia.Controls.Border>().FirstOrDefault();
                if (gridBorder != null)
                {
                    gridBorder.CornerRadius = new CornerRadius(0);
                    gridBorder.BorderThickness = new Thickness(0);
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
        if (_outerBorder != null)
        {
            _outerBorder.BorderThickness = new Thickness(0);
            _outerBorder.CornerRadius = new CornerRadius(0);
            _outerBorder.Background = null;
        }
    }

    #endregion

    #region Source Tracking + Default Sort

    /// <summary>
    /// SyncItemsSource runs first so that the counts, empty state, navigation and search bar read
    /// the new source.
    /// </summary>
    protected virtual void OnItemsSourceChanged()
    {
        SyncItemsSource();
        UpdateCounts();
        UpdateCheckedCount();
        UpdateEmptyState();
        UpdateNavigationButtons();
        UpdateSearchBarState();
    }

    /// <summary>
    /// DataGrid.ItemsSource + default-sort + column-sort-rule-wiring + SyncCollectionChangedSubscription.
    /// </summary>
    protected virtual void SyncItemsSource()
    {
        // Both fields are reset to the raw source. ApplyDefaultSort may replace them with a sorted
        // view.
        _originalItemsSource = ItemsSource;
        _filteredItemsSource = ItemsSource;

        if (_dataGrid != null)
        {
            _dataGrid.ItemsSource = ItemsSource;
            // Index -1 clears any selection left over from the previous source.
            _dataGrid.SelectedIndex = -1;
        }

        ApplyDefaultSort();
        ApplyColumnSortRules();

        SyncCollectionChangedSubscription();
    }

    /// <summary>
    /// Idempotent (un)subscribe van de CollectionChanged-hook op de
    /// huidige ItemsSource, wanneer die INotifyCollectionChanged implementeert.
    /// </summary>
    protected void SyncCollectionChangedSubscription()
    {
        // A source that does not raise change notifications yields null, which still unsubscribes
        // the previously hooked collection.
        var incc = ItemsSource as INotifyCollectionChanged;

        // Returning when it is the same instance keeps the handler from being attached twice.
        if (ReferenceEquals(_subscribedCollection, incc))
            return;

        if (_subscribedCollection != null)
            _subscribedCollection.CollectionChanged -= OnItemsSourceCollectionChanged;

        _subscribedCollection = incc;
        if (incc != null)
            incc.CollectionChanged += OnItemsSourceCollectionChanged;
    }

    protected virtual void ApplyDefaultSort()
    {
        if (_dataGrid == null || ItemsSource == null)
            return;

        // With no parsed sort specs, the grid keeps the raw source and no view is created.
        var originalSorts = SortSpec.Parse(EffectiveSortBy);
        if (originalSorts.Count == 0)
            return;

        var view = new DataGridCollectionView(ItemsSource);
        foreach (var s in originalSorts)
        {
            DataGridSortDescription desc;
            // A rule named in the spec takes precedence. Otherwise the rule comes from the first
            // column whose BindingPath matches.
            var rule = s.SortRule ?? GetColumnSortRule(s.PropertyName);

            // PropertyValueComparer for name-based comparers
            var comparer = SortingService.Instance.Get(rule);
            // A registered comparer gives a comparer-based description that always starts
            // ascending. Otherwise a path-based description carrying the spec's direction is used.
            if (comparer != null)
            {
                desc = DataGridSortDescription.FromComparer(
                    new PropertyValueComparer(s.PropertyName, comparer),
                    ListSortDirection.Ascending);
            }
            else
            {
                desc = DataGridSortDescription.FromPath(
                    s.PropertyName, s.Direction, (CultureInfo)null!);
            }

            // Comparer-based descriptions must be flipped for descending specs. Example: a "Name"
            // spec marked descending with a rule starts ascending and is switched here, while a
            // path-based one already descends and is left alone.
            if (s.Direction == ListSortDirection.Descending
                && desc.Direction != ListSortDirection.Descending)
            {
                desc = desc.SwitchSortDirection();
            }

            view.SortDescriptions.Add(desc);
        }

        _dataGrid.ItemsSource = view;
        // Re-sync filtered source na sort-swap, anders reset latere ApplyFilter() naar ruwe ItemsSource.
        _filteredItemsSource = _originalItemsSource = view;
        TrackSortChanges(view);
    }

    protected virtual void ApplyColumnSortRules()
    {
        if (_dataGrid == null)
            return;

        // Columns without a SortMemberPath inherit their BindingPath, so they become sortable.
        foreach (var column in _dataGrid.Columns)
        {
            // Een templatekolom heeft geen binding waarop de grid kan sorteren.
            if (column is DataTableColumn { SortMemberPath: null or "" } bc && !string.IsNullOrEmpty(bc.BindingPath))
                bc.SortMemberPath = bc.BindingPath;
            // Only columns with a non-empty SortRule that SortingService resolves to an
            // IComparer<object>, and that have a BindingPath, get a custom comparer. The others
            // keep the grid's default comparison.
            if (column is DataTableColumn tc
                && !string.IsNullOrEmpty(tc.SortRule)
                && SortingService.Instance.Get(tc.SortRule) is IComparer<object> cmp
                && !string.IsNullOrEmpty(tc.BindingPath))
            {
                column.CustomSortComparer = new PropertyValueComparer(tc.BindingPath, cmp);
            }
        }
    }

    protected virtual string? GetColumnSortRule(string bindingPath)
    {
        // The first column whose binding path matches ordinally and case-sensitively wins. Returns
        // null when none match or when the column has no rule.
        foreach (var col in _columns)
        {
            if (col is DataTableColumn dtCol
                && string.Equals(dtCol.BindingPath, bindingPath, StringComparison.Ordinal))
            {
                return dtCol.SortRule;
            }
        }
        return null;
    }

    protected virtual void OnItemsSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Each collection change re-runs the filter while SearchText is non-empty. Otherwise the
        // filtered source falls back to the original, possibly sorted, source.
        if (!string.IsNullOrEmpty(SearchText))
        {
            ApplyFilter(SearchText);
        }
        else
        {
            _filteredItemsSource = _originalItemsSource;
        }

        UpdateCounts();
        UpdateCheckedCount();
        UpdateEmptyState();
        UpdateNavigationButtons();
        UpdateSearchBarState();
    }

    #endregion

    #region Column Width Management

    protected virtual void UpdateHeadersVisibility()
    {
        if (_dataGrid == null)
            return;

        // Headers are either column headers only or none at all; row headers are never shown.
        _dataGrid.HeadersVisibility = ShowColumnHeaders ? DataGridHeadersVisibility.Column : DataGridHeadersVisibility.None;
        UpdateHeaderBorder();
    }

    protected void UpdateHeaderBorder()
    {
        if (_headerBackground == null)
            return;

        if (ShowColumnHeaders)
        {
            // Binding to the dynamic resource lets the bottom border follow theme resource
            // changes. When hidden, a plain zero thickness is set instead.
            _headerBackground.Bind(
                Border.BorderThicknessProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BorderThicknessBottom"));
        }
        else
        {
            _headerBackground.BorderThickness = new Thickness(0);
        }
    }

    protected void UpdateColumnMaxWidths()
    {
        // Any exception in this pass is caught and discarded, so a failed width pass never
        // propagates into layout or the dispatcher.
        try
        {
            if (_dataGrid == null || _dataGrid.Columns.Count == 0)
                return;
            // Header minimums are measured before auto widths are computed.
            EnsureHeaderMinWidths();
            ApplyAutoWidths();

            // Before the first layout the grid width is zero, so nothing further happens until a
            // later pass.
            double available = _dataGrid.Bounds.Width;
            if (available <= 0 || double.IsInfinity(available) || double.IsNaN(available))
                return;
            // 18 px is reserved for the vertical scrollbar.
            available -= 18; // vertical scrollbar width

            double totalMin = 0;
            foreach (var col in _dataGrid.Columns)
            {
                if (!col.IsVisible) continue;
                double colMin = col.MinWidth > 0 && !double.IsInfinity(col.MinWidth) ? col.MinWidth : 50;
                totalMin += colMin;
            }

            // Every column's MaxWidth is reset to unbounded, including hidden ones.
            foreach (var c in _dataGrid.Columns)
            {
                c.MaxWidth = double.PositiveInfinity;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Meet per kolom de header-tekst met het font van de header-TextBlock en legt
    /// de minimale header-breedte (tekst + padding) vast.
    /// </summary>
    private void EnsureHeaderMinWidths()
    {
        if (_dataGrid == null)
            return;

        // Header visuals are matched to columns by reference equality between column Header and
        // header Content. Each column is measured once, because results are kept in
        // _headerMinMeasured.
        foreach (var header in _dataGrid.GetVisualDescendants().OfType<DataGridColumnHeader>())
        {
            var col = _dataGrid.Columns.FirstOrDefault(c =>
                c.Header != null && ReferenceEquals(c.Header, header.Content));
            if (col == null) continue;
            if (_headerMinMeasured.TryGetValue(col, out _)) continue;

            // headerText komt uit DataTableColumn.HeaderText — expliciete string,
            // anders de header als string.
            var measureText = MeasurableHeaderText(col);
            // Columns whose header text is null or whitespace get no measured minimum.
            if (string.IsNullOrWhiteSpace(measureText))
                continue;

            var header_tb = header.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
            if (header_tb is null) continue;

            // A detached TextBlock using the header's font settings measures the text width
            // without touching the visible header.
            var measure = new TextBlock
            {
                Text = measureText,
                FontFamily = header_tb.FontFamily,
                FontSize = header_tb.FontSize,
                FontWeight = header_tb.FontWeight,
                FontStyle = header_tb.FontStyle
            };
            measure.Measure(Size.Infinity);

            // Example: text 73.4 wide plus padding 8 + 8 plus 2 gives 91.4, which rounds up to 92.
            double headerMin = Math.Ceiling(
                measure.DesiredSize.Width
                + header.Padding.Left
                + header.Padding.Right
                + 2);                       // 2px rounding-buffer
            {
                _headerMinMeasured.AddOrUpdate(col, headerMin);
            }
        }
    }

    private static string? MeasurableHeaderText(DataGridColumn col)
    {
        // An explicit HeaderText wins. A non-string header yields null, which
        // EnsureHeaderMinWidths then skips.
        if (col is DataTableColumn dt && dt.HeaderText != null) return dt.HeaderText;
        return col.Header as string;
    }

    // ============================================================
    // SETTINGS-PERSISTENCE + AUTO-WIDTHS
    // ============================================================

    private string? GetWidthStateKey()
    {
        var pk = PersistenceKey;
        // A blank PersistenceKey means no key, so width persistence is off for this table.
        return string.IsNullOrWhiteSpace(pk) ? null : $"DataTable.{pk}.ColumnWidths";
    }

    /// <summary>
    /// The result is cached in _savedWidths on first call. It is empty when RememberTableLayout is
    /// off, when there is no key, or when nothing was stored under the key.
    /// </summary>
    private Dictionary<string, double> LoadSavedWidths() =>
        _savedWidths ??= PreferencesService.Preferences.RememberTableLayout
            && GetWidthStateKey() is { } key
            ? PreferencesService.Preferences.Get<Dictionary<string, double>>(key) ?? []
            : [];

    /// <summary>
    /// Markeer widths dirty en plan een nieuwe recompute in op Loaded-prioriteit.
    /// </summary>
    private void InvalidateAutoWidths()
    {
        // A null cache forces MeasureContentWidths on the next pass. A false _widthsApplied routes
        // that pass through ApplyPendingWidths again.
        _contentWidths = null;
        _widthsApplied = false;
        // Authoritative ActualWidth pas in Loaded beschikbaar.
        Avalonia.Threading.Dispatcher.UIThread.Post(UpdateColumnMaxWidths, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Kolom-floor: expliciete MinWidth overschrijft de vaste 50.
    /// </summary>
    private static double AutoFloor(DataGridColumn c) =>
        !HasOwnMinWidth(c) ? 50 : c.MinWidth;

    private static bool HasOwnMinWidth(DataGridColumn c) =>
        c.MinWidth > DraggedMinWidth && !double.IsInfinity(c.MinWidth);

    /// <summary>
    /// Verdeelt de beschikbare breedte (_dataGrid.Bounds.Width) over de zichtbare kolommen.
    /// _contentWidths-cache wordt gecleared via InvalidateAutoWidths().
    /// </summary>
    private void ApplyAutoWidths()
    {
        // Skips re-entry while this method is writing widths itself, and skips while
        // _widthsAtPress is set.
        if (_dataGrid == null || _applyingAutoWidths || _widthsAtPress != null)
            return;

        // Border thickness is subtracted so columns fill only the grid's inner width.
        double available = _dataGrid.Bounds.Width - _dataGrid.BorderThickness.Left - _dataGrid.BorderThickness.Right;
        if (available <= 0 || double.IsNaN(available) || double.IsInfinity(available))
            return;

        // When ApplyAutoHide returns true, this pass ends without assigning widths.
        if (ApplyAutoHide(available)) return;

        var visible = _columns.Where(c => c.IsVisible).ToList();
        if (visible.Count == 0) return;

        // Grid columns outside the visible list that still have real width consume space. Each is
        // counted at the larger of its actual and its absolute declared width.
        available -= _dataGrid.Columns.Where(c => !visible.Contains(c) && c.ActualWidth > DraggedMinWidth).Sum(c =>
            Math.Max(c.ActualWidth, c.Width.IsAbsolute ? c.Width.Value : 0));
        if (available <= 0)
        {
            return;
        }

        // If any visible column is declared star-sized, the whole distribution is left to the
        // grid.
        if (visible.Any(c => IsStarColumn(c))) return;

        // Content is measured once per invalidation. A null result aborts the pass.
        if (_contentWidths == null)
            _contentWidths = MeasureContentWidths(visible);
        if (_contentWidths == null)
            return;

        var saved = LoadSavedWidths();
        var want = new Dictionary<DataGridColumn, double>();
        foreach (var c in visible)
        {
            // Each column starts at its locked width, its star minimum, or its natural width,
            // checked in that order.
            want[c] = IsLocked(c) ? LockedWidth(c)
                : IsStar(c) ? StarMinWidth(c)
                : NaturalWidth(c);
        }
        var target = _autoTarget = new Dictionary<DataGridColumn, double>(want);
        double remaining = available - want.Values.Sum();

        var growable = visible.Where(c => IsGrowable(c)).ToList();

        if (remaining > 0)
        {
            // Spare space goes to growable star columns first, then to any growable columns, and
            // otherwise to every visible column.
            var starable = growable.Where(c => IsStar(c)).ToList();
            if (starable.Count > 0)
                Distribute(starable, a => StarWeight(a), remaining);
            else if (growable.Count > 0)
                Distribute(growable, a => GrowWeight(a), remaining);
            else
                Distribute(visible, a => VisibleWeight(a), remaining);
        }
        else if (remaining < 0)
        {
            // An overflow first shrinks growable columns toward their star minimum. Whatever
            // Shrink returns feeds the resizable pass and then the hidable pass. That only happens
            // when their combined capacity covers it; otherwise the overflow stays and the
            // horizontal scrollbar handles it.
            double over = Shrink(growable, a => StarMinWidth(a), -remaining);

            var resizable = growable.Where(c => IsResizable(c)).ToList();
            var hidable = growable.Where(c => IsHidable(c)).ToList();
            if (over > 0 && resizable.Concat(hidable).Sum(c => ShrinkCapacity(c)) >= over)
            {
                Shrink(hidable, a => ShrinkWeight(a), Shrink(resizable, a => ShrinkWeight(a), over));
            }
        }
        // Widths are floored, and the pixels lost to flooring go to the last fill column, or else
        // the last visible column by display order. Example: 600 available with 199.6, 199.7 and
        // 200.4 floors to 598, so 2 px go to that column because 2 < 4.
        foreach (var c in visible) target[c] = Math.Floor(target[c]);
        double rounding_remain = Math.Floor(available - target.Values.Sum());

        if (rounding_remain > 0 && rounding_remain < visible.Count + 1)
        {
            var last = visible.Where(c => IsFillColumn(c)).OrderBy(c => c.DisplayIndex)
                            .LastOrDefault()
                    ?? visible.OrderBy(c => c.DisplayIndex).Last();
            target[last] += rounding_remain;
        }

        // The scrollbar turns to Auto only when the widths exceed the available space by more than
        // 1 px.
        var visibility = target.Values.Sum() > available + 1
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;

        if (_dataGrid.HorizontalScrollBarVisibility != visibility)
            _dataGrid.HorizontalScrollBarVisibility = visibility;

        // While widths are pending, only the pending set is replaced; applying it is left to the
        // pending path.
        if (_pendingWidths != null)
        {
            _pendingWidths = target.ToDictionary(kv => kv.Key, kv => new DataGridLength(kv.Value));
            return;
        }
        else if (_widthsApplied)
        {
            // The guard flag blocks re-entry caused by the width writes. Columns already within
            // 0.5 px of their target are not touched.
            _applyingAutoWidths = true;
            try
            {
                foreach (var (col, w) in target)
                {
                    if (Math.Abs(col.ActualWidth - w) > 0.5)
                        col.Width = new DataGridLength(w);
                }
            }
            finally { _applyingAutoWidths = false; }
            return;
        }
        // The first pass after an invalidation hands all targets to ApplyPendingWidths instead of
        // writing them directly.
        _widthsApplied = true;
        ApplyPendingWidths(target.ToDictionary(kv => kv.Key, kv => new DataGridLength(kv.Value)));
    }

    private bool IsStarColumn(DataGridColumn c)
    {
        // The declared width is preferred because the auto pass overwrites the current Width. A
        // column declared star-sized still counts as star.
        var dw = _declaredWidths.TryGetValue(c, out var dp) ? dp.Width : c.Width;
        return dw.IsStar;
    }

    /// <summary>
    /// Uses the measured content width, or else an absolute declared width; a non-absolute declared
    /// width returns headerMin alone. Content is capped at StarReadableCap but never drops below
    /// headerMin. Example: header 80, content 400 and a cap of 250 give 250.
    /// </summary>
    private double ReadableMinOf(DataGridColumn c, double headerMin)
    {
        double width;
        if (_contentWidths != null && _contentWidths.TryGetValue(c, out var measured))
        {
            width = measured;
        }
        else
        {
            var declared = _declaredWidths.TryGetValue(c, out var dp) ? dp.Width : c.Width;
            if (!declared.IsAbsolute)
                return headerMin;
            width = declared.Value;
        }
        return Math.Max(headerMin, Math.Min(width, StarReadableCap));
    }

    #endregion
}
