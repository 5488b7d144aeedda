namespace MeldeTix.UI.Controls;

/// <summary>
/// Event args for ListBox selection changes — reports selected item count.
/// </summary>
public class ListBoxSelectionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Counts are taken when the event is raised. SelectedCount counts SelectedItems, not the
    /// single SelectedItem.
    /// </summary>
    public ListBoxSelectionChangedEventArgs(int selectedCount, int totalCount)
    {
        SelectedCount = selectedCount;
        TotalCount = totalCount;
    }

    /// <summary>Number of currently selected items.</summary>
    public int SelectedCount { get; }

    /// <summary>Total number of items in the list.</summary>
    public int TotalCount { get; }
}
