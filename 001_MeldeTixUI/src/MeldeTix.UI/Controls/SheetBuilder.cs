using System;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Fluent builder returned by <see cref="SheetService.ShowSheet"/>. A sheet is not dismissible
/// (backdrop click, Esc) unless asked.
/// </summary>
public sealed class SheetBuilder
{
    private readonly SheetService _service;
    private readonly Control _content;
    private bool _dismissible;
    private Action? _onClosed;
    private string? _windowName;

    internal SheetBuilder(SheetService service, Control content)
    {
        _service = service;
        _content = content;
    }

    public SheetBuilder Dismissible(bool dismissible = true) { _dismissible = dismissible; return this; }
    public SheetBuilder CannotBeDismissed() => Dismissible(false);
    public SheetBuilder OnClosed(Action onClosed) { _onClosed = onClosed; return this; }

    /// <summary>Shows the sheet on the window whose <see cref="SheetOverlay.WindowName"/> this is.</summary>
    public SheetBuilder OnWindow(string windowName) { _windowName = windowName; return this; }

    /// <summary>Shows the sheet. Null when no window has a sheet host to show it in.</summary>
    public SheetHandle? Show()
    {
        var overlay = SheetOverlay.Find(_windowName) ?? SheetOverlay.Find(null);
        if (overlay is null)
        {
            MeldeTix.UI.Tracking.AppLogger.Log($"[SHEET] no sheet host for {_content.GetType().Name}");
            return null;
        }
        var state = new SheetState
        {
            Content = _content,
            Dismissible = _dismissible,
            OnClosed = _onClosed,
            Overlay = overlay
        };
        _service.Open(state);
        return new SheetHandle(_service, state);
    }
}

/// <summary>
/// Handle of an open sheet; closing it twice does nothing.
/// </summary>
public sealed class SheetHandle
{
    private readonly SheetService _service;
    private readonly SheetState _state;

    internal SheetHandle(SheetService service, SheetState state)
    {
        _service = service;
        _state = state;
    }

    public void Close() => _service.CloseState(_state);
}
