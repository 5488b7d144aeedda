namespace MeldeTix.UI.Controls;

/// <summary>
/// Event args for right-clicking a ListBox item and requesting deletion.
/// </summary>
public class ItemDeleteRequestedEventArgs : EventArgs
{
    /// <summary>
    /// The item may be null. It is passed through as given.
    /// </summary>
    public ItemDeleteRequestedEventArgs(object? item)
    {
        Item = item;
    }

    public object? Item { get; }
}
