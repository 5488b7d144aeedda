using System;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Shared base for entries on an overlay stack.
/// </summary>
internal abstract partial class OverlayStackState
{
    /// <summary>If true, user can dismiss by clicking backdrop or pressing Esc.</summary>
    public bool Dismissible { get; init; }

    /// <summary>Callback invoked when dialog is closed.</summary>
    public Action? OnClosed { get; init; }

    /// <summary>If false, backdrop is not shown (dialog floats without dim overlay).</summary>
    public bool ShowOverlay { get; init; } = true;
}
