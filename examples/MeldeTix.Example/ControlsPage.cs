/*
 * Builds a demo page from several MeldeTix controls, each section wrapped in a SectionHeader and
 * filled with Fixture objects from Fixtures. Each call of Fixtures makes new objects, so the table
 * and the card grid edit separate data. The two lists split a single batch between them. The click
 * handlers at the end write into one shared text block.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Layout;
using MeldeTix.UI.Controls;
using ListBox = MeldeTix.UI.Controls.ListBox;

namespace MeldeTix.Example;

/// <summary>The generic controls no page of the three parts uses yet, on data this page makes.</summary>
public sealed class ControlsPage : SettingsPage
{
    /// <summary>One made-up fixture.</summary>
    public sealed class Fixture : INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _name = "", _code = "";
        private int _size;
        // Notifying, so the cells the table fills show their new values.
        public string Name { get => _name; set { _name = value; Changed(nameof(Name)); } }
        public string Code { get => _code; set { _code = value; Changed(nameof(Code)); } }
        public int Size { get => _size; set { _size = value; Changed(nameof(Size)); } }
        public string Password { get; set; } = "";
        /// <summary>
        /// IsChecked is the property the table's tick column is bound to through CheckboxBinding;
        /// raising the change keeps the box and the object in step.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { _isChecked = value; Changed(nameof(IsChecked)); } }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A new event-args object is created on each call; with no subscriber, the null check
        /// leaves the setter a plain assignment.
        /// </summary>
        private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
    }

    /// <summary>
    /// Makes twelve new fixtures on each call, with names running opposite to codes. For example, i
    /// = 1 gives "Spot 12", "SP-001" and size 5, while i = 12 gives "Spot 1", "SP-012" and size 60.
    /// As a result, sorting by Name does not match the insertion order.
    /// </summary>
    private static ObservableCollection<Fixture> Fixtures() =>
        new(Enumerable.Range(1, 12).Select(i => new Fixture
        {
            Name = $"Spot {13 - i}", Code = $"SP-{i:000}", Size = i * 5, Password = $"pw{i}",
        }));

    public ControlsPage()
    {
        Title = "Controls";
        // The strings given to CheckboxBinding and DefaultSortBy, and each column's BindingPath
        // below, are Fixture property names, so renaming a property means changing them too.
        var table = new DataTable
        {
            ItemsSource = Fixtures(), PersistenceKey = "example.fixtures", ShowSearchBar = true,
            ShowCheckboxColumn = true, CheckboxBinding = "IsChecked", DefaultSortBy = "Name", Height = 320,
        };
        table.Columns.Add(new DataTableColumn { Header = "Name", BindingPath = "Name", IsReadOnly = false, SortRule = "Natural", CanUserSort = true, Width = new DataGridLength(160) });
        table.Columns.Add(new DataTableColumn { Header = "Code", BindingPath = "Code", IsReadOnly = false, CanUserSort = true, Width = new DataGridLength(120) });
        table.Columns.Add(new DataTableColumn { Header = "Size", BindingPath = "Size", IsReadOnly = false, DigitsOnly = true, CanUserSort = true, Width = new DataGridLength(100) });
        table.Columns.Add(new DataTablePasswordColumn { Header = "Password", BindingPath = "Password", IsReadOnly = false, Width = new DataGridLength(120) });
        Children.Add(new SectionHeader { Title = "DataTable", Subtitle = "Sort, search, hide columns, resize, tick, edit and fill", Content = table });

        // Local helper: each list gets its own ObservableCollection copied from the given items,
        // so dragging rows between lists changes those collections and not the batch Fixtures
        // returned.
        ListBox List(string title, IEnumerable<Fixture> items)
        {
            var list = new ListBox { Title = title, ItemsSource = new ObservableCollection<Fixture>(items), CanReorder = true, ShowDragHandle = true, MultiClickSelect = true, CanDragDrop = true, Height = 260 };
            list.Columns.Add(new ListBoxColumn { Header = "Name", BindingPath = "Name", Width = "*" });
            return list;
        }
        // One batch is split in two. The first list gets Spot 12 to Spot 7 (SP-001 to SP-006), and
        // the second gets Spot 6 to Spot 1.
        var fixtures = Fixtures();
        Children.Add(new SectionHeader
        {
            Title = "ListBox and ResizableSplitter", Subtitle = "Select, drag to reorder, drop between the lists; the splitter keeps its size",
            Content = new ResizableSplitter
            {
                SaveKey = "example.splitter", FixedPane = SplitterFixedPane.First, DefaultFirstPaneSize = 320, Height = 280,
                FirstPane = List("Rig", fixtures.Take(6)), SecondPane = List("Stock", fixtures.Skip(6)),
            },
        });

        var cards = new CardGrid { TitlePath = "Name", SubtitlePath = "Code", ItemsSource = Fixtures(), ShowSearchBar = true, EmptyTitle = "No fixtures", Height = 300 };
        var empty = new Button { Content = "Empty the grid", Classes = { "Outline" }, HorizontalAlignment = HorizontalAlignment.Left };
        // Toggles the grid. A non-empty collection is swapped for an empty one to show the empty
        // state. Anything else, including the empty collection, is swapped for twelve fresh
        // fixtures.
        empty.Click += (_, _) => cards.ItemsSource = cards.ItemsSource is ObservableCollection<Fixture> { Count: > 0 } ? new ObservableCollection<Fixture>() : Fixtures();
        Children.Add(new SectionHeader { Title = "CardGrid", Subtitle = "Search; empty and no-results states", Content = new StackPanel { Spacing = 8, Children = { empty, cards } } });

        var noState = new NoState { Title = "Nothing here yet", Description = "Add a fixture to start.", ButtonText = "Add fixture" };
        var button = new LabeledButton { Title = "Labeled button", Description = "A setting row with a button", ButtonContent = "Run" };
        var card = new LabeledActionCard { Title = "Labeled action card", Description = "A card that acts when clicked", Badge = "New", BadgeVariant = BadgeVariant.Info };
        var marks = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            Children = { SettingsStatusMark.Done(), SettingsStatusMark.Problem(true), SettingsStatusMark.Step("2", true), SettingsStatusMark.Open() },
        };
        // All three click handlers below overwrite this one text block, so it shows only the
        // latest click.
        var clicks = new TextBlock { Classes = { "Muted" } };
        noState.ButtonClick += (_, _) => clicks.Text = "No-state button clicked";
        button.Click += (_, _) => clicks.Text = "Labeled button clicked";
        card.Click += (_, _) => clicks.Text = "Action card clicked";
        Children.Add(new SectionHeader { Title = "Rows and states", Content = new StackPanel { Spacing = 12, Children = { noState, button, card, marks, clicks } } });
    }
}
