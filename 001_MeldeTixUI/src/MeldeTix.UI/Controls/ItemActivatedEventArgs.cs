namespace MeldeTix.UI.Controls;

/// <summary>
/// Event args for the unified "item selected/committed" interaction. Mirrors
/// <see cref="ItemDoubleClickedEventArgs"/>.
/// </summary>
public class ItemActivatedEventArgs : EventArgs
{
    /// <summary>
    /// The item may be null and is passed through as given.
    /// </summary>
    public ItemActivatedEventArgs(object? item)
    {
        Item = item;
    }

    /// <summary>The activated item's view model.</summary>
    public object? Item { get; }
}
