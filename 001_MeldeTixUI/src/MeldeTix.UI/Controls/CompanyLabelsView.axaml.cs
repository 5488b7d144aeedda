using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Manager > Company Labels. One or more legends, each showing what one or more rules can
/// produce. Where there is more than one, the first matching rule wins and anything unmatched
/// gets the default. The rules map is one global list: it is the same for every plot.
/// </summary>
public partial class CompanyLabelsView : UserControl
{
    private        CompanyLabels?                      _labels;
    private        CompanyLabelLegend?                 _selected;
    private        CompanyLegendRowItem?               _part;
    private        bool                                _loading;
    private        bool                                _syncPosted;
    private readonly ObservableCollection<CompanyLegendRow>     _legendRows = [];
    private          ObservableCollection<CompanyLegendRowItem> _rowItems   = [];
    private readonly ObservableCollection<CompanyLabelRuleRow>  _ruleRows   = [];

    /// <summary>
    /// Fixture types the Model rules can use, downloaded on demand. Empty while that is pending,
    /// which only means the editor has nothing to offer yet.
    /// </summary>
    private IReadOnlyList<CompanyFixtureType> _types = [];

    /// <summary>
    /// The type a key names. A blank key names none; a key we do not have (yet) gets a stand-in
    /// under the key itself.
    /// </summary>
    internal static CompanyFixtureType? TypeFor(string key, IReadOnlyList<CompanyFixtureType> types)
        => string.IsNullOrWhiteSpace(key)
             ? null
             : types.FirstOrDefault(t => t.Key == key)
               ?? new CompanyFixtureType(key, key + " (not in the library)");

    /// <summary>Raised whenever the legends or rules change, so the page can save.</summary>
    public event Action? Changed;

