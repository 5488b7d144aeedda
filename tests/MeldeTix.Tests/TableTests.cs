/*
 * Headless Avalonia tests for the MeldeTix.UI table, list, splitter, card grid, button group and
 * Markdown controls. Each test builds a control with the helpers below and places it in a window
 * with Show. It then drives it through real mouse, keyboard and drag events, or through the
 * control's own API, and checks the visible rows, the bound Row objects or the visual parts. Pump
 * must run after each change so that queued dispatcher work and layout finish before anything is
 * read. The persistence tests share PreferencesService.Preferences: they write under a random key
 * and build a second control with that key to prove the stored value is read back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using ListBox = MeldeTix.UI.Controls.ListBox;
using ListBoxItem = MeldeTix.UI.Controls.ListBoxItem;

namespace MeldeTix.Tests;

// G1–G4, G6, G8: DataTable, ListBox, ResizableSplitter, CardGrid, MarkdownText and the input mask.
public class TableTests
{
    /// <summary>
    /// Row model for the tests. Only Name and IsChecked raise PropertyChanged. ToString returns
    /// Name, so string.Join over rows or selections yields a comma list of names.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private string _name = "";
        private bool _isChecked;
        public string Name { get => _name; set { _name = value; Changed(nameof(Name)); } }
        public int Size { get; set; }
        public string Secret { get; set; } = "";
        public bool IsChecked { get => _isChecked; set { _isChecked = value; Changed(nameof(IsChecked)); } }
        public bool CanCheck { get; set; } = true;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        public override string ToString() => Name;
    }

    /// <summary>
    /// The rows are unsorted: Beta/2, Alpha/10, Gamma/1. Only Beta has a Secret, and it is "alpha",
    /// so a search for "alpha" can show whether hidden text is matched.
    /// </summary>
    private static List<Row> Rows() =>
    [
        new() { Name = "Beta", Size = 2, Secret = "alpha" },
        new() { Name = "Alpha", Size = 10 },
        new() { Name = "Gamma", Size = 1 },
    ];

    /// <summary>
    /// The key defaults to a fresh GUID, so unrelated tests never read each other's stored sort,
    /// widths or hidden columns. Both columns are added before setup runs, so setup can also change
    /// them.
    /// </summary>
    private static DataTable Table(IEnumerable<Row> rows, string? key = null, Action<DataTable>? setup = null)
    {
        var table = new DataTable { ItemsSource = rows, PersistenceKey = key ?? Guid.NewGuid().ToString("N") };
        table.Columns.Add(new DataTableColumn { Header = "Name", BindingPath = "Name", IsReadOnly = false });
        // Markup may set IsReadOnly before BindingPath.
        table.Columns.Add(new DataTableColumn { Header = "Size", IsReadOnly = false, BindingPath = "Size" });
        // Runs after the columns exist, which lets a caller set DefaultSortBy or selection mode on
        // a complete table.
        setup?.Invoke(table);
        return table;
    }

    private static Window Show(Control content)
    {
        // A fixed 600×400 window gives every test the same layout, which the width and position
        // checks depend on.
        var window = new Window { Width = 600, Height = 400, Content = content };
        window.Show();
        Pump();
        return window;
    }

    /// <summary>
    /// Runs five rounds of queued UI jobs plus a forced render tick. Work that queues more work,
    /// such as template application followed by layout, gets several passes to settle.
    /// </summary>
    private static void Pump()
    {
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    // Waits for work that a timer posts back to the UI thread (the search debounce).
    private static void WaitFor(Func<bool> done)
    {
        // Polls at most 200 times with 10 ms sleeps, about two seconds. If done never becomes
        // true, the loop just ends and the test's own assertions report the failure.
        for (var i = 0; i < 200 && !done(); i++)
        {
            Thread.Sleep(10);
            Dispatcher.UIThread.RunJobs();
        }
        Pump();
    }

    /// <summary>
    /// Reads the inner grid's ItemsSource, which is the sorted and filtered view, not the list
    /// passed in.
    /// </summary>
    private static List<string> Shown(DataTable table) =>
        table.InnerDataGrid!.ItemsSource!.Cast<Row>().Select(r => r.Name).ToList();

    /// <summary>
    /// Matches only parts whose TemplatedParent is this control, so a same-named part inside a
    /// nested templated control is not picked. First throws if the part is absent.
    /// </summary>
    private static T Part<T>(TemplatedControl control, string name) where T : Control =>
        control.GetVisualDescendants().OfType<T>().First(c => c.Name == name && c.TemplatedParent == control);

    internal static void Click(Window window, Control target, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // Presses and releases at the target's centre, converted into window coordinates because
        // the headless input methods take window points.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left, modifiers);
        window.MouseUp(point, MouseButton.Left, modifiers);
        Pump();
    }

    [AvaloniaFact]
    public void Table_sorts_by_its_default_and_remembers_a_changed_sort_for_the_next_table()
    {
        var key = Guid.NewGuid().ToString("N");
        // The default "Size DESC" orders sizes 10, 2, 1, which gives Alpha, Beta, Gamma.
        var table = Table(Rows(), key, t => t.DefaultSortBy = "Size DESC");
        Show(table);
        Assert.Equal(["Alpha", "Beta", "Gamma"], Shown(table));

        var view = Assert.IsType<DataGridCollectionView>(table.InnerDataGrid!.ItemsSource);
        // Changing the view's sort descriptions directly must be enough for the table to store the
        // new order as "Name DESC" under its key.
        view.SortDescriptions.Clear();
        view.SortDescriptions.Add(DataGridSortDescription.FromPath("Name", ListSortDirection.Descending));
        Pump();
        Assert.Equal("Name DESC", PreferencesService.Preferences.Get<string>($"DataTable.{key}.SortOrder"));

        // Same key and same default, but the stored Name DESC wins: Gamma, Beta, Alpha.
        var next = Table(Rows(), key, t => t.DefaultSortBy = "Size DESC");
        Show(next);
        Assert.Equal(["Gamma", "Beta", "Alpha"], Shown(next));
    }

    [AvaloniaFact]
    public void Clicking_a_plain_column_header_sorts_up_then_down()
    {
        var table = Table(Rows(), setup: t => t.DefaultSortBy = "Name");
        var window = Show(table);
        // Zero-width headers are skipped and the rest are ordered by X, so ElementAt(1) is the
        // Size header.
        var size = table.InnerDataGrid!.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .Where(h => h.Bounds.Width > 0).OrderBy(h => h.Bounds.X).ElementAt(1);
        // First click sorts Size ascending (1, 2, 10 → Gamma, Beta, Alpha). The second click
        // reverses it.
        Click(window, size);
        Assert.Equal(["Gamma", "Beta", "Alpha"], Shown(table));
        Click(window, size);
        Assert.Equal(["Alpha", "Beta", "Gamma"], Shown(table));
    }

    /// <summary>
    /// Expected values follow the source order Beta, Alpha, Gamma, with the edited value in the
    /// first row. None with several rows counts the trailing number up by one. Same copies the
    /// text. Auto on Size steps by FillStep 5 (10, 15, 20). Single selection leaves the other rows
    /// unchanged.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(DataTableFillMode.None, DataGridSelectionMode.Extended, "Name", "Pos 7", "Pos 7,Pos 8,Pos 9")]
    [InlineData(DataTableFillMode.Same, DataGridSelectionMode.Extended, "Name", "Pos 7", "Pos 7,Pos 7,Pos 7")]
    [InlineData(DataTableFillMode.Auto, DataGridSelectionMode.Extended, "Size", "10", "10,15,20")]
    [InlineData(DataTableFillMode.None, DataGridSelectionMode.Single, "Name", "Pos 7", "Pos 7,Alpha,Gamma")]
    public void Editing_a_cell_fills_the_other_selected_rows_by_the_fill_rule(
        DataTableFillMode mode, DataGridSelectionMode selection, string column, string typed, string expected)
    {
        var rows = Rows();
        var table = Table(rows, setup: t => t.SelectionMode = selection);
        foreach (var c in table.Columns.Cast<DataTableColumn>())
        {
            c.FillMode = mode;
            c.FillStep = 5;
        }
        Show(table);
        var grid = table.InnerDataGrid!;
        // rows[0] is selected first and the others are added after it; with Single selection only
        // rows[0] is selected.
        grid.SelectedItem = rows[0];
        if (selection != DataGridSelectionMode.Single)
            foreach (var r in rows.Skip(1)) grid.SelectedItems.Add(r);
        grid.CurrentColumn = table.Columns.Cast<DataTableColumn>().First(c => c.BindingPath == column);
        Assert.True(grid.BeginEdit());
        Pump();
        // Single asserts that exactly one editor TextBox exists while the cell is in edit mode.
        grid.GetVisualDescendants().OfType<TextBox>().Single().Text = typed;
        Assert.True(grid.CommitEdit());
        Pump();

        Assert.Equal(expected, string.Join(",", rows.Select(r => column == "Name" ? r.Name : r.Size.ToString())));
    }

    [AvaloniaFact]
    public void A_dragged_column_width_is_stored_and_used_by_the_next_table()
    {
        var key = Guid.NewGuid().ToString("N");
        var table = Table(Rows(), key);
        var window = Show(table);
        var grid = table.InnerDataGrid!;
        // Before any drag the columns exactly fill the grid's width (rounded to whole pixels).
        Assert.Equal(grid.Bounds.Width, grid.Columns.Sum(c => c.ActualWidth), 0);

        var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().First(h => h.Bounds.Width > 0);
        // Grabs two pixels inside the right edge of the first visible header, where the resize
        // grip is.
        var edge = header.TranslatePoint(new Point(header.Bounds.Width - 2, header.Bounds.Height / 2), window)!.Value;
        var before = grid.Columns[0].ActualWidth;
        window.MouseMove(edge);
        window.MouseDown(edge, MouseButton.Left);
        // The 40-pixel move is split into two steps, so the drag passes through an intermediate
        // position before the release.
        window.MouseMove(edge + new Point(20, 0));
        window.MouseMove(edge + new Point(40, 0));
        window.MouseUp(edge + new Point(40, 0), MouseButton.Left);
        Pump();

        // Widths are stored as a dictionary keyed by column, here "Name", and hold the dragged
        // width.
        var saved = PreferencesService.Preferences.Get<Dictionary<string, double>>($"DataTable.{key}.ColumnWidths");
        Assert.Equal(before + 40, saved!["Name"], 0);

        var next = Table(Rows(), key);
        // Replacing the window content builds the second table in the same layout, so its width
        // can be compared exactly.
        window.Content = next;
        Pump();
        Assert.Equal(before + 40, next.InnerDataGrid!.Columns[0].ActualWidth, 0);

        // Resetting must remove the stored entry entirely, not just store defaults.
        next.ResetColumnWidths();
        Assert.False(PreferencesService.Preferences.Has($"DataTable.{key}.ColumnWidths"));
    }

    [AvaloniaFact]
    public void Search_filters_rows_but_not_secrets_shows_no_results_and_clears_back_to_the_sorted_rows()
    {
        var table = Table(Rows(), setup: t => t.DefaultSortBy = "Name");
        Show(table);
        var empty = Part<ScrollViewer>(table, "PART_EmptyScroll");

        // Search is applied after a debounce on another thread, so WaitFor waits for IsSearching
        // to clear. Only Alpha matches, even though Beta's Secret is "alpha".
        table.SearchText = "alpha";
        WaitFor(() => !table.IsSearching);
        Assert.Equal(["Alpha"], Shown(table));
        Assert.False(empty.IsVisible);

        // With no match the grid is empty and the empty-state scroller shows a NoState titled "No
        // results".
        table.SearchText = "zzz";
        WaitFor(() => !table.IsSearching);
        Assert.Empty(Shown(table));
        Assert.True(empty.IsVisible);
        Assert.Equal("No results", Part<NoState>(table, "PART_EmptyState").Title);

        // Clearing the search needs only a Pump, not WaitFor, and restores all rows in the Name
        // order.
        table.SearchText = "";
        Pump();
        Assert.Equal(["Alpha", "Beta", "Gamma"], Shown(table));
        Assert.False(empty.IsVisible);
    }

    [AvaloniaFact]
    public void A_column_hidden_from_the_columns_menu_stays_hidden_in_the_next_table()
    {
        var key = Guid.NewGuid().ToString("N");
        var table = Table(Rows(), key);
        Show(table);
        // The columns popup holds a Border around a Panel with one CheckBox per column, labelled
        // with its header.
        var menu = (Panel)((Border)Part<Popup>(table, "PART_ColumnsPopup").Child!).Child!;
        var sizeBox = menu.Children.OfType<CheckBox>().Single(c => (string?)c.Content == "Size");
        // Unticking hides the Size column at once, without a Pump.
        sizeBox.IsChecked = false;
        Assert.False(table.InnerDataGrid!.Columns[1].IsVisible);

        var next = Table(Rows(), key);
        Show(next);
        // A new table with the same key starts with Size hidden and Name still visible.
        Assert.False(next.InnerDataGrid!.Columns[1].IsVisible);
        Assert.True(next.InnerDataGrid.Columns[0].IsVisible);
    }

    [AvaloniaFact]
    public void Ticking_all_rows_skips_rows_that_cannot_be_ticked()
    {
        var rows = Rows();
        // Gamma cannot be ticked, so ticking all must leave it false.
        rows[2].CanCheck = false;
        var table = Table(rows, setup: t =>
        {
            t.ShowCheckboxColumn = true;
            t.CheckboxBinding = nameof(Row.IsChecked);
            t.CheckboxEnabledBinding = nameof(Row.CanCheck);
        });
        CheckedChangedEventArgs? last = null;
        table.CheckedChanged += (_, e) => last = e;
        Show(table);

        // SelectAll ticks two of the three rows. The last CheckedChanged carries the same count
        // and the total of 3.
        table.SelectAll();
        Assert.Equal(2, table.CheckedCount);
        Assert.Equal([true, true, false], rows.Select(r => r.IsChecked));
        Assert.Equal(2, last!.CheckedCount);
        Assert.Equal(3, last.TotalCount);

        table.DeselectAll();
        Assert.Equal(0, table.CheckedCount);
    }

    [AvaloniaFact]
    public void The_tick_all_box_shows_whole_in_its_header_and_ticks_every_row()
    {
        var rows = Rows();
        var table = Table(rows, setup: t => { t.ShowCheckboxColumn = true; t.CheckboxBinding = nameof(Row.IsChecked); });
        var window = Show(table);
        // The tick-all box is the only CheckBox inside a column header. Any other box belongs to a
        // row.
        var boxes = table.InnerDataGrid!.GetVisualDescendants().OfType<CheckBox>().ToList();
        var all = boxes.Single(b => b.FindAncestorOfType<DataGridColumnHeader>() != null);
        var first = boxes.First(b => b != all);

        // The header box sits within one pixel of the row box's X position.
        Assert.Equal(first.Bounds.Size, all.Bounds.Size);   // as large as a row's box, right above it
        Assert.Equal(first.TranslatePoint(default, window)!.Value.X, all.TranslatePoint(default, window)!.Value.X, 1.0);
        // A real click on the header box must tick every row.
        Click(window, all);
        Assert.All(rows, r => Assert.True(r.IsChecked));
    }

    /// <summary>
    /// With a maximum of 99, "a" is rejected as a non-digit, "7" is kept, and "123" is rejected
    /// whole because it exceeds 99, so the box stays empty.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("a", "")]
    [InlineData("7", "7")]
    [InlineData("123", "")]
    public void A_digits_only_cell_refuses_letters_and_values_over_its_maximum(string typed, string expected)
    {
        var table = Table(Rows());
        var size = (DataTableColumn)table.Columns[1];
        size.DigitsOnly = true;
        size.MaxInputValue = 99;
        var window = Show(table);
        var grid = table.InnerDataGrid!;
        grid.SelectedItem = grid.ItemsSource!.Cast<object>().First();
        grid.CurrentColumn = size;
        grid.BeginEdit();
        Pump();
        var box = grid.GetVisualDescendants().OfType<TextBox>().Single();
        // The box is cleared and focused first, so the typed text is the only input and goes to
        // this box.
        box.Text = "";
        box.Focus();
        window.KeyTextInput(typed);
        Assert.Equal(expected, box.Text ?? "");
    }

    private static ListBox List(ObservableCollection<Row> rows, Action<ListBox> setup)
    {
        // The list has one star-width Name column. Each caller supplies the selection or drag mode
        // through setup.
        var list = new ListBox { ItemsSource = rows };
        list.Columns.Add(new ListBoxColumn { Header = "Name", BindingPath = "Name", Width = "*" });
        setup(list);
        return list;
    }

    /// <summary>
    /// An ObservableCollection, so reorders and cross-list moves show up in the collection itself.
    /// </summary>
    private static ObservableCollection<Row> ListRows() => [new() { Name = "a" }, new() { Name = "b" }, new() { Name = "c" }, new() { Name = "d" }];

    /// <summary>
    /// The realized items in visual order, re-read after a reorder because positions change.
    /// </summary>
    private static List<ListBoxItem> Items(ListBox list) => list.GetVisualDescendants().OfType<ListBoxItem>().ToList();

    [AvaloniaFact]
    public void Multi_click_selection_takes_ranges_with_shift_and_toggles_with_ctrl()
    {
        var rows = ListRows();
        var list = List(rows, l => l.MultiClickSelect = true);
        var window = Show(list);
        var items = Items(list);

        // Click a, then Shift-click c for the range a–c, then Control-click b to toggle it off,
        // leaving a and c. IsSelected on the items must match.
        Click(window, items[0]);
        Click(window, items[2], RawInputModifiers.Shift);
        Assert.Equal("a,b,c", string.Join(",", list.SelectedItems));
        Click(window, items[1], RawInputModifiers.Control);
        Assert.Equal("a,c", string.Join(",", list.SelectedItems));
        Assert.Equal([true, false, true, false], items.Select(i => i.IsSelected));

        // A plain click selects only d. Shift+Up then extends the range to c, giving "c,d".
        Click(window, items[3]);
        window.KeyPress(Key.Up, RawInputModifiers.Shift, PhysicalKey.ArrowUp, null);
        Assert.Equal("c,d", string.Join(",", list.SelectedItems));
    }

    [AvaloniaFact]
    public void Check_box_selection_counts_and_click_selection_keeps_one_item()
    {
        var rows = ListRows();
        var list = List(rows, l => l.CanSelect = true);
        var window = Show(list);
        // Clicking b's CheckBox selects it. ItemCountText reads "(selected/total)".
        Click(window, Items(list)[1].GetVisualDescendants().OfType<CheckBox>().Single());
        Assert.Equal(["b"], list.SelectedItems.Select(i => i.ToString()));
        Assert.Equal("(1/4)", list.ItemCountText);
        list.SelectAll();
        Assert.Equal("(4/4)", list.ItemCountText);

        // In click-select mode a click sets SelectedItem and Down moves it to c, while
        // SelectedItems stays empty.
        var single = List(ListRows(), l => l.CanClickSelect = true);
        window.Content = single;
        Pump();
        Click(window, Items(single)[1]);
        Assert.Equal("b", single.SelectedItem?.ToString());
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.Equal("c", single.SelectedItem?.ToString());
        Assert.Empty(single.SelectedItems);
    }

    /// <summary>
    /// Packs the dragged item, its source collection and its source ListBox under the ListBox
    /// formats, the data the drop handler reads.
    /// </summary>
    private static DataObject DragOf(ListBox source, IList<Row> rows, Row item)
    {
        var data = new DataObject();
        data.Set(ListBox.ItemFormat, item);
        data.Set(ListBox.SourceListFormat, rows);
        data.Set(ListBox.SourceListBoxFormat, source);
        return data;
    }

    private static void Drop(Window window, Control target, DataObject data, double y)
    {
        // y is measured inside the target row, so a small y lands near its top and Height − 3
        // lands near its bottom.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, y), window)!.Value;
        // Enter, Over and Drop are sent in order with the Move effect, as a real drag would
        // produce them.
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Move, RawInputModifiers.None);
        Pump();
    }

    [AvaloniaFact]
    public void Dropping_a_selection_below_a_row_moves_it_as_a_block_in_order()
    {
        var rows = ListRows();
        var list = List(rows, l => { l.CanReorder = true; l.MultiClickSelect = true; });
        var window = Show(list);
        var items = Items(list);
        // a and b are selected. Dragging b carries both as a block.
        Click(window, items[0]);
        Click(window, items[1], RawInputModifiers.Control);

        // Dropping near c's bottom edge puts the block after c, keeping a before b: c,a,b,d.
        Drop(window, items[2], DragOf(list, rows, rows[1]), items[2].Bounds.Height - 3);
        Assert.Equal("c,a,b,d", string.Join(",", rows));

        // Dropping d near the top of the first row puts it before c: d,c,a,b.
        Drop(window, Items(list)[0], DragOf(list, rows, rows[3]), 3);
        Assert.Equal("d,c,a,b", string.Join(",", rows));
    }

    [AvaloniaFact]
    public void Dragging_to_another_list_moves_the_item_only_when_both_allow_it()
    {
        var left = ListRows();
        var right = new ObservableCollection<Row>([new Row { Name = "x" }]);
        var source = List(left, l => l.CanDragDrop = true);
        var target = List(right, l => l.CanDragDrop = true);
        var window = Show(new StackPanel { Children = { source, target } });

        // With both lists allowing it, a leaves the source and is added to the target after x.
        Drop(window, Items(target)[0], DragOf(source, left, left[0]), 3);
        Assert.Equal("x,a", string.Join(",", right));
        Assert.Equal("b,c,d", string.Join(",", left));

        // With the source no longer allowing drag and drop, the same drop leaves the target
        // unchanged.
        source.CanDragDrop = false;
        Drop(window, Items(target)[0], DragOf(source, left, left[0]), 3);
        Assert.Equal("x,a", string.Join(",", right));
    }

    [AvaloniaFact]
    public void Splitter_keeps_a_dragged_first_pane_size_for_the_next_splitter()
    {
        var key = Guid.NewGuid().ToString("N");
        // A local factory, so both splitters share the same SaveKey and settings.
        ResizableSplitter Splitter() => new()
        {
            SaveKey = key, FixedPane = SplitterFixedPane.First, DefaultFirstPaneSize = 200,
            FirstPane = new Border(), SecondPane = new Border(),
        };
        var splitter = Splitter();
        var window = Show(splitter);
        var handle = Part<Control>(splitter, "PART_Handle");
        var first = Part<Control>(splitter, "PART_FirstPane");
        // The first pane starts at DefaultFirstPaneSize, 200.
        Assert.Equal(200, first.Bounds.Width, 0);

        var grip = handle.TranslatePoint(new Point(handle.Bounds.Width / 2, 50), window)!.Value;
        // Dragging the handle 60 pixels right widens the first pane to 260.
        window.MouseDown(grip, MouseButton.Left);
        window.MouseMove(grip + new Point(60, 0));
        window.MouseUp(grip + new Point(60, 0), MouseButton.Left);
        Pump();
        Assert.Equal(260, first.Bounds.Width, 0);

        // A new splitter with the same key starts at the stored 260, not the default.
        var next = Splitter();
        window.Content = next;
        Pump();
        Assert.Equal(260, Part<Control>(next, "PART_FirstPane").Bounds.Width, 0);
    }

    [AvaloniaFact]
    public void Card_grid_search_hides_cards_and_shows_empty_and_no_results_states()
    {
        var grid = new CardGrid { TitlePath = "Name", ItemsSource = Rows(), EmptyTitle = "No fixtures" };
        var window = Show(grid);
        var cards = grid.GetVisualDescendants().OfType<CardGridItem>().ToList();
        var state = Part<NoState>(grid, "PART_EmptyState");
        // Cards keep the source order Beta, Alpha, Gamma, with no sorting.
        Assert.Equal(["Beta", "Alpha", "Gamma"], cards.Select(c => c.Title));

        // "gam" leaves only Gamma visible. The empty state stays hidden while any card is shown.
        grid.SearchText = "gam";
        Pump();
        Assert.Equal([false, false, true], cards.Select(c => c.IsVisible));
        Assert.False(state.IsVisible);

        grid.SearchText = "zzz";
        Pump();
        Assert.True(state.IsVisible);
        Assert.Equal("No results", state.Title);

        // An empty source with no search shows EmptyTitle instead of "No results".
        grid.ItemsSource = new List<Row>();
        grid.SearchText = "";
        Pump();
        Assert.True(state.IsVisible);
        Assert.Equal("No fixtures", state.Title);
    }

    [AvaloniaFact]
    public void Button_group_joins_its_visible_buttons_and_tags_plain_ones()
    {
        var hidden = new Button { IsVisible = false };
        var primary = new Button { Classes = { "Primary" } };
        var group = new ButtonGroup { Children = { new Button(), hidden, primary } };
        Show(group);
        // The first, plain button gets bg-child, bg-first and Outline. The hidden button is
        // skipped when positions are assigned.
        Assert.Equal(["bg-child", "bg-first", "Outline"], group.Children[0].Classes.Order());
        // The Primary button is last among the visible buttons and gets no Outline.
        Assert.Contains("bg-last", primary.Classes);
        Assert.DoesNotContain("Outline", primary.Classes);
        // Once the hidden button becomes visible it is placed between the others and gets
        // bg-middle.
        hidden.IsVisible = true;
        Assert.Contains("bg-middle", hidden.Classes);
    }

    [AvaloniaFact]
    public void Markdown_subset_renders_headings_paragraphs_lists_and_bold()
    {
        // Adjacent lines join with a space into one paragraph. The blank line ends it. "- " and "*
        // " start list items. "#" and "##" start headings. This gives four blocks.
        var text = new MarkdownText { Markdown = "# Title\nline one\nline two\n\n- first\n* second **bold**\n## Next" };
        var blocks = text.Children.ToList();
        Assert.Equal(4, blocks.Count);
        Assert.Equal("Title", TextOf((TextBlock)blocks[0]));
        Assert.Contains("SemiBold", blocks[0].Classes);
        Assert.Equal("line one line two", TextOf((TextBlock)blocks[1]));
        // The list is a StackPanel of Grids, one per item, whose second child is the item's text.
        var items = ((StackPanel)blocks[2]).Children.Cast<Grid>().Select(g => (TextBlock)g.Children[1]).ToList();
        Assert.Equal("first", TextOf(items[0]));
        var runs = items[1].Inlines!.OfType<Run>().ToList();
        // The bold part becomes its own SemiBold run after the plain "second " run.
        Assert.Equal(["second ", "bold"], runs.Select(r => r.Text));
        Assert.Equal(FontWeight.SemiBold, runs[1].FontWeight);
        Assert.Equal("Next", TextOf((TextBlock)blocks[3]));
    }

    // A block shows either plain Text or runs (bold parts as their own run).
    private static string? TextOf(TextBlock block) =>
        block.Inlines is { Count: > 0 } inlines ? string.Join("|", inlines.OfType<Run>().Select(r => r.Text)) : block.Text;

    /// <summary>
    /// A closed ** pair gives three runs. An unclosed ** stays as literal text. "-x" without a
    /// space is a paragraph, not a list.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("a **b** c", "a |b| c")]
    [InlineData("a **b c", "a **b c")]
    [InlineData("-x not a list", "-x not a list")]
    public void Markdown_bold_needs_closed_pairs_and_lists_need_a_space(string markdown, string expected)
    {
        Assert.Equal(expected, TextOf((TextBlock)new MarkdownText { Markdown = markdown }.Children.Single()));
    }
}
