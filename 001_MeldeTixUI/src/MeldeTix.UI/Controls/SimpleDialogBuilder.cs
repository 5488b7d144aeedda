/*
 * Collects a title, a message, up to three buttons (primary, secondary, cancel) and display
 * options, then Show turns them into a SimpleDialogContent and a DialogState that it hands to
 * DialogService.ShowInternal. Each button can hold a plain Action, a Func<Task>, or both; a click
 * runs the Action, awaits the Func<Task>, then closes that dialog through CloseInternal with
 * invokeCallback false. The OnDismissed callback is stored as the state's OnClosed, so those
 * button closes ask the service not to run it. Builder methods only set fields, so nothing appears
 * until Show is called.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Input;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Fluent builder for simple dialogs (message + action buttons).
/// </summary>
public sealed class SimpleDialogBuilder
{
    private readonly DialogService _service;
    private readonly string _title;
    private readonly string _message;

    /// <summary>
    /// A null text means the button was never configured; Show passes it on as an empty string.
    /// </summary>
    private string? _primaryText;
    private string? _secondaryText;
    private string? _cancelText;
    private Action? _primaryAction;
    private Action? _secondaryAction;
    private Action? _cancelAction;
    /// <summary>
    /// Action and Func&lt;Task&gt; handlers are kept in separate fields and never clear each other:
    /// calling the Func&lt;Task&gt; overload and then the Action overload leaves both set, and a
    /// click runs the Action first, then awaits the Func&lt;Task&gt;.
    /// </summary>
    private Func<Task>? _primaryAsync;
    private Func<Task>? _secondaryAsync;
    private Func<Task>? _cancelAsync;
    private DialogStyle _primaryStyle;
    private DialogStyle _secondaryStyle = DialogStyle.Outline;
    private DialogStyle _cancelStyle = DialogStyle.Outline;
    private bool _dismissible;
    private bool _showOverlay = true;
    private Action? _onDismissed;
    /// <summary>
    /// Same defaults as DialogState's MaxWidth and MinWidth; Show copies them into the state
    /// whether or not they were changed.
    /// </summary>
    private double _maxWidth = 450;
    private double _minWidth = 300;
    private Key? _confirmKey;

    internal SimpleDialogBuilder(DialogService service, string title, string message)
    {
        _service = service;
        _title = title;
        _message = message;
    }

    // --- Buttons ---

    public SimpleDialogBuilder WithPrimaryButton(string text, Action? onClick = null, DialogStyle style = DialogStyle.Primary)
    {
        _primaryText = text;
        _primaryAction = onClick;
        _primaryStyle = style;
        return this;
    }

    /// <summary>
    /// A lambda such as async () =&gt; await SaveAsync() binds to this overload rather than the
    /// Action one, because C# prefers the Task-returning conversion for async lambdas.
    /// </summary>
    public SimpleDialogBuilder WithPrimaryButton(string text, Func<Task> onClick, DialogStyle style = DialogStyle.Primary)
    {
        _primaryText = text;
        _primaryAsync = onClick;
        _primaryStyle = style;
        return this;
    }

    public SimpleDialogBuilder WithSecondaryButton(string text, Action? onClick = null, DialogStyle style = DialogStyle.Outline)
    {
        _secondaryText = text;
        _secondaryAction = onClick;
        _secondaryStyle = style;
        return this;
    }

    public SimpleDialogBuilder WithSecondaryButton(string text, Func<Task> onClick, DialogStyle style = DialogStyle.Outline)
    {
        _secondaryText = text;
        _secondaryAsync = onClick;
        _secondaryStyle = style;
        return this;
    }

    public SimpleDialogBuilder WithCancelButton(string text = "Cancel", Action? onClick = null, DialogStyle style = DialogStyle.Outline)
    {
        _cancelText = text;
        _cancelAction = onClick;
        _cancelStyle = style;
        return this;
    }

    public SimpleDialogBuilder WithCancelButton(string text, Func<Task> onClick, DialogStyle style = DialogStyle.Outline)
    {
        _cancelText = text;
        _cancelAsync = onClick;
        _cancelStyle = style;
        return this;
    }

    // --- Options ---

    public SimpleDialogBuilder Dismissible(bool value = true) { _dismissible = value; return this; }
    /// <summary>
    /// There is no way back to showing the overlay from the builder once this is called.
    /// </summary>
    public SimpleDialogBuilder WithoutOverlay() { _showOverlay = false; return this; }
    public SimpleDialogBuilder WithMaxWidth(double w) { _maxWidth = w; return this; }
    public SimpleDialogBuilder WithMinWidth(double w) { _minWidth = w; return this; }
    /// <summary>
    /// Only the last callback given is kept.
    /// </summary>
    public SimpleDialogBuilder OnDismissed(Action callback) { _onDismissed = callback; return this; }

    /// <summary>
    /// Key that triggers the primary button while this dialog is open,
    /// e.g. Key.Return.
    /// </summary>
    public SimpleDialogBuilder WithConfirmKey(Key key)
    {
        _confirmKey = key;
        return this;
    }

    // --- Execute ---

    /// <summary>
    /// Shows the dialog. Use WithXxx() to configure buttons before calling.
    /// </summary>
    public void Show()
    {
        var content = new SimpleDialogContent
        {
            Title = _title,
            Message = _message,
            PrimaryButtonText = _primaryText ?? string.Empty,
            PrimaryButtonStyle = _primaryStyle,
            SecondaryButtonText = _secondaryText ?? string.Empty,
            SecondaryButtonStyle = _secondaryStyle,
            CancelButtonText = _cancelText ?? string.Empty,
            CancelButtonStyle = _cancelStyle
        };

        // Declared before the click handlers so they capture the variable and see the state
        // assigned further down; the null checks cover a click before that assignment.
        DialogState? state = null;

        content.PrimaryClicked += async (_, _) =>
        {
            // The finally block closes the dialog even when a handler throws or its task faults.
            try
            {
                _primaryAction?.Invoke();
                if (_primaryAsync is not null) await _primaryAsync();
            }
            finally
            {
                // Passing invokeCallback false tells the service not to run the OnDismissed
                // callback, so a button click does not also trigger it.
                if (state is not null) _service.CloseInternal(state, invokeCallback: false);
            }
        };

        content.SecondaryClicked += async (_, _) =>
        {
            try
            {
                _secondaryAction?.Invoke();
                if (_secondaryAsync is not null) await _secondaryAsync();
            }
            finally
            {
                if (state is not null) _service.CloseInternal(state, invokeCallback: false);
            }
        };

        content.CancelClicked += async (_, _) =>
        {
            try
            {
                _cancelAction?.Invoke();
                if (_cancelAsync is not null) await _cancelAsync();
            }
            finally
            {
                if (state is not null) _service.CloseInternal(state, invokeCallback: false);
            }
        };

        state = new DialogState
        {
            Content = content,
            Dismissible = _dismissible,
            ShowOverlay = _showOverlay,
            MaxWidth = _maxWidth,
            MinWidth = _minWidth,
            OnClosed = _onDismissed,
            ConfirmKey = _confirmKey
        };

        // ShowInternal resolves the owner window and sheet container, logs the dialog's title as
        // its tag, and pushes the state onto the dialog stack.
        _service.ShowInternal(state);
    }
}
