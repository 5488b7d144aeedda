namespace MeldeTix.UI.Controls;

/// <summary>
/// A handle to a dialog that can be used to dismiss it programmatically.
/// </summary>
public sealed class DialogHandle
{
    private readonly DialogService _service;
    private readonly DialogState _state;

    internal DialogHandle(DialogService service, DialogState state)
    {
        _service = service;
        _state = state;
    }

    /// <summary>
    /// Programmatically closes this dialog.
    /// </summary>
    public void Close()
    {
        // Uses the default invokeCallback of true, so OnClosed still runs, unlike builder button
        // clicks.
        _service.CloseInternal(_state);
    }
}
