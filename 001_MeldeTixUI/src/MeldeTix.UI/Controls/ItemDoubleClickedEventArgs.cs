namespace MeldeTix.UI.Controls;

/// <summary>
/// Event args for double-clicking a list box item — allows callers to open an edit dialog.
/// </summary>
public class ItemDoubleClickedEventArgs : EventArgs
{
    /// <summary>
    /// The item may be null. It is passed through as given.
    /// </summary>
    public ItemDoubleClickedEventArgs(object? item)
    {
        Item = item;
    }

    public object? Item { get; }
}
