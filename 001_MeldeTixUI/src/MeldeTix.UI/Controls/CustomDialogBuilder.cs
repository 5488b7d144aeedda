using System;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Fluent builder for a dialog that shows a caller-made control.
/// </summary>
public sealed class CustomDialogBuilder<T> where T : Control
{
    private readonly DialogService _service;
    private readonly T _content;
    private bool _dismissible;
    private Action? _onDismissed;

    internal CustomDialogBuilder(DialogService service, T content)
    {
        _service = service;
        _content = content;
    }

    public CustomDialogBuilder<T> Dismissible(bool dismissible) { _dismissible = dismissible; return this; }
    public CustomDialogBuilder<T> OnDismissed(Action onDismissed) { _onDismissed = onDismissed; return this; }

    /// <summary>Shows the dialog; the handle closes it (and runs the dismiss callback).</summary>
    public DialogHandle Show()
    {
        var state = new DialogState
        {
            Content = _content,
            Dismissible = _dismissible,
            OnClosed = _onDismissed
        };
        _service.ShowInternal(state);
        return new DialogHandle(_service, state);
    }
}
