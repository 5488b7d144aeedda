using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using MeldeTix.UI.Helpers;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using MeldeTix.UI.Core;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>
/// DataGrid control with search in header.
/// Bindable properties mirror the DataGrid interface for easy swapping.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider
{
    /// <summary>
    /// The menu is rebuilt from scratch in display order. The checkbox column and columns without
    /// header text get no entry.
    /// </summary>
    public virtual void PopulateColumnToggleMenu(Panel? targetContent = null)
    {
        var content = targetContent ?? _columnsContent;
        if (content == null || _dataGrid == null) return;
        content.Children.Clear();

        foreach (var column in _dataGrid.Columns.OrderBy(c => c.DisplayIndex))
        {
            if (column == _checkboxColumn) continue;
            var header = GetColumnHeaderText(column);
            if (string.IsNullOrEmpty(header)) continue;

            var checkBox = new CheckBox
            {
                Content = header,
                IsChecked = column.IsVisible,
                [!MarginProperty] = new DynamicResourceExtension("PaddingXxs")
            };

            var col = column;
            var persistKey = GetColumnPersistKey(column);
            checkBox.IsCheckedChanged += (_, _) =>
            {
                // A manual toggle overrides any space-based hiding and pins or unpins the column.
                // An indeterminate (null) check state counts as visible.
                _spaceHidden.Remove(col);
                if (checkBox.IsChecked ?? true)
                    _userPinned.Add(col);
                else
                    _userPinned.Remove(col);
                col.IsVisible = checkBox.IsChecked ?? true;

                // Onthoud expliciet tonen/verbergen, ook voor kolommen die standaard verborgen zijn
                var shown = _userShownColumns ??= new HashSet<string>(StringComparer.Ordinal);
                if (col.IsVisible)
                    shown.Add(persistKey);
                else
                    shown.Remove(persistKey);

                // Visibility is saved on every toggle, not batched.
                SaveColumnVisibility();
            };

            content.Children.Add(checkBox);
        }

        var resetBtn = new Button
        {
            Content = "Reset column widths",
            [!MarginProperty] = new DynamicResourceExtension("PaddingXxs")
        };
        resetBtn.Classes.Add("Text");
        resetBtn.Click += (_, _) => ResetColumnWidths();
        content.Children.Add(resetBtn);
    }

    /// <summary>
    /// Stabiele persist-key voor een kolom: expliciete PersistKey als
    /// beschikbaar, anders de header-tekst.
    /// </summary>
    protected static string GetColumnPersistKey(DataGridColumn column)
    {
        // An explicit PersistKey wins over the header text, so renaming a header does not lose
        // saved state for such columns.
        if (column is DataTableColumn dtc && !string.IsNullOrEmpty(dtc.PersistKey)) return dtc.PersistKey!;
        return GetColumnHeaderText(column);
    }

    /// <summary>
    /// Gets the header text from a column, handling both string and TextBlock headers.
    /// </summary>
    protected static string GetColumnHeaderText(DataGridColumn column)
    {
        // 1. HeaderText gezet? Direct gebruiken.
        if (column is DataTableColumn dtc && !string.IsNullOrEmpty(dtc.HeaderText))
            return dtc.HeaderText!;

        // 2. Rich DataTableColumn-header: eerst de header-tree doorlopen voor de label-tekst.
        if (column is DataTableColumn rich)
        {
            if (column.Header is Control headerCtrl && FindHeaderText(headerCtrl) is { Length: > 0 } treeText)
                return treeText;

            // 3. Valt terug op de eerste regel van de HeaderTooltip.
            var tooltipHead = rich.HeaderTooltip?.Split('\n')[0].Trim();
            if (!string.IsNullOrEmpty(tooltipHead))
                return tooltipHead!;

            // 4. Anders de persist-key.
            if (!string.IsNullOrWhiteSpace(rich.PersistKey))
                return rich.PersistKey!;
        }

        return column.Header switch
        {
            string s => s,
            TextBlock tb => tb.Text ?? string.Empty,
            Control c => FindHeaderText(c) ?? string.Empty,
            null => string.Empty,
            // Nooit de type-naam uit een standaard ToString() gebruiken.
            _ => (column.Header.GetType().FullName is { } hn
                  && column.Header.ToString() is { } hs && hs != hn)
                ? hs
                : string.Empty
        };
    }

    /// <summary>
    /// Recursively finds the header text from a control tree.
    /// </summary>
    private static string? FindHeaderText(Control control)
    {
        // This is a depth-first search returning the first non-empty TextBlock text. A
        // ContentControl whose content is not a Control yields null.
        return control switch
        {
            TextBlock tb when !string.IsNullOrEmpty(tb.Text) => tb.Text,
            ContentControl cc when cc.Content is Control ccContent => FindHeaderText(ccContent),
            Decorator dec when dec.Child != null => FindHeaderText(dec.Child),
            Panel p => p.Children.OfType<Control>().Select(FindHeaderText).FirstOrDefault(t => !string.IsNullOrEmpty(t)),
            _ => null
        };
    }

    /// <summary>
    /// A blank PersistenceKey returns null, which disables every load and save. For example,
    /// "Orders" gives "DataTable.Orders.ColumnVisibility".
    /// </summary>
    private string? GetVisibilityStateKey()
    {
        var persistKey = PersistenceKey;
        if (string.IsNullOrWhiteSpace(persistKey)) return null;
        return $"DataTable.{persistKey}.ColumnVisibility";
    }

    private string? GetShownStateKey()
    {
        var persistKey = PersistenceKey;
        if (string.IsNullOrWhiteSpace(persistKey)) return null;
        return $"DataTable.{persistKey}.ColumnsShown";
    }

    /// <summary>
    /// Restores previously saved column visibility from preferences.
    /// </summary>
    protected void ApplyPersistedColumnVisibility()
    {
        if (_dataGrid == null) return;

        var hiddenColumns = LoadColumnVisibility();
        var shownColumns = LoadShownColumns();
        // An empty saved list is treated the same as no list, so _userShownColumns is either null
        // or non-empty.
        _userShownColumns = shownColumns is { Count: > 0 }
            ? new HashSet<string>(shownColumns, StringComparer.Ordinal)
            : null;
        // With nothing saved, the columns keep their declared visibility.
        if ((hiddenColumns == null || hiddenColumns.Count == 0) && _userShownColumns == null) return;

        foreach (var column in _dataGrid.Columns)
        {
            if (column == _checkboxColumn) continue;
            var header = GetColumnPersistKey(column);
            if (string.IsNullOrEmpty(header)) continue;

            // If a key appears in both lists, hidden wins.
            if (hiddenColumns?.Contains(header) == true)
            {
                _spaceHidden.Remove(column);
                column.IsVisible = false;
            }
            else if (_userShownColumns?.Contains(header) == true)
            {
                _spaceHidden.Remove(column);
                _userPinned.Add(column);
                column.IsVisible = true;
            }
        }
    }

    private List<string>? LoadShownColumns()
    {
        var key = GetShownStateKey();
        if (key == null || !PreferencesService.Preferences.RememberTableLayout) return null;
        return PreferencesService.Preferences.Get<List<string>>(key, null);
    }

    private List<string>? LoadColumnVisibility()
    {
        var key = GetVisibilityStateKey();
        if (key == null || !PreferencesService.Preferences.RememberTableLayout) return null;
        return PreferencesService.Preferences.Get<List<string>>(key, null);
    }

    /// <summary>
    /// Saves hidden column names to preferences.
    /// </summary>
    protected void SaveColumnVisibility()
    {
        if (_dataGrid == null) return;

        var key = GetVisibilityStateKey();
        if (key == null || !PreferencesService.Preferences.RememberTableLayout) return;

        var hidden = new List<string>();

        foreach (var column in _dataGrid.Columns)
        {
            if (column == _checkboxColumn) continue;
            // Columns hidden for lack of space are not stored as user-hidden, so they can reappear
            // when room returns.
            if (!column.IsVisible && !_spaceHidden.Contains(column))
            {
                var header = GetColumnPersistKey(column);
                if (!string.IsNullOrEmpty(header))
                    hidden.Add(header);
            }
        }

        // An empty list removes the key instead of storing [], so the next load returns null.
        if (hidden.Count > 0)
            PreferencesService.Preferences.Set(key, hidden);
        else
            PreferencesService.Preferences.Remove(key);

        // The shown set is written under the same RememberTableLayout check as above, because this
        // code is only reached when that check passed.
        var shownKey = GetShownStateKey();
        if (shownKey != null)
        {
            if (_userShownColumns is { Count: > 0 })
                PreferencesService.Preferences.Set(shownKey, _userShownColumns.ToList());
            else
                PreferencesService.Preferences.Remove(shownKey);
        }

        // One Save persists both keys together.
        PreferencesService.Save();
    }

    // --- Sortering onthouden ----------------------------------------------------

    private string? GetSortStateKey()
    {
        var persistKey = PersistenceKey;
        if (string.IsNullOrWhiteSpace(persistKey)) return null;
        return $"DataTable.{persistKey}.SortOrder";
    }

    /// <summary>
    /// Kolom-sleutels die onderdeel zijn van de *structuur* van de lijst (bv. de
    /// groeps-kolom in een gegroepeerde weergave). Ze worden níet onthouden als
    /// gebruikerssortering.
    /// </summary>
    protected virtual IReadOnlyCollection<string> StructuralSortKeys => Array.Empty<string>();

    /// <summary>De sortering die op laden wordt toegepast: de onthouden, anders <see cref="DefaultSortBy"/>.</summary>
    protected string? EffectiveSortBy => LoadSortOrder() ?? DefaultSortBy;

    private string? LoadSortOrder()
    {
        var key = GetSortStateKey();
        if (key == null || !PreferencesService.Preferences.RememberTableLayout) return null;
        var value = PreferencesService.Preferences.Get<string>(key, null);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>Houdt de kolom bij waarop de gebruiker als laatste sorteert.</summary>
    private void AttachSortTracking()
    {
        if (_dataGrid == null) return;
        _dataGrid.Sorting -= OnDataGridSorting;
        _dataGrid.Sorting += OnDataGridSorting;
    }

    private void OnDataGridSorting(object? sender, DataGridColumnEventArgs e)
    {
        // BindingPath is preferred over SortMemberPath, so the remembered path matches what
        // DataTableColumn sorting uses.
        _lastSortedPath = e.Column is DataTableColumn dtc && !string.IsNullOrEmpty(dtc.BindingPath)
            ? dtc.BindingPath
            : e.Column.SortMemberPath;
    }

    /// <summary>
    /// Serialiseert de sorteerbeschrijvingen tot "pad richting"-delen, gescheiden
    /// door komma's. Een lege PropertyPath wordt ingevuld met de kolom waarop
    /// de gebruiker net geklikt had.
    /// </summary>
    private string? SerializeSortState(IEnumerable<DataGridSortDescription> descriptions, IReadOnlyCollection<string> skip)
    {
        // For example, descriptions [Name asc, "" desc] with _lastSortedPath "Date" give "Name
        // ASC, Date DESC". Skipped paths are dropped. If nothing remains, the result is null and
        // the saved key is removed.
        var parts = new List<string>();
        var placeholderResolved = false;

        foreach (var sd in descriptions)
        {
            var path = sd.PropertyPath;
            if (string.IsNullOrEmpty(path))
            {
                // Meer dan één lege = niet te normaliseren.
                if (placeholderResolved) return null;
                placeholderResolved = true;
                path = _lastSortedPath;
            }
            // An empty path that cannot be filled from _lastSortedPath makes the whole state
            // unserializable.
            if (string.IsNullOrEmpty(path)) return null;
            if (skip.Contains(path)) continue;
            parts.Add($"{path} {(sd.Direction == ListSortDirection.Descending ? "DESC" : "ASC")}");
        }

        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// De rijen in hun *weergave*volgorde: de bron gesorteerd volgens de
    /// sortering van de gevolgde weergave.
    /// </summary>
    public IReadOnlyList<object> GetRowsInDisplayOrder()
    {
        // This reads the unfiltered source, so the current search filter is ignored. Null rows are
        // dropped.
        var source = _originalItemsSource ?? ItemsSource;
        if (source == null) return Array.Empty<object>();

        var items = source.Cast<object>().Where(row => row != null).ToList();

        var sortDescriptions = _sortTrackedView?.SortDescriptions;
        if (sortDescriptions is not { Count: > 0 }) return items;

        // Sortering nadoen op een losse weergave, zonder de grid zelf te raken.
        try
        {
            // Sorting happens on a throwaway view so the grid's own view is untouched. Any
            // exception falls back to source order.
            var sortedView = new DataGridCollectionView(items);
            foreach (var sd in sortDescriptions)
                sortedView.SortDescriptions.Add(sd);
            return sortedView.Cast<object>().ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[DataTable] Rows in display order failed, using source order: {ex.Message}");
            return items;
        }
    }

    /// <summary>
    /// Volgt de sorteerwijzigingen van <paramref name="view"/> — met debounce: één
    /// keer opslaan per reeks sorteerwijzigingen.
    /// </summary>
    protected void TrackSortChanges(DataGridCollectionView? view)
    {
        // Re-tracking the same view is a no-op, which prevents a double subscription.
        if (ReferenceEquals(_sortTrackedView, view)) return;
        if (_sortTrackedView != null)
            _sortTrackedView.SortDescriptions.CollectionChanged -= OnSortDescriptionsChanged;
        _sortTrackedView = view;
        if (view != null)
            view.SortDescriptions.CollectionChanged += OnSortDescriptionsChanged;
    }

    private void OnSortDescriptionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only one save is pending at a time. At Background priority it runs after a burst of
        // CollectionChanged events (for example, a clear followed by adds), so it sees the final
        // sort state.
        if (_sortSaveScheduled) return;
        _sortSaveScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _sortSaveScheduled = false;
            SaveSortOrder();
        }, DispatcherPriority.Background);
    }

    private void SaveSortOrder()
    {
        var key = GetSortStateKey();
        if (key == null || !PreferencesService.Preferences.RememberTableLayout) return;
        if (_sortTrackedView == null) return;

        var state = SerializeSortState(_sortTrackedView.SortDescriptions, StructuralSortKeys);
        if (state != null)
            PreferencesService.Preferences.Set(key, state);
        else
            PreferencesService.Preferences.Remove(key);

        PreferencesService.Save();
    }

    #region Search

    protected virtual void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // A null sender or null text is treated as an empty search.
        var text = (sender as TextBox)?.Text ?? "";
        SearchText = text;

        // A blank search clears the filter immediately. Non-blank text is applied only when the
        // timer elapses.
        if (string.IsNullOrWhiteSpace(text))
        {
            _searchTimer?.Stop();
            IsSearching = false;
            ApplyFilter(string.Empty);
        }
        else
        {
            IsSearching = true;
            RestartSearchTimer();
        }

        // This fires on every change, before any debounced filter has run.
        SearchTextChanged?.Invoke(this, text);
    }

    protected virtual void OnSearchTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // System.Timers.Timer raises Elapsed on a thread-pool thread. Invoke runs the filter
        // synchronously on the UI thread.
        Dispatcher.UIThread.Invoke(() =>
        {
            ApplyFilter(SearchText);
            IsSearching = false;
            _searchTimer?.Stop();
        });
    }

    protected virtual void ApplyFilter(string searchText)
    {
        // Before an original source exists there is nothing to filter, so the grid is left as is.
        if (_dataGrid == null || _originalItemsSource == null) return;

        if (string.IsNullOrWhiteSpace(searchText))
        {
            _filteredItemsSource = _originalItemsSource;
            _dataGrid.ItemsSource = _originalItemsSource;
        }
        else
        {
            _filteredItemsSource = FilterItems(_originalItemsSource, searchText);
            _dataGrid.ItemsSource = _filteredItemsSource;
        }

        // Counts, checkbox state, empty state and navigation depend on the new ItemsSource, so
        // they are updated after it is swapped.
        UpdateCounts();
        UpdateCheckedCount();
        UpdateSelectAllCheckBoxState();
        UpdateEmptyState();
        UpdateNavigationButtons();
    }

    /// <summary>
    /// Filters items based on search text.
    /// Searches all string properties of objects in the collection.
    /// </summary>
    protected static IEnumerable FilterItems(IEnumerable items, string searchText)
    {
        var filteredItems = new List<object>();
        // Parse the query once and reuse the typo-tolerant matcher for every object.
        var query = FuzzySearch.Prepare(searchText);

        foreach (var item in items)
        {
            if (ItemMatchesSearch(item, query))
            {
                filteredItems.Add(item);
            }
        }

        return filteredItems;
    }

    /// <summary>
    /// Checks if an item matches the search text.
    /// Searches all string properties of the object, typo-tolerant.
    /// Property values are read through a cached accessor.
    /// </summary>
    protected static bool ItemMatchesSearch(object item, string searchLower)
        => ItemMatchesSearch(item, FuzzySearch.Prepare(searchLower));

    protected static bool ItemMatchesSearch(object item, FuzzySearch.Query query)
    {
        // Cached accessors instead of full reflection — the filter runs on
        // every keystroke across all items × properties.
        foreach (var prop in GetCachedStringProperties(item.GetType()))
        {
            if (query.Matches(prop.GetValue(item) as string))
                return true;
        }

        return false;
    }

    #endregion

    #region Event Handlers

    protected virtual void OnInnerDataGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by restore or collapse are ignored here, so they never re-enter
        // the fill logic.
        if (_restoringSelection) return;

        // The fill selection must be updated first, because the restore step checks against it.
        UpdateFillSelection();
        MaybeRestoreCollapsedSelection();
        UpdateCounts();
        UpdateCurrentIndex();
        UpdateNavigationButtons();
        SelectionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// True wanneer er een cel in edit-mode is.
    /// </summary>
    protected bool IsCellEditing => _editingRow != null;

    /// <summary>
    /// Onthoudt de laatste multi-selectie (zie <see cref="_fillSelection"/>), zodat
    /// een ingeklapte selectie hersteld kan worden.
    /// </summary>
    private void UpdateFillSelection()
    {
        // More than one row is remembered, zero rows forget it, and a single row inside the
        // remembered set keeps it. That last case is what makes restoring possible.
        if (IsBulkFilling || _restoringSelection) return;
        var selected = OrderedSelectedItems();
        if (selected.Count > 1)
            _fillSelection = selected;
        else if (selected.Count == 0)
            _fillSelection = null;
        else if (_fillSelection != null && !_fillSelection.Contains(selected[0]))
            // één rij buiten de onthouden selectie: nieuwe selectie
            _fillSelection = null;
    }

    /// <summary>
    /// Herstelt een multi-selectie die is ingeklapt tot één van haar rijen
    /// (zie <see cref="_fillSelection"/>) en plant daarna het inklappen naar die
    /// ene rij na een korte wachttijd.
    /// </summary>
    private void MaybeRestoreCollapsedSelection()
    {
        // Alleen wanneer de grid meerdere rijen toelaat: in één-rij-modus is een
        // enkele rij de gewenste eindstaat.
        if (_restoringSelection || IsReadOnly || _dataGrid is null) return;
        // In single mode one row is the intended final state, so nothing is restored.
        if (SelectionMode == DataGridSelectionMode.Single) return;
        if (_dataGrid.SelectedItems is not { } selected || selected.Count != 1) return;
        if (selected[0] is not { } target) return;
        var filled = _fillSelection;
        if (filled is not { Count: > 1 } || !filled.Contains(target)) return;

        // Alleen rijen terugzetten die nog in de bron staan; zonder ItemsSource
        // wordt niet gecontroleerd.
        HashSet<object>? source = null;
        // Without an ItemsSource, every remembered row is re-added unchecked.
        if (_dataGrid.ItemsSource is { } itemsSource)
        {
            source = new HashSet<object>();
            foreach (var item in itemsSource) source.Add(item);
        }

        _restoringSelection = true;
        try
        {
            // Only missing rows are added, so the clicked row keeps its position in the selection.
            foreach (var item in filled)
                if (!selected.Contains(item) && (source?.Contains(item) ?? true))
                    selected.Add(item);
        }
        finally { _restoringSelection = false; }

        ScheduleCollapseUnlessEditing(target);
    }

    /// <summary>(Her)start de wachttimer (0,5 s) voor het inklappen van de
    /// herstelde multi-selectie naar de aangeklikte rij.</summary>
    private void ScheduleCollapseUnlessEditing(object target)
    {
        _collapseTarget = target;
        if (_collapseTimer == null)
        {
            _collapseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _collapseTimer.Tick += OnCollapseTimerTick;
        }
        // Stop followed by Start restarts the countdown, so repeated clicks within 0.5 s postpone
        // the collapse.
        _collapseTimer.Stop();
        _collapseTimer.Start();
    }

    /// <summary>Annuleert een geplande inklap.</summary>
    private void CancelDeferredCollapse()
    {
        _collapseTimer?.Stop();
        _collapseTarget = null;
    }

    /// <summary>Klapt de multi-selectie (onthouden in <see cref="_fillSelection"/>)
    /// in tot alleen de aangeklikte rij — niet tijdens een cel-edit en alleen
    /// zolang de selectie nog meerdere rijen bevat.</summary>
    private void OnCollapseTimerTick(object? sender, EventArgs e)
    {
        _collapseTimer?.Stop();
        var target = _collapseTarget;
        _collapseTarget = null;
        if (target is null || _dataGrid is null) return;
        // The target has already been cleared, so a collapse skipped during an edit is dropped,
        // not retried.
        if (IsCellEditing) return; // nooit inklappen tijdens een edit
        var filled = _fillSelection;
        if (filled is not { Count: > 1 } || !filled.Contains(target)) return;
        if (_dataGrid.SelectedItems is not { } selected || selected.Count <= 1) return;

        // De rijen die uit de selectie vallen, voor de SelectionChanged-melding.
        var removed = new List<object>();
        foreach (var item in filled)
            if (item != target) removed.Add(item);

        _restoringSelection = true;
        try
        {
            _fillSelection = null; // voorkomt dat de herstel-logica opnieuw ingrijpt
            selected.Clear();
            selected.Add(target);
            _dataGrid.SelectedItem = target;
        }
        finally { _restoringSelection = false; }

        UpdateCounts();
        UpdateCurrentIndex();
        UpdateNavigationButtons();

        // The real SelectionChanged was suppressed by _restoringSelection, so an equivalent one is
        // raised here.
        SelectionChanged?.Invoke(this,
            new SelectionChangedEventArgs(SelectingItemsControl.SelectionChangedEvent,
                removed, new List<object> { target }));
    }

    protected virtual void UpdateCurrentIndex()
    {
        if (_dataGrid == null)
        {
            CurrentIndex = -1;
            return;
        }

        // SelectedIndex is -1 when nothing is selected.
        CurrentIndex = _dataGrid.SelectedIndex;
    }

    protected virtual void OnDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        var item = GetItemFromDoubleTap(e);
        if (item == null) return;

        // The check state is toggled before RowActivated, so handlers see the new state.
        if (ShowCheckboxColumn)
            ToggleItemChecked(item);

        RowActivated?.Invoke(this, item);
    }

    /// <summary>
    /// Koppelt de toetsenbord-activering (tunnelend, zodat de grid de toetsen
    /// niet eerst afvangt) en het bewerken met één klik aan de grid.
    /// </summary>
    protected void AttachRowActivation()
    {
        if (_dataGrid == null) return;
        // Removing before adding keeps repeated calls from stacking handlers. The same applies to
        // CellPointerPressed below.
        _dataGrid.RemoveHandler(InputElement.KeyDownEvent, OnDataGridKeyDownForActivate);
        _dataGrid.AddHandler(InputElement.KeyDownEvent, OnDataGridKeyDownForActivate, RoutingStrategies.Tunnel);
        _dataGrid.CellPointerPressed -= OnCellPointerPressedForEdit;
        _dataGrid.CellPointerPressed += OnCellPointerPressedForEdit;
    }

    /// <summary>
    /// Start bij een enkele linkerklik zonder modifiers de edit-mode van een
    /// cel in een EditOnClick-kolom. Het starten wordt naar de UI-thread gepost,
    /// zodat de grid eerst zijn eigen pointer-afhandeling afrondt.
    /// </summary>
    private void OnCellPointerPressedForEdit(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        var grid = _dataGrid;
        if (grid == null || grid.IsReadOnly) return;

        // Alleen EditOnClick-opt-in kolommen met EditOptions; default gedrag blijft dubbelklik.
        var column = e.Column as DataTableColumn;
        if (column is not { EditOnClick: true, EditOptions: { Count: > 0 } } || column.IsReadOnly) return;

        var pressedEventArgs = e.PointerPressedEventArgs;
        var pressedCell = e.Cell;
        var modifiers = pressedEventArgs.KeyModifiers;
        var point = pressedEventArgs.GetCurrentPoint(pressedCell);
        if (!point.Properties.IsLeftButtonPressed) return;
        // Any modifier leaves the click to the grid's own selection handling (for example, Ctrl-
        // or Shift-click).
        if (modifiers != KeyModifiers.None) return;

        var item = e.Row?.DataContext;
        if (item is null) return;

        Dispatcher.UIThread.Post(() =>
        {
            // State is re-checked because the grid may have changed between the click and this
            // posted callback.
            if (!grid.Columns.Contains(column) || !grid.IsVisible || grid.IsReadOnly) return;

            grid.SelectedItem = item;
            grid.CurrentColumn = column;
            grid.BeginEdit(e.PointerPressedEventArgs);
        });
    }

    /// <summary>
    /// Maakt de geselecteerde rij(en) toegankelijk met het toetsenbord:
    /// Delete vraagt om verwijderen van de geselecteerde rijen, Return activeert
    /// de geselecteerde rij — alleen wanneer de grid, een rij of een cel de bron
    /// is, niet een bewerkingsveld.
    /// </summary>
    private void OnDataGridKeyDownForActivate(object? sender, KeyEventArgs e)
    {
        // Any modifier key leaves the event to the grid.
        if (e.KeyModifiers != KeyModifiers.None) return;

        // Routeer alleen wanneer het event opsteekt bij de grid zelf, een rij of
        // een cel — niet bij checkboxes, combo-boxes of tekstvelden erbinnen.
        if (e.Source is not (DataGrid or DataGridRow or DataGridCell)) return;

        // Delete is handled only when someone listens. Otherwise the key passes through to the
        // grid.
        if (e.Key == Key.Delete && RowDeleteRequested != null)
        {
            var selected = _dataGrid?.SelectedItems?.Cast<object>().ToList();
            // With an empty selection the event stays unhandled.
            if (selected == null || selected.Count == 0) return;
            RowDeleteRequested.Invoke(this, selected);
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            var item = _dataGrid?.SelectedItem;
            if (item == null) return;
            RowActivated?.Invoke(this, item);
            e.Handled = true;
        }
    }

    #endregion
}
