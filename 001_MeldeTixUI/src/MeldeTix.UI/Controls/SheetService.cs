using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Opens and closes sheets. A sheet shows in a window's <see cref="SheetOverlay"/>: the main
/// window's unless the builder names another (OnWindow). Sheets stack; each closes on its own.
/// </summary>
public sealed class SheetService
{
    private static SheetService? _instance;
    public static SheetService Instance => _instance ??= new SheetService();

    private readonly OverlayStack<SheetState> _stack;
    private readonly List<SheetState> _open = new();

    private SheetService()
    {
        // Both callbacks go to each sheet's own overlay, so sheets in different windows share one
        // stack and one order.
        _stack = new OverlayStack<SheetState>
        {
            Requested = state => state.Overlay.Open(state),
            Closed = state => state.Overlay.Remove(state)
        };
    }

    /// <summary>Starts a sheet showing <paramref name="content"/>; configure, then Show().</summary>
    public SheetBuilder ShowSheet(Control content) => new(this, content);

    /// <summary>Closes the sheet that shows <paramref name="content"/> or holds it.</summary>
    public void Close(Control content)
    {
        // The most recently opened match wins, so with nested sheets the top one closes first. A
        // sheet also matches when its overlay reports holding the content.
        var state = _open.LastOrDefault(s => s.Content == content || s.Overlay.Holds(s, content));
        if (state is not null)
            CloseState(state);
    }

    /// <summary>Closes every open sheet, in every window.</summary>
    public void CloseAll()
    {
        // _open is emptied first, so a later Close or CloseState for any of these sheets finds
        // nothing and does not close it a second time.
        _open.Clear();
        _stack.CloseAll(true);
    }

    public bool HasOpenSheet() => _stack.HasOpen;

    /// <summary>Frame of the top sheet open in <paramref name="owner"/>, or null.</summary>
    public Control? GetActiveSheetContainer(TopLevel owner) =>
        _open.LastOrDefault(s => s.Overlay.Owner == owner)?.Overlay.ActiveContainer;

    /// <summary>Frame of the top sheet of the named window (null: the main window), or null.</summary>
    public Control? GetActiveSheetContainer(string? windowName) =>
        SheetOverlay.Find(windowName)?.ActiveContainer;

    internal void Open(SheetState state)
    {
        MeldeTix.UI.Tracking.AppLogger.Log($"[SHEET] {state.Content.GetType().Name}");
        // Added to _open before the push, so Close can already find the sheet while the overlay
        // opens it.
        _open.Add(state);
        _stack.Push(state);
    }

    internal void CloseState(SheetState state)
    {
        // Closing a sheet that is already closed does nothing: _stack.Close runs at most once per
        // state.
        if (_open.Remove(state))
            _stack.Close(state);
    }
}

/// <summary>State for a single sheet on the stack.</summary>
internal sealed class SheetState : OverlayStackState
{
    /// <summary>The host the sheet shows in.</summary>
    public SheetOverlay Overlay { get; init; } = null!;
}
