using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MeldeTix.UI.Tracking;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// DataGrid met lokale search en een kolom-toggle die haar keuze per kolom
/// persist. Deze control is vanouds gebundeld met een Tabel-sectieheader-toolbar
/// (<see cref="ISectionHeaderToolbarProvider"/>); die coupling is legacy, niet
/// gewenst — gebruik <c>Dt()</c> met een eigen <c>TableSection</c> of embed in
/// <c>DataView</c> (lijst+groeperen) om een nieuwe tabel zonder ongewenste
/// toolbar te leveren.
/// </summary>
public partial class DataTable : TemplatedControl, ISectionHeaderToolbarProvider {
    /// <summary>
    /// The template can be applied more than once. Each pass first detaches handlers from the old
    /// parts, then looks up the new parts, and only then wires and refreshes them.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
        base.OnApplyTemplate(e);

        // This must run before GetTemplateParts. At this point the fields still reference the
        // previous template's controls, so this is the only moment their handlers can be removed.
        UnsubscribeFromControls();
        GetTemplateParts(e);

        // Eerst de kolommen opbouwen, zodat de persist-toggle (hier, bij
        // TemplateApplied, nog vóórdat er data is) een complete lijst ziet.
        SetupDataGrid();
        ApplyPersistedColumnVisibility();
        AttachWheelHandler();
        AttachSortTracking();
        AttachLastColumnHeaderMarker();

        // Kolom-resize met behoud van elders gedeclareerde breedtes: het
        // header-thumb handelt alleen z'n eigen kolom-paar af.
        if (_dataGrid != null) {
            // Tunnel routing with handledEventsToo lets these handlers see the press and release
            // before the header thumb does, even when the thumb marks the event handled.
            _dataGrid.AddHandler(InputElement.PointerPressedEvent,
                OnGridPointerPressedForWidths, RoutingStrategies.Tunnel, true);
            _dataGrid.AddHandler(InputElement.PointerReleasedEvent,
                OnGridPointerReleasedForWidths, RoutingStrategies.Tunnel, true);
        }

        if (_dataGrid != null) {
            _dataGrid.LoadingRow += OnLoadingRow;
            _dataGrid.UnloadingRow += OnUnloadingRow;
        }

        // The menu is only built when the button, the popup and ShowColumnToggle are all present.
        if (_columnsButton != null && _columnsPopup != null && ShowColumnToggle) {
            PopulateColumnToggleMenu(null);
            SetupColumnsMenuTracking();
        }

        // Mirror de toggle-checkboxen ook naar een externe Panel (NavigationContent-target).
        if (_externalColumnsContent != null && ShowColumnToggle) {
            PopulateColumnToggleMenu(_externalColumnsContent);
        }

        ApplyEmbeddedStyling();

        SetupSearch();

        if (_previousButton != null) {
            _previousButton.Click += OnPreviousButtonClick;
        }

        if (_nextButton != null) {
            _nextButton.Click += OnNextButtonClick;
        }

