using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Controls;

/// <summary>
/// A folder as a row: its title, the path, a button that raises
/// <see cref="Browse"/> for the owner to pick one, and the owner's
/// <c>ControlAssist.Hint</c> on what the folder turns out to be.
/// </summary>
public partial class FolderPathField : UserControl
{
    public static readonly StyledProperty<string?> PathProperty =
        AvaloniaProperty.Register<FolderPathField, string?>(nameof(Path));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<FolderPathField, string?>(nameof(Title));

    public static readonly RoutedEvent<RoutedEventArgs> BrowseEvent =
        RoutedEvent.Register<FolderPathField, RoutedEventArgs>(nameof(Browse), RoutingStrategies.Bubble);

    public FolderPathField() => InitializeComponent();

    public string? Path { get => GetValue(PathProperty); set => SetValue(PathProperty, value); }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    /// <summary>The person asked to choose a folder.</summary>
    public event EventHandler<RoutedEventArgs>? Browse
    {
        add => AddHandler(BrowseEvent, value);
        remove => RemoveHandler(BrowseEvent, value);
    }

    private void OnChoose(object? sender, RoutedEventArgs e) => RaiseEvent(new RoutedEventArgs(BrowseEvent, this));
}