    public CompanyLabelsView()
    {
        InitializeComponent();

        LegendList.ItemsSource = _legendRows;
        RuleList.ItemsSource   = _ruleRows;

        LegendList.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == nameof(ListBox.SelectedItem)
                && !_loading
                && LegendList.SelectedItem is CompanyLegendRow row)
                Select(row.Legend);
        };

        FieldList.PropertyChanged += (_, e) =>
        {
            if (e.Property.Name == nameof(ListBox.SelectedItem)
                && FieldList.SelectedItem is CompanyLegendRowItem row
                && !ReferenceEquals(row, _part))
                SelectPart(row);
        };

        PreviewPaper.Background       = Brushes.White;
        PreviewSymbol.Stroke          = Brushes.Gray;
        TextColorBox.ColorChanged    += (_, e) => SetColor(e.NewColor, fill: false);
        FillColorBox.ColorChanged    += (_, e) => SetColor(e.NewColor, fill: true);
    }

    public void Load(CompanyLabels labels)
    {
        _labels = labels;

        // Older settings have no legends at all; give them the built-in one to start from.
        if (labels.Legends.Count == 0)
        {
            // The clone gets its own Id, and DefaultLegendId then names that Id.
            var seed = CompanyLabels.Fallback.Clone();
            seed.Id = Guid.NewGuid().ToString("N");
            labels.Legends.Add(seed);
            labels.DefaultLegendId = seed.Id;
        }

        RebuildLegends(labels.DefaultLegend);
        RebuildRules();
        // Not awaited. Load returns with an empty type list, and the rules and legend rows are
        // rebuilt a second time when the download completes.
        LoadTypesAsync(labels);
    }

    /// <summary>
    /// The type list for the Model rules is fetched on demand. Nothing else waits on it, so
    /// this just fills the value choices in once it comes back.
    /// </summary>
    private async Task LoadTypesAsync(CompanyLabels labels)
    {
        var types = await CompanyFixtureTypes.LoadAsync();
        // Load may have been called again for other settings while the download was pending; a
        // result for an older CompanyLabels is dropped so it cannot overwrite the current one.
        if (!ReferenceEquals(_labels, labels)) return;

        _types = types;
        RebuildRules();

        // Model rules name a downloaded type, so the legend list wants another look once the
        // library has arrived.
        foreach (var row in _legendRows) row.Refresh();
    }

    private void RebuildLegends(CompanyLabelLegend? select)
    {
        if (_labels is null) return;
        // Clearing and refilling the list changes LegendList.SelectedItem. The guard stops each of
        // those changes from running Select.
        _loading = true;
        try
        {
            _legendRows.Clear();
            foreach (var l in _labels.Legends)
                _legendRows.Add(new CompanyLegendRow(l, UsedBy));
        }
        finally { _loading = false; }

        // With no legend to select, Select hides the editor card.
        Select(select ?? _labels.Legends.FirstOrDefault());
    }

    private string UsedBy(CompanyLabelLegend legend)
    {
        if (_labels is null) return string.Empty;

        var uses = new List<string>();
        // "Default" is listed first, then each rule that points here, in rule order. "-" means the
        // legend is unused.
        if (_labels.DefaultLegend.Id == legend.Id) uses.Add("Default");
        uses.AddRange(_labels.Rules.Where(r => r.LegendId == legend.Id).Select(Describe));

        return uses.Count > 0 ? string.Join(" · ", uses) : "-";
    }

    private void Select(CompanyLabelLegend? legend)
    {
        _selected = legend;
        _loading = true;
        try
        {
            // This fires the LegendList handler, which _loading turns into a no-op instead of a
            // recursive Select.
            LegendList.SelectedItem = _legendRows.FirstOrDefault(r => ReferenceEquals(r.Legend, legend));
            EditorCard.IsVisible = legend is not null;
            if (legend is null) return;

            NameBox.Text = legend.Name;

            var isDefault = _labels?.DefaultLegend.Id == legend.Id;
            DefaultBadge.IsVisible = isDefault;
            MakeDefaultButton.IsVisible = !isDefault;
            // The last legend cannot be removed.
            RemoveLegendButton.IsEnabled = _labels is { Legends.Count: > 1 };

            RebuildRows();
        }
        finally { _loading = false; }

        RefreshPreview();
    }

    private void RebuildRows(CompanyLabelRow? select = null)
    {
        if (_selected is null) return;

        // Unhooked before replacing, so the old collection can no longer post reorder syncs
        // against the new legend.
        _rowItems.CollectionChanged -= OnRowsReordered;
        _rowItems = new ObservableCollection<CompanyLegendRowItem>(
            _selected.Rows.Select(r => new CompanyLegendRowItem(r, OnRowChanged)));
        _rowItems.CollectionChanged += OnRowsReordered;

        FieldList.ItemsSource = _rowItems;
        SelectPart(_rowItems.FirstOrDefault(r => ReferenceEquals(r.Row, select))
                   ?? _rowItems.FirstOrDefault());
    }

    /// <summary>
    /// Every edit to a row funnels through here, so the page saves and the preview stays live.
    /// </summary>
    private void OnRowChanged(CompanyLegendRowItem row)
    {
        if (_loading) return;

        if (ReferenceEquals(row, _part)) ColorTitle.Text = row.Title;
        Touched();
    }

    /// <summary>
    /// Dragging a row fires Remove and Add. Wait until they have settled so only the final
    /// order counts.
    /// </summary>
    private void OnRowsReordered(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_syncPosted) return;
        _syncPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared first, so a change made after this point can post another sync.
            _syncPosted = false;
            // A count that differs means _rowItems no longer mirrors the legend's rows, for
            // example mid-rebuild, so nothing is copied back.
            if (_selected is null || _rowItems.Count != _selected.Rows.Count) return;

            var rows = _rowItems.Select(r => r.Row).ToList();
            // A drag that ends in the original order saves nothing.
            if (rows.SequenceEqual(_selected.Rows)) return;

            _selected.Rows = rows;
            Touched();
        });
    }

    private void SelectPart(CompanyLegendRowItem? row)
    {
        _part = row;
        ColorPanel.IsVisible = row is not null;
        if (row is not null)
        {
            // Select calls this while _loading is already set. Restoring the previous value
            // instead of clearing it keeps Select's guard in place until Select itself ends.
            var wasLoading = _loading;
            _loading = true;
            try
            {
                // _part is already this row, so the FieldList handler ignores the change this
                // raises and does not call back in here.
                if (!ReferenceEquals(FieldList.SelectedItem, row)) FieldList.SelectedItem = row;
                ColorTitle.Text = row.Title;
                // With _loading set, the ColorChanged events raised here reach SetColor and
                // return. The shown colors are therefore never written back, so a row with no Fill
                // does not get the white fallback stored as "#FFFFFF".
                TextColorBox.Color = Parse(row.Row.TextColor, Colors.Black);
                // A row without a Fill shows white here, but keeps null until a color is picked.
                FillColorBox.Color = Parse(row.Row.Fill, Colors.White);
                NoFillButton.IsVisible = row.Row.Fill is not null;
            }
            finally { _loading = wasLoading; }
        }
        RefreshPreview();
    }

    /// <summary>Clicking a part in the preview selects it. Setting the value does the rest.</summary>
    private void OnPreviewLineTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Only items in the current collection can be selected. Lines from a throwaway preview, or
        // from a legend that has since been replaced, are ignored.
        if ((sender as Control)?.DataContext is CompanyLegendPreviewLine line
            && _rowItems.Contains(line.Row))
            SelectPart(line.Row);
    }

    private void OnAddRow(object? sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        var row = new CompanyLabelRow();
        _selected.Rows.Add(row);
        // The newly added row becomes the selected part.
        RebuildRows(row);
        Touched();
    }

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if (_selected is null || (sender as Control)?.DataContext is not CompanyLegendRowItem item) return;
        _selected.Rows.Remove(item.Row);
        // After a removal, the selection falls back to the first row.
        RebuildRows();
        Touched();
    }

    private void OnAddFieldToRow(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control host || host.DataContext is not CompanyLegendRowItem item) return;

        // Only the fields this row is not already using.
        var menu = new MenuFlyout();
        // If the row already uses every field, the menu is empty.
        foreach (var field in FixtureFields.All.Where(f => !item.Row.Fields.Contains(f.Key)))
        {
            var key = field.Key;
            var entry = new MenuItem { Header = field.Name };
            entry.Click += (_, _) => item.Add(key);
            menu.Items.Add(entry);
        }

        menu.ShowAt(host);
    }

    /// <summary>Clicking a field pill offers to move it along its row or to remove it.</summary>
    private void OnPillClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control host || host.DataContext is not CompanyLegendPill pill) return;
        var row = pill.Owner;
        var at  = row.Row.Fields.IndexOf(pill.Key);

        var menu = new MenuFlyout();
        void AddMenuItem(string header, bool enabled, Action act)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }

        // The first field cannot move left, and the last cannot move right.
        AddMenuItem("Move left",  at > 0,                          () => row.Move(pill.Key, -1));
        AddMenuItem("Move right", at < row.Row.Fields.Count - 1,   () => row.Move(pill.Key,  1));
        AddMenuItem("Remove",     true,                            () => row.Remove(pill.Key));

        menu.ShowAt(host);
    }

    private void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        // Unchanged text raises no save.
        if (_loading || _selected is null || _selected.Name == NameBox.Text) return;
        _selected.Name = NameBox.Text ?? string.Empty;
        Touched();
    }

    private void SetColor(Color c, bool fill)
    {
        if (_loading || _part is null) return;
        // Alpha is dropped. For example, a half-transparent red (A=128, R=255, G=0, B=0) is stored
        // as "#FF0000".
        var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        if (fill) _part.Row.Fill = hex; else _part.Row.TextColor = hex;
        // Once a fill is set, it can be cleared again.
        NoFillButton.IsVisible = _part.Row.Fill is not null;
        _part.RefreshColors();
        Touched();
    }

    private void OnNoFill(object? sender, RoutedEventArgs e)
    {
        if (_part is null) return;
        _part.Row.Fill = null;
        NoFillButton.IsVisible = false;
        _part.RefreshColors();
        Touched();
    }

    private void OnNewLegend(object? sender, RoutedEventArgs e)
    {
        if (_labels is null) return;

        var legend = new CompanyLabelLegend
        {
            Name = "New legend",
            Rows = CompanyLabels.NewRows()
        };
        _labels.Legends.Add(legend);
        RebuildLegends(legend);
        // RebuildLegends has already refreshed the editor and preview, so only the save is needed.
        Changed?.Invoke();

        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void OnDuplicateLegend(object? sender, RoutedEventArgs e)
    {
        if (_labels is null || _selected is null) return;

        var copy = _selected.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name = _selected.DisplayName + " copy";
        _labels.Legends.Add(copy);
        RebuildLegends(copy);
        Changed?.Invoke();
    }

    private void OnMakeDefault(object? sender, RoutedEventArgs e)
    {
        if (_labels is null || _selected is null) return;
        _labels.DefaultLegendId = _selected.Id;
        RebuildLegends(_selected);
        Changed?.Invoke();
    }

    private async void OnRemoveLegend(object? sender, RoutedEventArgs e)
    {
        // The count check means at least one legend always remains, so Legends[0] below exists.
        if (_labels is null || _selected is null || _labels.Legends.Count <= 1) return;

        var uses = _labels.Rules.Count(r => r.LegendId == _selected.Id);
        var question = uses == 0
            ? $"Remove the legend \"{_selected.DisplayName}\"? Plots that use it get the default legend."
            : $"Remove the legend \"{_selected.DisplayName}\" and the {uses} rule(s) that use it? "
              + "Plots that use it get the default legend.";

        if (!await DialogService.Instance.ConfirmDestructiveAsync("Remove legend", question, "Remove", "Cancel"))
            return;

        var removed = _selected;
        _labels.Legends.Remove(removed);
        _labels.Rules.RemoveAll(r => r.LegendId == removed.Id);
        // If the removed legend was the default, the first remaining legend becomes the default.
        if (_labels.DefaultLegendId == removed.Id) _labels.DefaultLegendId = _labels.Legends[0].Id;

        // Rule rows list the legends as choices and the removed legend's rules are gone, so they
        // are rebuilt as well as the legend rows.
        RebuildRules();
        RebuildLegends(_labels.DefaultLegend);
        Changed?.Invoke();
    }

    /// <summary>
    /// Rules and their value choices are both derived from the field and the loaded types, so
    /// anything that changes one rebuilds the other.
    /// </summary>
    private void RebuildRules()
    {
        _ruleRows.Clear();
        if (_labels is null) return;

        foreach (var r in _labels.Rules)
            _ruleRows.Add(new CompanyLabelRuleRow(r, _labels.Legends, _types, OnRuleChanged));

        RuleList.IsVisible = _ruleRows.Count > 0;
    }

    private void OnRuleChanged()
    {
        foreach (var row in _legendRows) row.Refresh();
        Changed?.Invoke();
    }

    private void OnAddRule(object? sender, RoutedEventArgs e)
    {
        if (_labels is null) return;

        // A new rule points at the first legend that is not the default, falling back to the
        // default when there is no other.
        var legend = _labels.Legends.FirstOrDefault(l => l.Id != _labels.DefaultLegend.Id)
                     ?? _labels.DefaultLegend;

        _labels.Rules.Add(new CompanyLabelRule
        {
            Field = FixtureFields.UserField(1),
            LegendId = legend.Id
        });

        RebuildRules();
        // Refreshes the "used by" text on every legend and saves.
        OnRuleChanged();
    }

    private void OnRemoveRule(object? sender, RoutedEventArgs e)
    {
        if (_labels is null || (sender as Control)?.DataContext is not CompanyLabelRuleRow row) return;
        _labels.Rules.Remove(row.Rule);
        RebuildRules();
        OnRuleChanged();
    }

    /// <summary>The type a Model rule names gets shown as its type, not as its key.</summary>
    private string Describe(CompanyLabelRule rule)
        => rule.Field == FixtureFields.Model && TypeFor(rule.Value, _types) is { } type
             ? $"{LabelFieldKeys.DisplayName(rule.Field)} is {type.Name}"
             : rule.Description;

    /// <summary>Anything that changes what a fixture would be labelled with saves, live.</summary>
    private void Touched()
    {
        foreach (var row in _legendRows.Where(r => ReferenceEquals(r.Legend, _selected)))
            row.Refresh();
        RefreshPreview();
        Changed?.Invoke();
    }

    /// <summary>A fixture as it would print, under the fields it is made of.</summary>
    private void RefreshPreview()
    {
        if (_selected is null) return;

        // The part being edited is outlined in the canvas selection color.
        var highlight = new SolidColorBrush(
            this.TryFindResource("CanvasSelectionColor", ActualThemeVariant, out var found) && found is Color color
                ? color
                : Colors.Orange);

        var lines = new List<CompanyLegendPreviewLine>();
        // An empty legend is previewed with the rows it draws by default. These are throwaway
        // items with a no-op callback, so they never match _part and cannot be picked by tapping.
        foreach (var part in _selected.IsEmpty
                 ? _selected.DrawnRows.Select(r => new CompanyLegendRowItem(r, _ => { }))
                 : _rowItems.Where(r => r.Row.Fields.Count > 0))
        {
            var text = string.Join(part.Row.Separator, part.Row.Fields.Select(SampleOf));
            lines.Add(new CompanyLegendPreviewLine(part, text,
                part.Row.Size, IsBold: lines.Count == 0, part.TextBrush, part.FillBrush,
                ReferenceEquals(part, _part) ? highlight : (IBrush)Brushes.Transparent));
        }

        PreviewLines.ItemsSource = lines;
    }

    private static readonly Dictionary<string, string> SampleValues = new()
    {
        [FixtureFields.FixtureId]       = "12",
        [FixtureFields.Model]           = "ESPRITE",
        [FixtureFields.Manufacturer]    = "Robe",
        [FixtureFields.Mode]            = "Standard",
        [FixtureFields.Universe]        = "2",
        [FixtureFields.Address]         = "243",
        [FixtureFields.UniverseAddress] = FixtureFields.FormatUniverseAddress(2, 243),
        [FixtureFields.Footprint]       = "34",
        [FixtureFields.Position]   = "T1",
        [FixtureFields.Purpose]         = "Key",
        [FixtureFields.Circuit]     = "P1",
        [FixtureFields.CircuitNumber]   = "3",
        [FixtureFields.Wattage]         = "1200 W",
        [FixtureFields.Amperage]        = "5.2 A",
        [FixtureFields.Layer]           = "Lighting",
        [FixtureFields.Class]           = "Spots",
        [FixtureFields.System]          = "Main",
    };

    private static string SampleOf(string key)
        => SampleValues.GetValueOrDefault(key)
           ?? (FixtureFields.UserFieldNumber(key) > 0 ? "Text" : LabelFieldKeys.DisplayName(key));

    internal static Color Parse(string? hex, Color fallback)
        => Color.TryParse(hex, out var c) ? c : fallback;
}
