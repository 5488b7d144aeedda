using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Collections;
using System.Reflection;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// Handles drag-and-drop of items between lists and reordering within a list.
/// </summary>
public static partial class DragDropManager
{
    public const string ItemFormat = "application/x-meldetix-item";

    /// <summary>
    /// Starts a drag-drop for a collection item.
    /// </summary>
    public static async Task StartDrag(Control sourceControl, IList sourceCollection, object item, PointerPressedEventArgs e)
    {
        var sourceIndex = sourceCollection.IndexOf(item);
        if (sourceIndex < 0) return;

        _currentDragSource = new DragSource
        {
            Item = item,
            SourceCollection = sourceCollection,
            SourceControl = sourceControl,
            SourceIndex = sourceIndex
        };

        var data = new DataObject();
        data.Set(ItemFormat, item);

        try
        {
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        }
        finally
        {
            // Cleared even if the drag throws or is cancelled, so a later HandleDrop cannot move
            // an item from a finished drag.
            _currentDragSource = null;
        }
    }

    /// <summary>
    /// Handles a drop operation, moving the item to the target collection.
    /// </summary>
    public static bool HandleDrop(IList targetCollection, int targetIndex = -1)
    {
        if (_currentDragSource?.Item == null || _currentDragSource.SourceCollection == null)
            return false;

        var item = _currentDragSource.Item;
        var sourceCollection = _currentDragSource.SourceCollection;
        var sourceIndex = _currentDragSource.SourceIndex;

        // Default to end of collection
        if (targetIndex < 0) targetIndex = targetCollection.Count;

        if (ReferenceEquals(sourceCollection, targetCollection))
        {
            // Reorder within same collection
            if (sourceIndex == targetIndex || sourceIndex == targetIndex - 1)
                return false;

            // Use reflection to call Move if available (ObservableCollection<T>)
            var moveMethod = sourceCollection.GetType().GetMethod("Move");
            if (moveMethod != null)
            {
                // Move takes the final index after removal, so a forward target shifts down by
                // one. Example: moving index 1 to before index 4 in five items gives Move(1, 3).
                var adjustedTarget = sourceIndex < targetIndex ? targetIndex - 1 : targetIndex;
                moveMethod.Invoke(sourceCollection, [sourceIndex, adjustedTarget]);
            }
            else
            {
                sourceCollection.RemoveAt(sourceIndex);
                // Removing the item first shifts every later index down by one, so the target must
                // shift with it, just as in the Move branch.
                if (targetIndex > sourceIndex) targetIndex--;
                sourceCollection.Insert(targetIndex, item);
            }
        }
        else
        {
            // Move to different collection
            sourceCollection.Remove(item);
            // Inserting past Count throws in standard lists, so the index is clamped to append.
            if (targetIndex > targetCollection.Count) targetIndex = targetCollection.Count;
            targetCollection.Insert(targetIndex, item);
        }

        return true;
    }

    /// <summary>
    /// Calculates the drop target index based on pointer position within a control.
    /// </summary>
    public static int CalculateTargetIndex(Control targetControl, Point position,
        IList targetCollection, object? itemAtPosition)
    {
        // With no item, or an item not in the list, the drop appends at the end.
        if (itemAtPosition == null) return targetCollection.Count;

        var index = targetCollection.IndexOf(itemAtPosition);
        if (index < 0) return targetCollection.Count;

        // Determine if dropping before or after based on position within item
        var itemContainer = FindItemContainer(targetControl, itemAtPosition);
        if (itemContainer != null)
        {
            var itemBounds = itemContainer.Bounds;
            // A drop in the lower half inserts after the item. Example: height 40, Y 25 gives
            // index + 1.
            if (position.Y > itemBounds.Height / 2)
                index++; // Drop after center -> insert after
        }

        return index;
    }

    private static Control? FindItemContainer(Control parent, object item)
    {
        foreach (var child in parent.GetVisualDescendants())
        {
            if (child is Control ctrl && ctrl.DataContext == item)
                return ctrl;
        }
        return null;
    }

    private sealed partial class DragSource
    {
        public object? Item { get; init; }
        public IList? SourceCollection { get; init; }
        public int SourceIndex { get; init; }
    }
    /// <summary>
    /// This is one static slot, so only one drag at a time is tracked across all lists.
    /// </summary>
    private static DragSource? _currentDragSource;
}
