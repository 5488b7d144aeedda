namespace MeldeTix.UI.Controls;

/// <summary>
/// Event args for when an item is dropped onto another item in a ListBox.
/// </summary>
public class ItemDroppedOnItemEventArgs : EventArgs
{
    /// <summary>
    /// Item is the dragged data and Target is the data of the row it landed on. ListBox raises this
    /// only when the two are not equal.
    /// </summary>
    public ItemDroppedOnItemEventArgs(object? item, object? target)
    {
        Item = item;
        Target = target;
    }

    /// <summary>The item that was dragged onto the target.</summary>
    public object? Item { get; }

    /// <summary>The target item the dragged item was dropped onto.</summary>
    public object? Target { get; }
}
