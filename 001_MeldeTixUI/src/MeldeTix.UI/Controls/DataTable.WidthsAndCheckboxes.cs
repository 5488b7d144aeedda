using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>
/// DataTable component with optional checkbox column.
/// Based on Avalonia DataGrid.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    // Space-priority auto-hide: when the star columns don't fit, columns are
    // hidden by descending AutoHidePriority, then from the right. Only columns
    // with an explicit AutoHidePriority > 0 are candidates.
    private bool ApplyAutoHide(double available)
    {
        var autoColumns = _columns
            .Where(c => c.Width.IsStar)
            .ToList();

        // Measure all star columns once, regardless of the current visibility,
        // so that columns that are shown again have a measured width too.
        if (autoColumns.Any(c => c is DataTableColumn { AutoHidePriority: > 0 }) && _contentWidths == null)
        {
            _contentWidths = MeasureContentWidths(_columns.Where(c => c.Width.IsStar).ToList());
        }

        // Which columns do we fit or hide
        List<DataGridColumn> keep;
        HashSet<DataGridColumn> hide;
        bool anyCandidate = autoColumns.Any(c => c is DataTableColumn { AutoHidePriority: > 0 });

        if (!anyCandidate)
        {
            // No candidates (anymore): only restore the columns we hid ourselves.
            if (_spaceHidden.Count == 0)
            {
                return false;
            }

            foreach (var c in _spaceHidden.ToList())
            {
                _spaceHidden.Remove(c);
                c.IsVisible = true;
            }

            return true;
        }

        // Fixed-width columns take their space out of it, the rest goes to the star columns.
        available -= _dataGrid
            .Columns
            .Where(c => c.Width.IsAbsolute)
            .Sum(c => Math.Max(c.ActualWidth, c.Width.IsAbsolute ? c.Width.Value : 0));

        // Columns with a saved width count as fixed width too.
        var saved = LoadSavedWidths();
        // Star columns with a saved width are charged at their content width and left out of keep.
        available -= _columns
            .Where(c => c.Width.IsStar && saved.ContainsKey(GetColumnPersistKey(c) ?? string.Empty))
            .Sum(GetContentWidth);

        keep = new List<DataGridColumn>(autoColumns
            .Where(c => !saved.ContainsKey(GetColumnPersistKey(c) ?? string.Empty)));
        // Highest priority is hidden first; ties go to the rightmost column first.
        var hideOrdered = autoColumns
            .OfType<DataTableColumn>()
            .Where(c => c.AutoHidePriority > 0)
            .OrderByDescending(c => c.AutoHidePriority)
            .ThenByDescending(c => c.DisplayIndex)
            .ToList();
        hide = new HashSet<DataGridColumn>();
        foreach (var c in hideOrdered)
        {
            // Columns are hidden only until the kept star columns fit, so the fewest candidates
            // are hidden.
            if (keep.Sum(GetContentWidth) <= available)
            {
                break;
            }

            // A candidate with a saved width is not in keep, and its width was already subtracted
            // from available, so hiding it gives that width back. Example: available 600, kept
            // columns sum to 700; hiding a kept 150 px column leaves 550, which fits on the next
            // pass.
            if (!keep.Remove(c))
            {
                available += GetContentWidth(c);
            }

            hide.Add(c);
        }

        var changed = false;
        foreach (var c in autoColumns)
        {
            if (hide.Contains(c))
            {
                // Hide again when the column is new to the set, or when it is already in the set
                // but was made visible elsewhere.
                if (_spaceHidden.Add(c) || c.IsVisible)
                {
                    c.IsVisible = false;
                    changed = true;
                }
            }
            else if (_spaceHidden.Remove(c))
            {
                // Only columns this method hid are shown again; columns hidden by other code stay
                // hidden.
                c.IsVisible = true;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Stores the space-priority widths as pending widths and rebuilds the grid,
    /// deferred until after the current layout pass.
    /// </summary>
    private void ApplyPendingWidths(Dictionary<DataGridColumn, DataGridLength> widths)
    {
        // Keep star widths as star lengths.
        foreach (var c in widths.Keys.ToList())
        {
            if (widths[c].IsStar)
            {
                widths[c] = new DataGridLength(widths[c].Value, DataGridLengthUnitType.Star);
            }
        }

        _pendingWidths = widths;
        Dispatcher.UIThread.Post(() =>
        {
            // Nothing is rebuilt when the pending widths were cleared between posting and running.
            if (_pendingWidths == null)
            {
                return;
            }

            // A column drag in progress wins: the deferred layout would
            // otherwise overwrite the column the user is resizing.
            if (_widthsAtPress != null)
            {
                // Drops the pending widths and marks them unapplied, so a later pass applies
                // widths again.
                _pendingWidths = null;
                _widthsApplied = false;
                return;
            }

            // The flag is reset in finally, so a throwing rebuild cannot leave it set.
            _applyingAutoWidths = true;
            try
            {
                RebuildGridColumns();
            }
            finally
            {
                _applyingAutoWidths = false;
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Measures the content width of the given columns from a sample of the
    /// items, using the font of the header text.
    /// </summary>
    private Dictionary<DataGridColumn, double>? MeasureContentWidths(IReadOnlyList<DataGridColumn> visible)
    {
        var items = ItemsSource ?? Array.Empty<object>();
        var headerText = _dataGrid?.GetVisualDescendants()
            .OfType<DataGridColumnHeader>()
            .SelectMany(h => h.GetVisualDescendants().OfType<TextBlock>())
            .FirstOrDefault();
        if (headerText == null)
        {
            // Without a realized header there is no font to measure with. Null keeps
            // _contentWidths unset, so the next ApplyAutoHide tries again.
            return null;
        }

        // Collect sample values per column with a binding path.
        var columns = visible.OfType<DataTableColumn>()
            .Where(c => !string.IsNullOrEmpty(c.BindingPath))
            .ToList();
        var samples = columns.ToDictionary(c => (DataGridColumn)c, _ => new List<string>());
        var any = false;
        var scanned = 0;
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }

            // Only non-null items count toward AutoWidthScanLimit.
            if (++scanned > AutoWidthScanLimit)
            {
                break;
            }

            any = true;
            foreach (var column in columns)
            {
                var prop = GetCachedProperty(item.GetType(), column.BindingPath!);
                // Indexer properties cannot be read without arguments, so they are skipped.
                if (prop == null || prop.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                var text = prop.GetValue(item)?.ToString();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                var list = samples[column];
                // Keeps at most the five longest strings per column. Example: with lengths 1 to 5
                // held, a 6-character value replaces the 1-character one.
                if (list.Count < 5)
                {
                    list.Add(text);
                }
                else
                {
                    // Bounded sample pool: when a value longer than the
                    // current shortest appears, replace it.
                    var shortest = 0;
                    for (var i = 1; i < list.Count; i++)
                    {
                        if (list[i].Length < list[shortest].Length)
                        {
                            shortest = i;
                        }
                    }

                    if (text.Length > list[shortest].Length)
                    {
                        list[shortest] = text;
                    }
                }
            }
        }

        // No items yet: return an empty result, so the widths are measured
        // again once items arrive.
        if (!any)
        {
            // This is an empty result rather than null, so OnItemsForAutoWidthChanged measures
            // again on any collection change, not only on a Reset.
            return new Dictionary<DataGridColumn, double>();
        }

        var widths = new Dictionary<DataGridColumn, double>();
        var probe = new TextBlock
        {
            FontFamily = headerText.FontFamily,
            FontSize = headerText.FontSize
        };
        foreach (var (column, list) in samples)
        {
            var textWidth = MeasureTexts(list, probe);

            // Columns with edit options show a ComboBox while editing:
            // measure the options too and add the ComboBox chrome.
            var edit = (column as DataTableColumn)?.EditOptions;
            if (edit is { Count: > 0 })
            {
                // The larger of the cell text and the widest option, plus ComboEditChrome for the
                // box around it.
                textWidth = Math.Max(textWidth,
                    MeasureTexts(edit.Where(o => !string.IsNullOrEmpty(o)), probe)) + ComboEditChrome;
            }

            // Columns with nothing measurable get no entry.
            if (textWidth <= 0)
            {
                continue;
            }

            widths[column] = Math.Ceiling(textWidth + CellHorizontalChrome);
        }

        return widths;
    }

    private void OnItemsForAutoWidthChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Once widths are measured, only a Reset triggers a new measurement.
        if (_contentWidths is { Count: > 0 } &&
            e.Action != NotifyCollectionChangedAction.Reset)
        {
            return;
        }

        InvalidateAutoWidths();
    }

    /// <summary>
    /// Records the column widths when a column header is pressed,
    /// so that PointerReleased can persist the changed widths.
    /// </summary>
    private void OnGridPointerPressedForWidths(object? sender, PointerPressedEventArgs e)
    {
        if (_dataGrid == null ||
            (e.Source as Visual)?.FindAncestorOfType<DataGridColumnHeader>(true) == null)
        {
            return;
        }

        // Only columns visible at press time get an anchor, and only those can be dragged or
        // persisted.
        _widthsAtPress = _dataGrid.Columns
            .Where(c => c.IsVisible)
            .ToDictionary(c => c, c => c.ActualWidth);
        _dragColumn = null;
    }

    /// <summary>
    /// Moves the boundary of a column during a drag: the right neighbour
    /// absorbs the difference, so that the total width stays stable.
    /// Widths don't go below <see cref="DraggedMinWidth"/>.
    /// </summary>
    private void MoveColumnBoundary(DataGridColumn column)
    {
        if (_dataGrid == null || _widthsAtPress == null || column == _checkboxColumn)
        {
            return;
        }

        // A column without an anchor was hidden at press time and is not adjusted.
        if (!_widthsAtPress.TryGetValue(column, out double anchor))
        {
            return;
        }

        // Lock the first resized column for the duration of the drag, so that
        // adjusting a neighbour doesn't start moving another boundary.
        _dragColumn ??= column;
        if (column != _dragColumn)
        {
            return;
        }

        var visible = _dataGrid.Columns
            .Where(c => c.IsVisible && c != _checkboxColumn)
            .OrderBy(c => c.DisplayIndex)
            .ToList();
        var idx = visible.IndexOf(column);
        var right = idx >= 0 && idx + 1 < visible.Count ? visible[idx + 1] : null;
        // An explicit pixel width reflects the drag before ActualWidth has been updated by layout.
        var current = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;

        // Flag the neighbour adjustment while it runs.
        _adjustingNeighbor = true;
        try
        {
            if (right == null || !_widthsAtPress.TryGetValue(right, out double rightAnchor))
            {
                // No right neighbour: keep the width at press.
                if (Math.Abs(current - anchor) > 0.5)
                {
                    column.Width = new DataGridLength(anchor);
                }

                return;
            }

            // The upper bound keeps the neighbour at least DraggedMinWidth wide. With anchors 120
            // and 200 the pair always sums to 320, wherever the drag ends.
            var newWidth = Math.Clamp(current, DraggedMinWidth, anchor + rightAnchor - DraggedMinWidth);
            if (Math.Abs(newWidth - current) > 0.5)
            {
                column.Width = new DataGridLength(newWidth);
            }

            // Set even when the column is unchanged, so the neighbour always matches the remaining
            // width of the pair.
            right.Width = new DataGridLength(rightAnchor - (newWidth - anchor));
        }
        finally
        {
            _adjustingNeighbor = false;
        }
    }

    /// <summary>
    /// Persists on release the widths of the columns that changed
    /// since the press.
    /// </summary>
    private void OnGridPointerReleasedForWidths(object? sender, PointerReleasedEventArgs e)
    {
        // The drag state is cleared before any early return, so the next press starts fresh.
        var widthsAtPress = _widthsAtPress;
        _widthsAtPress = null;
        _dragColumn = null;
        if (widthsAtPress != null)
        {
            // Update the column max widths after the layout pass.
            Dispatcher.UIThread.Post(UpdateColumnMaxWidths, DispatcherPriority.Loaded);
        }

        if (widthsAtPress == null || _dataGrid == null)
        {
            return;
        }

        // Changes of one pixel or less are treated as layout noise and not saved.
        var changed = widthsAtPress
            .Where(kv => Math.Abs(kv.Key.ActualWidth - kv.Value) > 1)
            .ToList();
        if (changed.Count == 0)
        {
            return;
        }

        var saved = LoadSavedWidths();
        foreach (var (column, _) in changed)
        {
            // The checkbox column and columns without a persist key are never saved.
            if (column == _checkboxColumn)
            {
                continue;
            }

            var key = GetColumnPersistKey(column);
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            saved[key] = Math.Round(column.ActualWidth);
        }

        var stateKey = GetWidthStateKey();
        // Saving needs both a state key and RememberTableLayout.
        if (stateKey != null && PreferencesService.Preferences.RememberTableLayout)
        {
            PreferencesService.Preferences.Set(stateKey, saved);
            PreferencesService.Save();
        }
    }

    /// <summary>
    /// Removes the saved column widths for this table and restores the declared
    /// widths (star or pixels).
    /// </summary>
    public void ResetColumnWidths()
    {
        // Clears the in-memory widths as well as the stored entry.
        _savedWidths = new Dictionary<string, double>();
        var key = GetWidthStateKey();
        if (key != null)
        {
            PreferencesService.Preferences.Remove(key);
        }

        _settingWidths = true;
        try
        {
            foreach (var c in _columns)
            {
                // Columns without a declared width keep their current width.
                if (_declaredWidths.TryGetValue(c, out var width))
                {
                    c.Width = width.Width;
                }
            }
        }
        finally
        {
            _settingWidths = false;
        }

        _widthsApplied = false;
        RebuildGridColumns();
        Dispatcher.UIThread.Post(UpdateColumnMaxWidths, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Creates the checkbox column; override in the
    /// derived table to adjust width or content.
    /// </summary>
    protected virtual DataGridTemplateColumn CreateCheckboxColumn()
    {
        var col = new DataGridTemplateColumn
        {
            CanUserSort = false,
            CanUserResize = false,
            Width = new DataGridLength(50)
        };

        _selectAllCheckBox = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _selectAllCheckBox.IsCheckedChanged += OnSelectAllCheckBoxChanged;
        col.Header = _selectAllCheckBox;

        // The path is captured now, so a later CheckboxBinding change only applies once the column
        // is recreated.
        var bindingPath = CheckboxBinding;
        // Recycling is off so each cell gets its own checkbox, whose handler stays tied to the
        // item captured for that cell.
        col.CellTemplate = new FuncDataTemplate<object?>((item, _) =>
        {
            var check = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            check.Bind(ToggleButton.IsCheckedProperty, new Binding(bindingPath));
            BindCheckBoxEnabled(check);
            check.IsCheckedChanged += (_, _) => OnItemCheckBoxChanged(item!);
            return check;
        }, supportsRecycling: false);
        return col;
    }

    /// <summary>
    /// Event handler for the SelectAll checkbox.
    /// </summary>
    protected virtual void OnSelectAllCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        // Ignores the changes that UpdateSelectAllCheckBoxState makes itself.
        if (_isUpdatingSelectAll)
        {
            return;
        }

        var state = _selectAllCheckBox?.IsChecked;

        // Partly checked: a click selects everything first, only an extra
        // click on a full selection deselects.
        if (state == false)
        {
            var items = GetItemsForCheckbox();
            // A click on the partly checked box turns it off, not on. In that case everything is
            // selected instead, so only a click on a full selection clears all.
            if (items != null && CheckedCount > 0 && CheckedCount < CheckableCount(items))
            {
                SetAllChecked(true);
                return;
            }
        }

        // The indeterminate state is only set in code and triggers nothing.
        if (state == true)
        {
            SetAllChecked(true);
        }
        else if (state == false)
        {
            SetAllChecked(false);
        }
    }

    /// <summary>
    /// Event handler for the individual checkboxes.
    /// </summary>
    protected virtual void OnItemCheckBoxChanged(object item)
    {
        UpdateCheckedCount();
        UpdateSelectAllCheckBoxState();

        CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(CheckedCount, TotalCount, CheckedItems));
    }

    /// <summary>
    /// Selects or deselects all items with a selectable checkbox. Items
    /// disabled via <see cref="CheckboxEnabledBinding"/> keep their state.
    /// </summary>
    protected virtual void SetAllChecked(bool isChecked)
    {
        var items = GetItemsForCheckbox();
        if (items == null || _dataGrid == null)
        {
            return;
        }

        var bindingPath = CheckboxBinding;
        // Works on a snapshot, so writing to the items does not disturb the enumeration.
        foreach (var item in items.Cast<object>().ToList())
        {
            if (IsItemCheckEnabled(item))
            {
                SetItemChecked(item, bindingPath, isChecked);
            }
        }

        // Re-assigning ItemsSource makes the grid rebuild its rows, so the cell checkboxes show
        // values that were set through reflection.
        var reloaded = _dataGrid.ItemsSource;
        _dataGrid.ItemsSource = null;
        _dataGrid.ItemsSource = reloaded;

        // Counted once after all writes, so CheckedChanged fires once per bulk change.
        UpdateCheckedCount();
        UpdateSelectAllCheckBoxState();

        CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(CheckedCount, TotalCount, CheckedItems));
    }

    /// <summary>
    /// Retrieves the items that the checkbox state should take into account;
    /// by default the filtered items.
    /// </summary>
    protected virtual IEnumerable? GetItemsForCheckbox()
    {
        return _filteredItemsSource;
    }

    /// <summary>
    /// Update the SelectAll checkbox state.
    /// </summary>
    protected virtual void UpdateSelectAllCheckBoxState()
    {
        var items = GetItemsForCheckbox();
        if (_selectAllCheckBox == null || items == null)
        {
            return;
        }

        _isUpdatingSelectAll = true;

        var total = CheckableCount(items);
        var checkedCount = CheckedCount;

        // All checkable items checked gives true, none gives false, anything in between gives
        // indeterminate. Example: 3 of 5 checked is indeterminate. With no items the box is false.
        if (checkedCount == 0)
        {
            _selectAllCheckBox.IsChecked = false;
        }
        else if (checkedCount == total)
        {
            _selectAllCheckBox.IsChecked = true;
        }
        else
        {
            _selectAllCheckBox.IsChecked = null;
        }

        _isUpdatingSelectAll = false;
    }

    /// <summary>
    /// Update the count of checked items.
    /// </summary>
    protected virtual void UpdateCheckedCount()
    {
        // A hidden checkbox column always reports zero, whatever the items hold.
        if (!ShowCheckboxColumn)
        {
            CheckedCount = 0;
            return;
        }

        var items = GetItemsForCheckbox();
        if (items == null)
        {
            CheckedCount = 0;
            return;
        }

        var bindingPath = CheckboxBinding;
        int count = 0;
        foreach (var item in items.Cast<object>().ToList())
        {
            if (IsItemChecked(item, bindingPath))
            {
                count++;
            }
        }

        CheckedCount = count;
    }

    /// <summary>
    /// Checks whether an item is checked.
    /// </summary>
    protected static bool IsItemChecked(object item, string bindingPath)
    {
        var prop = GetCachedProperty(item.GetType(), bindingPath);
        if (prop == null)
        {
            return false;
        }

        var value = prop.GetValue(item);
        // A missing property, null or any non-bool value counts as unchecked.
        return value is bool b && b;
    }

    /// <summary>
    /// Whether an item may be selected or deselected per
    /// <see cref="CheckboxEnabledBinding"/>; without a binding
    /// everything may.
    /// </summary>
    protected bool IsItemCheckEnabled(object item)
    {
        var path = CheckboxEnabledBinding;
        if (string.IsNullOrEmpty(path))
        {
            return true;
        }

        var prop = GetCachedProperty(item.GetType(), path);
        var value = prop?.GetValue(item);
        // Only an explicit false disables an item. A missing property or non-bool value leaves it
        // enabled.
        return value is not bool b || b;
    }

    /// <summary>
    /// The number of items that can be (de)selected: all items, or
    /// only those enabled via <see cref="CheckboxEnabledBinding"/>.
    /// </summary>
    protected int CheckableCount(IEnumerable items)
    {
        // Without an enabled binding every item counts, and no per-item reflection is needed.
        return string.IsNullOrEmpty(CheckboxEnabledBinding)
            ? GetItemCount(items)
            : items.Cast<object>().Count(IsItemCheckEnabled);
    }

    /// <summary>
    /// Couple a checkbox with the enabled property path.
    /// </summary>
    protected void BindCheckBoxEnabled(CheckBox checkBox)
    {
        var path = CheckboxEnabledBinding;
        if (!string.IsNullOrEmpty(path))
        {
            // The fallback matches IsItemCheckEnabled: items without the property stay enabled.
            checkBox.Bind(InputElement.IsEnabledProperty, new Binding(path) { FallbackValue = true });
        }
    }

    /// <summary>
    /// Sets the checked state of an item.
    /// </summary>
    protected static void SetItemChecked(object item, string bindingPath, bool isChecked)
    {
        var prop = GetCachedProperty(item.GetType(), bindingPath);
        // Missing or read-only properties are skipped without error.
        if (prop == null || !prop.CanWrite)
        {
            return;
        }

        prop.SetValue(item, isChecked);
    }

    /// <summary>
    /// Update the checkbox column visibility.
    /// </summary>
    protected virtual void UpdateCheckboxColumn()
    {
        if (_dataGrid == null)
        {
            return;
        }

        if (ShowCheckboxColumn)
        {
            // The column is always recreated, so the old one is removed first to avoid two
            // checkbox columns.
            if (_checkboxColumn != null && _dataGrid.Columns.Contains(_checkboxColumn))
            {
                _dataGrid.Columns.Remove(_checkboxColumn);
            }

            _checkboxColumn = CreateCheckboxColumn();
            // Index 0 keeps the checkbox column first.
            _dataGrid.Columns.Insert(0, _checkboxColumn);

            UpdateCheckedCount();
            UpdateSelectAllCheckBoxState();
        }
        else
        {
            if (_checkboxColumn != null && _dataGrid.Columns.Contains(_checkboxColumn))
            {
                // The references are cleared only when a column was actually removed.
                _dataGrid.Columns.Remove(_checkboxColumn);
                _checkboxColumn = null;
                _selectAllCheckBox = null;
            }
        }
    }
}
