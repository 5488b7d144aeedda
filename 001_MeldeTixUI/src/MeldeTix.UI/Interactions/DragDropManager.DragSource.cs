using Avalonia.Controls;

namespace MeldeTix.UI.Interactions;

public static partial class DragDropManager
{
    private sealed partial class DragSource
    {
        /// <summary>The list the drag started in.</summary>
        public Control? SourceControl { get; init; }
    }
}