        // Items, counts and states are refreshed last, so that they are written into the newly
        // found template parts.
        SyncItemsSource();
        UpdateCounts();
        UpdateCheckedCount();
        UpdateEmptyState();
        UpdateNavigationButtons();
        UpdateSearchBarState();
    }

    /// <summary>
    /// Subclasses that override this should call base, or the grid, search box and navigation
    /// handlers stay attached.
    /// </summary>
    protected virtual void UnsubscribeFromControls() {
        if (_dataGrid != null) {
            _dataGrid.SelectionChanged -= OnInnerDataGridSelectionChanged;
            _dataGrid.DoubleTapped -= OnDataGridDoubleTapped;
            _dataGrid.BeginningEdit -= OnBeginningEdit;
            _dataGrid.CellEditEnding -= OnCellEditEnding;
            _dataGrid.CellEditEnded -= OnCellEditEnded;
            _dataGrid.LoadingRow -= OnLoadingRow;
            _dataGrid.UnloadingRow -= OnUnloadingRow;
        }

        if (_searchTextBox != null) {
            _searchTextBox.TextChanged -= OnSearchTextChanged;
        }

        if (_previousButton != null) {
            _previousButton.Click -= OnPreviousButtonClick;
        }

        if (_nextButton != null) {
            _nextButton.Click -= OnNextButtonClick;
        }
    }

    protected virtual void GetTemplateParts(TemplateAppliedEventArgs e) {
        // This detaches from the old grid before the field is replaced. UpdateInlineEmptyHook
        // attaches only to the new grid, so no grid ends up with two registrations.
        if (_dataGrid != null)
            _dataGrid.LayoutUpdated -= OnInlineEmptyLayout;
        _dataGrid = e.NameScope.Find<DataGrid>("PART_DataGrid");

        // The ButtonClick handler moves from the old empty state to the new one.
        if (_emptyState != null)
            _emptyState.ButtonClick -= OnEmptyStateButtonClick;
        _emptyState = e.NameScope.Find<NoState>("PART_EmptyState");
        if (_emptyState != null)
            _emptyState.ButtonClick += OnEmptyStateButtonClick;
        _searchTextBox = e.NameScope.Find<TextBox>("PART_SearchTextBox");
        _selectedCountText = e.NameScope.Find<TextBlock>("PART_SelectedCount");
        _totalCountText = e.NameScope.Find<TextBlock>("PART_TotalCount");
        _previousButton = e.NameScope.Find<Button>("PART_PreviousButton");
        _nextButton = e.NameScope.Find<Button>("PART_NextButton");
        _columnsButton = e.NameScope.Find<Button>("PART_ColumnsButton");
        _columnsPopup = e.NameScope.Find<Popup>("PART_ColumnsPopup");
        _columnsContent = e.NameScope.Find<Panel>("PART_ColumnsContent");
        _outerBorder = e.NameScope.Find<Border>("PART_OuterBorder");
        _rowLoaderOverlay = e.NameScope.Find<Canvas>("PART_RowLoaderOverlay");
        _emptyScroll = e.NameScope.Find<ScrollViewer>("PART_EmptyScroll");

        // De header-balk wordt na de layout opnieuw gemeten: invalideer de
        // gecachete referentie en (her)haak de inline-empty-uitlijning.
        _inlineHeader = null;
        UpdateInlineEmptyHook();
    }

    /// <summary>
    /// Zorgt dat de inline lege staat zich synchroon onder de DataGrid-header
    /// uitlijnt. Elke <see cref="DataGrid.LayoutUpdated"/> wordt daarom
    /// uit-/ingeschakeld naargelang <see cref="EmptySize"/>; bij een andere
    /// maat wordt de in code-behind gezette marge teruggedraaid.
    /// </summary>
    private void UpdateInlineEmptyHook() {
        if (_dataGrid == null)
            return;

        // Detaching first makes repeated calls idempotent, so the handler is never registered
        // twice.
        _dataGrid.LayoutUpdated -= OnInlineEmptyLayout;

        if (EmptySize == NoStateSize.Inline)
            _dataGrid.LayoutUpdated += OnInlineEmptyLayout;
        else if (_emptyScroll is { } scroll && scroll.IsSet(Layoutable.MarginProperty))
            scroll.ClearValue(Layoutable.MarginProperty);
    }

    private void OnInlineEmptyLayout(object? sender, EventArgs e) {
        AlignInlineEmpty();
    }

    /// <summary>
    /// Lijnt de inline lege staat pixelexact onder de DataGrid-header uit: linker-
    /// en bovenrand sluiten aan op de header-balk (inclusief eventuele ColumnGroup-rij)
    /// en de hoogte vult door tot de onderkant van de grid.
    /// </summary>
    private void AlignInlineEmpty() {
        if (_emptyScroll is not { } empty || _dataGrid is not { } grid)
            return;
        if (EmptySize != NoStateSize.Inline || !empty.IsVisible)
            return;

        // Het header-chroomvlak (PART_HeaderBackground) omsluit de HÉLE vaste
        // header — ook de optionele ColumnGroup-rij. Zonder deze meting
        // verdween de groepsrij in de inline-lege toestand.
        if (_inlineHeader == null)
            _inlineHeader = grid.GetVisualDescendants().OfType<Border>()
                .FirstOrDefault(b => b.Name == "PART_HeaderBackground");
        // Before the first layout the header has no height. The method then does nothing, and the
        // next LayoutUpdated tries again.
        if (_inlineHeader is not { IsVisible: true, Bounds.Height: > 0 } header)
            return;
        if (empty.GetVisualParent() is not { } parent)
            return;
        // TranslatePoint yields null when the header and the parent share no visual root.
        if (header.TranslatePoint(default, parent) is not { } origin)
            return;

        // Example: header at (12, 0), 40 high and 760 wide, in a parent 800 wide, gives the margin
        // (12, 40, 28, 0). The right margin is clamped at 0 when the header is wider than the
        // space left.
        var margin = new Thickness(
            origin.X,
            origin.Y + header.Bounds.Height,
            Math.Max(0, parent.Bounds.Width - origin.X - header.Bounds.Width),
            0);

        // Setting Margin invalidates layout and raises LayoutUpdated again. Assigning only on
        // change keeps this handler from re-triggering itself endlessly.
        if (empty.Margin != margin)
            empty.Margin = margin;
    }

    /// <summary>
    /// Bouwt de kolommen van de interne <see cref="DataGrid"/> op vanuit
    /// <see cref="_columns"/> (incl. de optionele vinkjes-kolom op index 0).
    /// Heraanroepbaar; een mislukte rebuild wordt hersteld i.p.v. te crashen.
    /// </summary>
    protected void RebuildGridColumns() {
        if (_dataGrid == null)
            return;

        // Only ArgumentOutOfRangeException is caught here; any other exception propagates to the
        // caller.
        try {
            RebuildGridColumnsCore();
        }
        catch (ArgumentOutOfRangeException ex) {
            // Avalonia's DataGrid kan tijdens resetten van Columns kortstondig een
            // out-of-range index uitlezen. Dat rechtvaardigt geen crash: herstel de
            // kolom-staat in plaats daarvan zodat de tabel gewoon werkt.
            AppLogger.Log(
                $"[DataTable] Kolom-rebuild faalde met een ArgumentOutOfRangeException " +
                $"(DataGrid-kolomcollectie). Herstel de kolom-staat i.p.v. crashen. Volledige " +
                $"stack:{Environment.NewLine}{ex}");
            TryRecoverGridColumns();
        }
    }

    private void RebuildGridColumnsCore() {
        if (_dataGrid == null)
            return;

        // Huidige display-order van de bestaande kolommen (incl. eventuele drags
        // door de gebruiker) vastleggen vóór het verwijderen, zodat die na het
        // opnieuw toevoegen hersteld kan worden.
        var previousOrder = DisplayOrder();

        // Verwijder van de hoogste index naar 0, zodat RemoveAt(i) binnen bereik blijft.
        for (int i = _dataGrid.Columns.Count - 1; i >= 0; i--) {
            _dataGrid.Columns.RemoveAt(i);
        }

        // Bij een herverdeling worden de ster-kolommen opnieuw als ster-breedte gezet.
        if (_resetStarWidths) {
            // While _settingWidths is set, FollowDeclaredWidth ignores these writes, so they are
            // not recorded as a new intent. The finally block resets the flag even on throw.
            _settingWidths = true;
            try {
                foreach (var col in _columns) {
                    if (col.Width.IsStar) {
                        col.Width = new DataGridLength(col.Width.Value, DataGridLengthUnitType.Star);
                    }
                }
            }
            finally {
                _settingWidths = false;
            }
        }

        // Registreer de gedeclareerde breedte van iedere kolom die nog geen intentie heeft.
        foreach (var col in _columns) {
            // An already registered width is never overwritten here. Only columns seen for the
            // first time get their current width as the declared one.
            if (!_declaredWidths.TryGetValue(col, out _)) {
                _declaredWidths.Add(col, new DeclaredWidth(col.Width));
            }
        }

        // Pas uitgestelde breedtes toe.
        if (_pendingWidths != null) {
            _settingWidths = true;
            try {
                foreach (var (col, width) in _pendingWidths) {
                    col.Width = width;
                }
            }
            finally {
                _settingWidths = false;
            }
            _pendingWidths = null;
        }

        if (ShowCheckboxColumn) {
            // The checkbox column is created once and reused on every rebuild.
            _checkboxColumn ??= CreateCheckboxColumn();
            _dataGrid.Columns.Add(_checkboxColumn);
        }

        foreach (var col in _columns) {
            // Een kolom zonder eigen MinWidth krijgt het drag-minimum.
            if (col.MinWidth == 0) {
                col.MinWidth = DraggedMinWidth;
            }
            _dataGrid.Columns.Add(col);
            // Removing before adding keeps exactly one subscription per column, however often the
            // grid is rebuilt.
            col.PropertyChanged -= OnColumnPropertyChanged;
            col.PropertyChanged += OnColumnPropertyChanged;
        }

        // Zet de eerder vastgelegde display-order terug; nieuwe kolommen komen achteraan.
        RestoreDisplayOrder(previousOrder);

        UpdateHeadersVisibility();
        // Een rebuild herschikt de kolommen; zorg dat de bewaarde zichtbaarheid mee-komt.
        ApplyPersistedColumnVisibility();
        ApplyColumnSortRules();
    }

    /// <summary>
    /// Huidige display-order van de kolommen in <see cref="_dataGrid"/> op basis
    /// van <see cref="DataGridColumn.DisplayIndex"/>. <c>null</c> als er geen
    /// herstelbare volgorde is (geen DataGrid of onsamenhangende waardes).
    /// </summary>
    private List<DataGridColumn>? DisplayOrder() {
        if (_dataGrid == null)
            return null;

        var all = _dataGrid.Columns.ToList();
        // A complete order has sorted indices equal to 0..n-1. [0, 1, 3] or [0, 0, 1] therefore
        // yields null. An empty grid yields an empty list, not null.
        var indices = all.Select(c => c.DisplayIndex).OrderBy(i => i).ToList();

        // Alle DisplayIndex-waardes moeten bestaan en uniek zijn (0..n-1); anders
        // is er geen bruikbare volgorde.
        if (indices.Where((value, i) => value != i).Any())
            return null;

        return [.. all.OrderBy(c => c.DisplayIndex)];
    }

    /// <summary>
    /// Zet de display-order terug op <paramref name="previous"/> (de eerder
    /// vastgelegde <see cref="DisplayOrder"/>) nadat kolommen zijn toegevoegd.
    /// Bij de eerste set (<paramref name="previous"/> == <c>null</c>) komt de
    /// checkbox-kolom op positie 0 en daarna alle overige in collectie-order.
    /// </summary>
    private void RestoreDisplayOrder(List<DataGridColumn>? previous) {
        if (_dataGrid == null)
            return;

        var existing = _dataGrid.Columns.ToList();

        // Gewenste order: eerst alles wat al bestond (in z'n oude display-order),
        // daarna de rest (nieuwe kolommen, in collectie-order).
        var want = (previous ?? []).Where(existing.Contains).ToList();

        // Eerste set: de checkbox-kolom moet echt vooraan.
        if (previous == null && _checkboxColumn != null && existing.Contains(_checkboxColumn))
            want.Add(_checkboxColumn);

        foreach (var col in existing) {
            if (!want.Contains(col))
                want.Add(col);
        }

        // Klopt de volgorde al, dan niets zetten; anders alleen de afwijkende
        // DisplayIndex-waardes bijwerken.
        var current = DisplayOrder();
        if (current != null && current.SequenceEqual(want))
            return;

        // Only DisplayIndex values that differ are written.
        for (int i = 0; i < want.Count; i++) {
            if (want[i].DisplayIndex != i)
                want[i].DisplayIndex = i;
        }
    }

    /// <summary>
    /// Registreert de nieuwe breedte-intentie van een kolom
    /// (<see cref="_declaredWidths"/>), zodat het herstellen na een
    /// verwijderde/toegevoegde kolom haar meeneemt in plaats van haar opnieuw
    /// te meten. Verzoekt daarmee tevens een breedte-herberekening.
    /// </summary>
    private void FollowDeclaredWidth(DataGridColumn column, AvaloniaPropertyChangedEventArgs e) {
        // Tijdens eigen breedte-zetting, auto-breedte-zetting of een resize-drag
        // is dit geen wijziging: niets te registreren.
        if (_settingWidths || _applyingAutoWidths || _widthsAtPress is not null)
            return;

        // Values that are not a DataGridLength are ignored.
        if (e.OldValue is not DataGridLength oldBreed || e.NewValue is not DataGridLength newBreed)
            return;

        // Geen wezenlijke wijziging van breedte.
        if (oldBreed.UnitType == newBreed.UnitType &&
            Math.Abs(oldBreed.Value - newBreed.Value) < 0.01) {
            return;
        }

        // Only columns registered during a rebuild are followed.
        if (!_declaredWidths.TryGetValue(column, out var intent)) {
            return;
        }

        // Een wijziging die gelijk is aan de al geregistreerde intentie is geen
        // nieuwe intentie.
        if (intent.Width.UnitType == newBreed.UnitType) {
            if (Math.Abs(intent.Width.Value - newBreed.Value) < 0.01) {
                return;
            }
        }

        // The old intent is replaced. The max-width recompute is posted so that it runs after this
        // property-change callback instead of inside it.
        _declaredWidths.Remove(column);
        _declaredWidths.Add(column, new DeclaredWidth(new DataGridLength(newBreed.Value, newBreed.UnitType)));
        _widthsApplied = false;
        Dispatcher.UIThread.Post(UpdateColumnMaxWidths, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Reageert op wijzigingen aan Width en IsVisible van kolommen (bv. door
    /// de gebruiker via de kolomkiezer). Een zichtbaarheidswijziging triggert een
    /// rebuild van de DataGridColumns zodat star-breedtes opnieuw worden berekend.
    /// </summary>
    private void OnColumnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
        if (e.Property == DataGridColumn.WidthProperty) {
            if (sender is DataGridColumn column) {
                // Tijdens een resize-drag: schuif de grens met de naburige kolom mee.
                if (_widthsAtPress is not null && !_adjustingNeighbor) {
                    MoveColumnBoundary(column);
                }

                FollowDeclaredWidth(column, e);
            }
            return;
        }

        // While a redistribution is already posted, further visibility changes are folded into it.
        if (e.Property != DataGridColumn.IsVisibleProperty || _starRedistributeScheduled)
            return;

        // Begrens het aantal herverdelingen binnen een tijdvenster van 2 seconden,
        // zodat een blijvend flippende zichtbaarheid geen eindeloze rebuild-lus geeft.
        long now = Environment.TickCount64;
        // The limit allows at most 20 redistributions per 2000 ms window. The window starts at the
        // first change, not the latest one. The 21st attempt logs once, and later ones are silent
        // until the window resets.
        if (now - _redistributeWindowStart > 2000) {
            _redistributeWindowStart = now;
            _redistributeCount = 0;
        }

        if (++_redistributeCount > 20) {
            if (_redistributeCount == 21) {
                AppLogger.Log(
                    "[DataTable] column visibility keeps flipping (" +
                    (sender is DataGridColumn col ? GetColumnPersistKey(col) : "?") +
                    "), stopped the rebuild loop");
            }
            return;
        }

        _starRedistributeScheduled = true;
        Dispatcher.UIThread.Post(() => {
            // The flag is cleared before the rebuild. Visibility changes raised by the rebuild can
            // then schedule another pass, which the limiter counts.
            _starRedistributeScheduled = false;

            RedistributeStarColumns();
            // Measured content widths are discarded so that they are measured again for the new
            // set of visible columns.
            _contentWidths = null;
            _widthsApplied = false;
            UpdateColumnMaxWidths();
        });
    }

    /// <summary>
    /// Verdeelt de ster-breedtes opnieuw over de zichtbare kolommen door de
    /// kolommen opnieuw op te bouwen, mits er een zichtbare ster-kolom is.
    /// </summary>
    private void RedistributeStarColumns() {
        if (_dataGrid == null)
            return;

        // Without a visible star column no rebuild happens; the caller still recomputes max
        // widths.
        if (!_columns.Any(c => c.IsVisible && c.Width.IsStar))
            return;

        // RebuildGridColumnsCore reads this flag. A recovery rebuild posted by
        // TryRecoverGridColumns runs after the flag is reset, so it does not reset star widths.
        _resetStarWidths = true;
        try {
            RebuildGridColumns();
        }
        finally {
            _resetStarWidths = false;
        }
    }

    /// <summary>
    /// Laatste redmiddel wanneer de rebuild faalt: leegt de kolomcollectie van de
    /// interne DataGrid volledig en bouwt ze opnieuw op. Op dat pad wordt de data
    /// (kort) ontkoppeld zodat Avalonia zeker niet met de collectie interfereert.
    /// </summary>
    private void TryRecoverGridColumns() {
        if (_dataGrid == null)
            return;

        try {
            // ItemsSource is detached while the columns are removed and restored afterwards.
            var itemsSource = _dataGrid.ItemsSource;
            _dataGrid.ItemsSource = null;

            for (int i = _dataGrid.Columns.Count - 1; i >= 0; i--) {
                _dataGrid.Columns.RemoveAt(i);
            }

            _dataGrid.ItemsSource = itemsSource;

            // Bouw de kolommen opnieuw op nadat Avalonia zijn (eventueel nog
            // pending) reset-werk heeft afgerond, zodat de kolomcollectie al in
            // een stabiele toestand is wanneer we erop bouwen.
            Dispatcher.UIThread.Post(() => {
                try {
                    RebuildGridColumnsCore();
                }
                catch (ArgumentOutOfRangeException innerEx) {
                    // Zelfde behandeling als de eerste keer: log en negeer zodat
                    // de exception niet buiten de control lekt.
                    AppLogger.Log(
                        $"[DataTable] Kolom-herstel faalde opnieuw; tabel blijft voorlopig zonder " +
                        $"kolommen i.p.v. crashen.{Environment.NewLine}{innerEx}");
                }
            }, DispatcherPriority.Loaded);
        }
        catch (Exception ex) {
            AppLogger.Log(
                $"[DataTable] Kolom-herstel wierp zelf een exception; genegeerd om de app niet te " +
                $"laten crashen.{Environment.NewLine}{ex}");
        }
    }

    protected virtual void SetupDataGrid() {
        if (_dataGrid == null)
            return;

        RebuildGridColumns();

        // The header background only exists once the grid's own template is applied, which can
        // happen after this method.
        _dataGrid.TemplateApplied += (_, args) => {
            _headerBackground = args.NameScope.Find<Border>("PART_HeaderBackground");
            UpdateHeaderBorder();
        };

        // Resizing the grid changes the space available to the columns, so the max widths are
        // recomputed.
        _dataGrid.SizeChanged += (_, _) => UpdateColumnMaxWidths();

        _dataGrid.SelectionChanged += OnInnerDataGridSelectionChanged;
        _dataGrid.DoubleTapped += OnDataGridDoubleTapped;
        AttachRowActivation();
        _dataGrid.BeginningEdit += OnBeginningEdit;
        _dataGrid.CellEditEnding += OnCellEditEnding;
        _dataGrid.CellEditEnded += OnCellEditEnded;

        // IsReadOnly is copied at setup time.
        _dataGrid.IsReadOnly = IsReadOnly;
    }

    // ---- Regel-statussen (visueel) --------------------------------------------

    /// <summary> Pad naar de property van het item die bepaalt of de rij alleen-lezen is. </summary>
    public string RowIsReadOnlyPath {
        get => GetValue(RowIsReadOnlyPathProperty);
        set => SetValue(RowIsReadOnlyPathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-loading</c> geeft. </summary>
    public string RowLoadingPath {
        get => GetValue(RowLoadingPathProperty);
        set => SetValue(RowLoadingPathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-accented</c> geeft. </summary>
    public string RowAccentPath {
        get => GetValue(RowAccentPathProperty);
        set => SetValue(RowAccentPathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-rejected</c> geeft. </summary>
    public string RowRejectedPath {
        get => GetValue(RowRejectedPathProperty);
        set => SetValue(RowRejectedPathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-warning</c> geeft. </summary>
    public string RowWarningPath {
        get => GetValue(RowWarningPathProperty);
        set => SetValue(RowWarningPathProperty, value);
    }

    /// <summary> Pad naar de property die de tooltip van de rij levert. </summary>
    public string RowToolTipPath {
        get => GetValue(RowToolTipPathProperty);
        set => SetValue(RowToolTipPathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-scoped</c> geeft. </summary>
    public string RowScopePath {
        get => GetValue(RowScopePathProperty);
        set => SetValue(RowScopePathProperty, value);
    }

    /// <summary> Pad naar de property die de rij de class <c>is-agent</c> geeft. </summary>
    public string RowAgentPath {
        get => GetValue(RowAgentPathProperty);
        set => SetValue(RowAgentPathProperty, value);
    }

    /// <summary>
    /// Binding MinHeight to a dynamic resource lets a theme change update the row height.
    /// </summary>
    private void OnLoadingRow(object? sender, DataGridRowEventArgs e) {
        // Minimale rijhoogte uit de theme-resource.
        e.Row[!Layoutable.MinHeightProperty] = new DynamicResourceExtension("ControlHeightMd");

        // Rows are recycled. Handlers left from the previous item are removed before hooking the
        // current one, so stale items cannot toggle classes.
        UnhookRowClassHandlers(e.Row);
        HookRowClass(e.Row, RowLoadingPath, "is-loading");
        HookRowClass(e.Row, RowAccentPath, "is-accented");
        HookRowClass(e.Row, RowRejectedPath, "is-rejected");
        HookRowClass(e.Row, RowWarningPath, "is-warning");
        HookRowClass(e.Row, RowAgentPath, "is-agent");
        HookRowClass(e.Row, RowScopePath, "is-scoped");
        HookRowToolTip(e.Row, RowToolTipPath);
    }

    private void OnUnloadingRow(object? sender, DataGridRowEventArgs e) {
        // The classes and the loader overlay are cleared so that a recycled row does not carry the
        // previous item's state into the next one.
        UnhookRowClassHandlers(e.Row);
        UpdateRowLoaderOverlay(e.Row, false);
        e.Row.Classes.Set("is-loading", false);
        e.Row.Classes.Set("is-accented", false);
        e.Row.Classes.Set("is-rejected", false);
        e.Row.Classes.Set("is-warning", false);
        e.Row.Classes.Set("is-agent", false);
        e.Row.Classes.Set("is-scoped", false);
    }

    /// <summary> Koppelt de property op <paramref name="path"/> aan de CSS-class <paramref name="className"/> van de rij. </summary>
    private void HookRowClass(DataGridRow row, string? path, string className) =>
        HookRowProperty(row, path, (r, item, p) => ApplyRowClass(r, item, p, className));
}
