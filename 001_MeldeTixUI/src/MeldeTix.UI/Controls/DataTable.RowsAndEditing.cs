using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Core;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Tracking;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace MeldeTix.UI.Controls;

public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    /// <summary>
    /// Handlers stay attached until UnhookRowClassHandlers runs for this row. Each call adds
    /// another handler to the row's list.
    /// </summary>
    private void HookRowProperty(DataGridRow row, string path, Action<DataGridRow, object, string> apply)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        var dc = row.DataContext;
        if (dc is null)
            return;
        // Initial read/apply writes.
        apply(row, dc, path);
        if (dc is INotifyPropertyChanged n)
        {
            PropertyChangedEventHandler handler = (_, pc) =>
            {
                if (pc.PropertyName != path) return;
                // Property changes raised off the UI thread are posted back before touching the
                // row.
                if (Dispatcher.UIThread.CheckAccess()) apply(row, dc, path);
                else Dispatcher.UIThread.Post(() => apply(row, dc, path));
            };
            n.PropertyChanged += handler;
            if (!_rowClassSubs.TryGetValue(row, out var list))
                _rowClassSubs[row] = list = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
            list.Add((n, handler));
        }
    }

    private void UnhookRowClassHandlers(DataGridRow row)
    {
        if (_rowClassSubs.TryGetValue(row, out var list))
        {
            foreach (var (n, h) in list) n.PropertyChanged -= h;
            _rowClassSubs.Remove(row);
        }
    }

    // Process-wide cache of reflected PropertyInfo lookups, keyed by (type, property name),
    // so reflection on the scroll path only costs the first hit per type-property pair.
    internal static PropertyInfo? GetCachedProperty(Type type, string name)
    {
        // A missing property is cached as null too, so failed lookups also cost reflection only
        // once.
        return _pathPropertyCache.GetOrAdd((type, name), static k => k.Item1.GetProperty(k.Item2));
    }

    protected static PropertyInfo[] GetCachedStringProperties(Type type)
    {
        // Only readable, non-indexed string properties are returned, excluding those
        // DataTablePasswordColumn.IsSecret flags.
        return _stringPropertyCache.GetOrAdd(type, static t => t.GetProperties()
            .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(p => !DataTablePasswordColumn.IsSecret(p))
            .ToArray());
    }

    private void HookRowToolTip(DataGridRow row, string path)
        => HookRowProperty(row, path, ApplyRowToolTip);

    private void ApplyRowToolTip(DataGridRow row, object item, string path)
    {
        var p = GetCachedProperty(item.GetType(), path);
        if (p is null) return;
        var v = p.GetValue(item) as string;
        // A blank value removes the tooltip instead of showing an empty one.
        ToolTip.SetTip(row, string.IsNullOrWhiteSpace(v) ? null : v);
    }

    // Handler per rij. class-binding moet per rij werken (her-binden
    // bij virtualisatie), anders blijft de class op de bovenste rij hangen.
    private void ApplyRowClass(DataGridRow row, object item, string path, string className)
    {
        var p = GetCachedProperty(item.GetType(), path);
        if (p is null) return;
        var v = p.GetValue(item);
        // Only a boolean true sets the class. Null or non-bool values clear it.
        bool on = v is bool b && b;
        row.Classes.Set(className, on);
        // Overlay spiegelt is-loading op het row-niveau.
        if (className == "is-loading")
        {
            UpdateRowLoaderOverlay(row, on);
        }
    }

    private void UpdateRowLoaderOverlay(DataGridRow row, bool isLoading)
    {
        if (_rowLoaderOverlay is null) return;
        if (isLoading)
        {
            // One scanner per row, so a repeated true is a no-op.
            if (_rowLoaderBars.ContainsKey(row)) return;
            var clipper = new Border { Classes = { "row-scanner-clip" } };
            var scanner = new Border { Classes = { "row-scanner" } };
            // The colour variant is chosen once at creation. Later class changes on the row do not
            // restyle an existing scanner.
            if (row.Classes.Contains("is-accented")) scanner.Classes.Add("on-accented");
            else if (row.Classes.Contains("is-warning")) scanner.Classes.Add("on-warning");
            else if (row.Classes.Contains("is-rejected")) scanner.Classes.Add("on-rejected");
            clipper.Child = scanner;
            _rowLoaderOverlay.Children.Add(clipper);
            // The clipper is repositioned on any row property change. Disposing the hook detaches
            // this handler.
            void onPc(object? _, AvaloniaPropertyChangedEventArgs e) => PositionClipper(clipper, row);
            row.PropertyChanged += onPc;
            IDisposable hook = new ActionDisposable(() => row.PropertyChanged -= onPc);
            _rowLoaderBars[row] = (clipper, hook);
            // Posted so the row's layout has run before the first positioning.
            Dispatcher.UIThread.Post(() => PositionClipper(clipper, row));
        }
        else if (_rowLoaderBars.TryGetValue(row, out var entry))
        {
            entry.hook.Dispose();
            _rowLoaderOverlay.Children.Remove(entry.clipper);
            _rowLoaderBars.Remove(row);
        }
    }

    // Markeert de laatste zichtbare kolom (header en cellen) met de class `last-column`, en de
    // header met het alles-aanvinken-vakje met `checkbox-column`.
    // Hangt aan LayoutUpdated van de grid zelf, zodat opnieuw aangemaakte headers
    // bij elke layout-pass meegenomen worden.
    private void AttachLastColumnHeaderMarker()
    {
        // The handler is detached from the previous grid first, so a re-applied template does not
        // leave two handlers.
        if (_headerMarkGrid != null)
            _headerMarkGrid.LayoutUpdated -= OnGridLayoutUpdatedForHeaders;
        _headerMarkGrid = _dataGrid;
        if (_headerMarkGrid != null)
            _headerMarkGrid.LayoutUpdated += OnGridLayoutUpdatedForHeaders;
    }

    private void OnGridLayoutUpdatedForHeaders(object? sender, EventArgs e)
    {
        if (_dataGrid == null) return;
        // The cached presenter is fetched again once it has left the visual tree.
        if (_cachedHeadersPresenter == null || _cachedHeadersPresenter.GetVisualRoot() == null)
        {
            _cachedHeadersPresenter = _dataGrid.GetVisualDescendants()
                .OfType<DataGridColumnHeadersPresenter>()
                .FirstOrDefault();
        }
        if (_cachedHeadersPresenter == null) return;
        DataGridColumn? newLast = null;
        foreach (var col in _dataGrid.Columns)
        {
            if (!col.IsVisible) continue;
            if (newLast == null || col.DisplayIndex > newLast.DisplayIndex)
                newLast = col;
        }
        foreach (var child in _cachedHeadersPresenter.Children.OfType<DataGridColumnHeader>())
        {
            // Headers are matched to columns by reference. A column without a Header is never
            // marked last.
            child.Classes.Set("last-column", newLast?.Header != null && child.Content == newLast.Header);
            child.Classes.Set("checkbox-column", child.Content != null && child.Content == _selectAllCheckBox);
        }
        // The cell class is moved only when the last column changes, which avoids touching
        // CellStyleClasses on every layout pass.
        if (newLast != _lastCellMarked)
        {
            _lastCellMarked?.CellStyleClasses.Remove("last-column");
            if (newLast != null && !newLast.CellStyleClasses.Contains("last-column"))
                newLast.CellStyleClasses.Add("last-column");
            _lastCellMarked = newLast;
        }
    }

    private double GetHeaderBottom()
    {
        if (_rowLoaderOverlay is null || _dataGrid is null) return 0;
        if (_cachedHeadersPresenter == null || _cachedHeadersPresenter.GetVisualRoot() == null)
        {
            _cachedHeadersPresenter = _dataGrid.GetVisualDescendants()
                .OfType<DataGridColumnHeadersPresenter>()
                .FirstOrDefault();
        }
        if (_cachedHeadersPresenter is null) return 0;
        var p = _cachedHeadersPresenter.TranslatePoint(new Point(0, _cachedHeadersPresenter.Bounds.Height), _rowLoaderOverlay);
        // TranslatePoint returns null without a common visual ancestor, which gives 0.
        return p?.Y ?? 0;
    }

    // Read-only rijen: een rij kan via RowIsReadOnlyPath als alleen-lezen worden
    // gemarkeerd; OnBeginningEdit annuleert dan de inline-edit. Virtual zodat
    // afgeleide tabellen dit kunnen aanpassen; default false.
    protected virtual bool IsRowReadOnly(object item)
    {
        var path = RowIsReadOnlyPath;
        if (string.IsNullOrEmpty(path)) return false;
        var p = GetCachedProperty(item.GetType(), path);
        if (p is null) return false;
        var v = p.GetValue(item);
        return v is bool b && b;
    }

    protected void OnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        var item = e.Row?.DataContext;
        // A cancelled edit sets no editing classes and raises no events.
        if (item is not null && IsRowReadOnly(item))
        {
            e.Cancel = true;
            return;
        }
        // Een lopende uitgestelde collapse annuleren voordat de edit begint.
        CancelDeferredCollapse();
        _editingRow = e.Row;
        _dataGrid?.Classes.Set("cell-editing", true);
        e.Row?.Classes.Set("editing-row", true);
        // Edit-payload voor CellEditStarting gebruikt dezelfde geordende selectie als
        // ApplyBulkFill; valt de bewerkte rij buiten de selectie, dan alleen die rij.
        if (item is not null)
        {
            var selection = OrderedSelectedItems();
            // If the edited row is outside the selection, the payload holds only that row.
            if (!selection.Contains(item))
                selection = new List<object> { item };
            _cellEdit = new DataTableCellEdit(item, e.Column as DataTableColumn, selection);
            CellEditStarting?.Invoke(this, _cellEdit);
        }
    }

    // Bij een commit de TextProperty-binding van elke TextBox in het edit-element
    // expliciet naar de bron schrijven, zodat ook edit-templates met meerdere
    // TextBoxes hun waarde doorgeven.
    protected void OnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // A cancelled edit writes nothing back to the source.
        if (e.EditAction != DataGridEditAction.Commit) return;
        foreach (var tb in EditBoxesIn(e.EditingElement))
        {
            var binding = BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty);
            binding?.UpdateSource();
        }
    }

    private static IEnumerable<TextBox> EditBoxesIn(Control? element)
    {
        // When the element is itself a TextBox, its descendants are not searched.
        if (element is TextBox tbWhole)
        {
            // Het edit-element is zelf een TextBox, lever hem direct.
            yield return tbWhole;
            yield break;
        }
        if (element is null) yield break;
        foreach (var tb in element.GetVisualDescendants().OfType<TextBox>())
            yield return tb;
    }

    // Einde van een inline cell-edit. Virtual zodat afgeleide tabellen extra werk
    // kunnen doen; CellEditCommitted wordt alleen bij een commit gevuurd.
    protected virtual void OnCellEditEnded(object? sender, DataGridCellEditEndedEventArgs e)
    {
        _dataGrid?.Classes.Set("cell-editing", false);
        _editingRow?.Classes.Set("editing-row", false);
        _editingRow = null;
        var pendingEdit = _cellEdit;
        // The edit is cleared before the bulk fill. CellEditCommitted is raised in finally, so it
        // fires on commit even if the fill throws.
        _cellEdit = null;
        try
        {
            // Bulk-fill naar de overige geselecteerde rijen; doet alleen iets bij een commit.
            ApplyBulkFill(e);
        }
        finally
        {
            if (pendingEdit is not null && e.EditAction == DataGridEditAction.Commit)
                CellEditCommitted?.Invoke(this, pendingEdit);
        }
    }

    // Resolve effective fill-mode for one column. The DataTable's SelectionMode
    // drives the default: Single suppresses bulk-fill (None), otherwise the
    // column-explicit value wins, then Same.

    private void ApplyBulkFill(DataGridCellEditEndedEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit || _dataGrid == null) return;
        var col = e.Column as DataTableColumn;
        if (col is null || string.IsNullOrEmpty(col.BindingPath)) return;
        var effective = ResolveFillMode(col);
        if (effective == DataTableFillMode.None) return;
        var sourceItem = e.Row?.DataContext;
        if (sourceItem is null) return;
        var selection = OrderedSelectedItems();
        // If the grid's selection holds at most one row, fall back to the fill
        // selection captured earlier, but only when it contains the source row.
        if (selection.Count <= 1
            && _fillSelection is { Count: > 1 } fill
            && fill.Contains(sourceItem))
        {
            selection = fill;
        }
        // A fill needs at least two rows, one of which is the edited row.
        if (selection.Count <= 1 || !selection.Contains(sourceItem)) return;

        var ctx = new DataTableFillContext(col, sourceItem, selection);
        IsBulkFilling = true;
        try
        {
            if (effective == DataTableFillMode.Custom)
            {
                // Exceptions from the custom handler are logged and swallowed. The finally block
                // still restores the selection and raises BulkFillCompleted.
                try { BulkFillHandler?.Invoke(ctx); }
                catch (Exception ex) { AppLogger.Log($"DataTable bulk-fill (Custom) handler faalde: {ex}"); }
                return;
            }
            var prop = GetCachedProperty(sourceItem.GetType(), col.BindingPath);
            // A missing or read-only property writes nothing, but the finally block still runs.
            if (prop == null || !prop.CanWrite) return;
            object? sourceValue = prop.GetValue(sourceItem);
            // Auto-counting: when the column declares no FillMode/EditOptions and the source
            // text is a countable series (TextSeries.Step), each target row gets the step for
            // its distance to the source row instead of a copy of the source.
            if (effective == DataTableFillMode.Same && col.FillMode == DataTableFillMode.None &&
                col.EditOptions == null)
            {
                var sourceText = sourceValue as string;
                if (sourceText is not null && TextSeries.Step(sourceText, 1) is not null)
                {
                    // For example, with selection [A, B, C] and source B at index 1, A gets
                    // Step(text, -1) and C gets Step(text, 1). Rows where Step returns null are
                    // left unchanged.
                    var srcCountedIdx = selection.IndexOf(sourceItem);
                    for (int k = 0; k < selection.Count; k++)
                    {
                        if (selection[k] == sourceItem) continue;
                        var counted = TextSeries.Step(sourceText, k - srcCountedIdx);
                        if (counted is null) continue;
                        TrySetProperty(prop, selection[k], counted);
                    }
                    return;
                }
            }
            if (effective == DataTableFillMode.Same)
            {
                foreach (var item in selection)
                {
                    if (item == sourceItem) continue;
                    TrySetProperty(prop, item, sourceValue);
                }
            }
            else
            {
                // A source value that cannot be read as a number leaves all rows unchanged.
                if (!TryToLong(sourceValue, out var sourceLong)) return;
                var srcIdx = selection.IndexOf(sourceItem);
                for (int i = 0; i < selection.Count; i++)
                {
                    if (selection[i] == sourceItem) continue;
                    // For example, source 10 at index 1 of 4 with FillStep 5 gives 5, 10, 15, 20.
                    // A value that cannot be converted to the property type is passed on as null.
                    long val = sourceLong + ((long)(i - srcIdx) * (long)col.FillStep);
                    TrySetProperty(prop, selection[i], ConvertNumber(val, prop.PropertyType));
                }
            }
        }
        finally
        {
            IsBulkFilling = false;
            RestoreSelection(selection);
            BulkFillCompleted?.Invoke(this, ctx);
        }
    }

    // Restore the multi-row selection after the DataGrid clears it on commit.
    // Posted so it lands after the grid's own commit pass.
    private void RestoreSelection(IReadOnlyList<object> items)
    {
        // Items are re-selected in ItemsSource order, and items no longer in the source are
        // dropped.
        Dispatcher.UIThread.Post(() =>
        {
            if (_dataGrid is null) return;
            _dataGrid.SelectedItems.Clear();
            if (ItemsSource is not null)
            {
                foreach (var src in ItemsSource)
                {
                    if (src is not null && items.Contains(src))
                        _dataGrid.SelectedItems.Add(src);
                }
            }
            else
            {
                foreach (var item in items)
                    _dataGrid.SelectedItems.Add(item);
            }
        });
    }

    private DataTableFillMode ResolveFillMode(DataTableColumn col)
    {
        // An explicit column FillMode applies even in Single selection mode. Only the default
        // depends on SelectionMode.
        if (col.FillMode != DataTableFillMode.None) return col.FillMode;
        if (SelectionMode == DataGridSelectionMode.Single) return DataTableFillMode.None;
        return DataTableFillMode.Same;
    }

    private List<object> OrderedSelectedItems()
    {
        var result = new List<object>();
        var list = _dataGrid?.SelectedItems;
        if (list is null || list.Count == 0) return result;
        var src = _dataGrid?.ItemsSource;
        if (src != null)
        {
            // ItemsSource order is the canonical row order; the order of the DataGrid's
            // `SelectedItems` is not guaranteed. Without an ItemsSource, fall back to
            // the SelectedItems order.
            var selected = new HashSet<object>(list.Cast<object>());
            foreach (var item in src)
            {
                // Null items are skipped. Matching uses the items' own Equals/GetHashCode, so
                // equal items in the source are each added.
                if (item != null && selected.Contains(item)) result.Add(item);
            }
        }
        else
        {
            foreach (var item in list)
                if (item != null) result.Add(item);
        }
        return result;
    }

    private static void TrySetProperty(PropertyInfo prop, object item, object? value)
    {
        // Any exception thrown by the setter is swallowed, and that row keeps its value.
        try { prop.SetValue(item, value); }
        catch { /* skip incompatible value */ }
    }

    private static bool TryToLong(object? v, out long result)
    {
        result = 0;
        if (v is null) return false;
        // Convert.ToInt64 rounds fractional values to the nearest even integer (2.5 gives 2) and
        // also parses numeric strings. Non-numeric input returns false.
        try { result = Convert.ToInt64(v); return true; }
        catch { return false; }
    }

    private static object? ConvertNumber(long v, Type target)
    {
        var nonNullable = Nullable.GetUnderlyingType(target) ?? target;
        // Nullable is stripped so, for example, long 5 becomes an int for an int? property. A
        // failed conversion or overflow returns null.
        try { return Convert.ChangeType(v, nonNullable); }
        catch { return null; }
    }

    private static bool IsInsidePopupRoot(Visual? v)
    {
        for (var cur = v; cur != null; cur = cur.GetVisualParent())
        {
            if (cur is Popup || cur is PopupRoot) return true;
        }
        return false;
    }

    private void AttachWheelHandler()
    {
        if (_dataGrid is null) return;
        RemoveHandler(InputElement.PointerWheelChangedEvent, OnDataGridPointerWheelChanged);
        // Removing before adding keeps repeated calls from registering twice. With two
        // registrations the first sets Handled, so the second returns early at the Handled check.
        AddHandler(InputElement.PointerWheelChangedEvent, OnDataGridPointerWheelChanged, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        // Optional belt-and-suspenders on the inner DataGrid, in case the avalonia visual tree
        // resolves wheel events at the grid first. Tunnel handles the case where the grid swallows
        // the event before bubbling.
        _dataGrid.RemoveHandler(InputElement.PointerWheelChangedEvent, OnDataGridPointerWheelChanged);
        _dataGrid.AddHandler(InputElement.PointerWheelChangedEvent, OnDataGridPointerWheelChanged, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    // On every wheel tick, move a target value on the grid's inner vertical scrollbar and
    // ease towards it per animation frame, firing the scrollbar's `ScrollEvent` via
    // reflection so the DataGrid scrolls through its own scrollbar handling.
    private void OnDataGridPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.Handled || _dataGrid is null) return;
        // Wheel input inside popups keeps its own scrolling.
        if (e.Source is Visual source && IsInsidePopupRoot(source)) return;
        var scrollBar = ResolveWheelScrollBar();
        if (scrollBar is null || !scrollBar.IsVisible || scrollBar.Maximum <= 0) return;
        _scrollTopLevel ??= TopLevel.GetTopLevel(this);
        if (_scrollTopLevel is null) return;
        // The target is seeded from the scrollbar only while idle. Ticks during a running glide
        // stack on the target. One notch down (Delta.Y -1) moves it 70 units.
        if (!_isScrollLoopRunning)
        {
            _currentScrollValue = scrollBar.Value;
            _targetScrollValue = _currentScrollValue;
        }
        _targetScrollValue -= e.Delta.Y * 70;
        _targetScrollValue = Math.Clamp(_targetScrollValue, scrollBar.Minimum, scrollBar.Maximum);
        StartSmoothScrollLoop(scrollBar);
        e.Handled = true;
    }

    private void StartSmoothScrollLoop(ScrollBar scrollBar)
    {
        if (_isScrollLoopRunning || _scrollTopLevel is null) return;
        _isScrollLoopRunning = true;
        // The first frame records the time, so its dt is 0 and nothing moves until the next frame.
        _scrollTopLevel.RequestAnimationFrame(time =>
        {
            _lastScrollFrameTime = time;
            OnScrollFrameTick(time, scrollBar);
        });
    }

    private void OnScrollFrameTick(TimeSpan time, ScrollBar scrollBar)
    {
        if (!_isScrollLoopRunning || _scrollTopLevel is null) return;
        double dt = (time - _lastScrollFrameTime).TotalSeconds;
        _lastScrollFrameTime = time;
        // The target is clamped again because Maximum can shrink while the glide runs.
        _targetScrollValue = Math.Clamp(_targetScrollValue, scrollBar.Minimum, scrollBar.Maximum);
        double remaining = _targetScrollValue - _currentScrollValue;
        // Below 0.1 the value snaps to the target and the loop stops, so it does not request
        // frames forever.
        if (Math.Abs(remaining) < 0.1)
        {
            _currentScrollValue = _targetScrollValue;
            scrollBar.Value = _currentScrollValue;
            InvokeScrollBarScrollEvent(scrollBar, _currentScrollValue);
            _isScrollLoopRunning = false;
            return;
        }
        // Easing is tied to elapsed time, not frame count. At 60 fps dt is about 0.0167, so about
        // 28% of the remaining distance is covered per frame.
        double factor = 1 - Math.Exp(-20 * dt);
        _currentScrollValue += remaining * factor;
        scrollBar.Value = _currentScrollValue;
        InvokeScrollBarScrollEvent(scrollBar, _currentScrollValue);
        _scrollTopLevel.RequestAnimationFrame(t => OnScrollFrameTick(t, scrollBar));
    }

    private ScrollBar? ResolveWheelScrollBar()
    {
        var cached = _cachedWheelScrollBar;
        if (cached is not null && cached.GetVisualRoot() is not null)
            return cached;
        // The vertical scrollbar is identified by its template part name.
        _cachedWheelScrollBar = _dataGrid?.GetVisualDescendants()
            .OfType<ScrollBar>()
            .FirstOrDefault(s => s.Name == "PART_VerticalScrollbar");
        return _cachedWheelScrollBar;
    }

    private static void InvokeScrollBarScrollEvent(ScrollBar scrollBar, double newValue)
    {
        // Without a delegate to invoke, nothing is raised and the scroll relies on setting Value
        // alone.
        var handler = ScrollEventField?.GetValue(scrollBar) as Delegate;
        if (handler is null) return;
        var args = new ScrollEventArgs(ScrollEventType.ThumbTrack, newValue);
        try
        {
            // A typed delegate is called directly, avoiding the cost of DynamicInvoke.
            if (handler is EventHandler<ScrollEventArgs> typed)
                typed(scrollBar, args);
            else
                handler.DynamicInvoke(scrollBar, args);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[DataTable wheel] Scroll-event invoke failed: " + ex.Message);
        }
    }

    // De kolommen-popup via PopupToggle aan de knop koppelen; de open-status
    // wordt gespiegeld als :columns-open pseudo-class.
    protected virtual void SetupColumnsMenuTracking()
    {
        if (_columnsButton == null || _columnsPopup == null) return;
        PopupToggle.Attach(_columnsButton, _columnsPopup, OnInternalColumnsPopupOpenChanged, null, true);
    }

    private void OnInternalColumnsPopupOpenChanged(bool isOpen)
    {
        PseudoClasses.Set(":columns-open", isOpen);
    }

    protected virtual void SetupSearch()
    {
        if (_searchTextBox == null) return;
        _searchTextBox.TextChanged += OnSearchTextChanged;
        // Any timer from an earlier template is disposed, and EnsureSearchTimer then builds a
        // fresh one.
        _searchTimer?.Stop();
        _searchTimer?.Dispose();
        _searchTimer = null;
        EnsureSearchTimer();
    }
}
