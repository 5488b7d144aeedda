using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

internal abstract partial class OverlayStackState
{
    /// <summary>The control the overlay shows.</summary>
    public Control Content { get; init; } = null!;

    /// <summary>The sheet container this entry belongs to; the entry closes when it leaves the window.</summary>
    public Control? ScopeTarget { get; set; }
}
