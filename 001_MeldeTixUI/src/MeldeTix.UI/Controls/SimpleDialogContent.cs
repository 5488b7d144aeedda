/*
 * Builds its whole tree in the constructor: a DialogPanel with the wrapped message as content and
 * a right-aligned row of three buttons as footer. Each button's Click is forwarded as the matching
 * event of this control. Text and style setters write straight to the button's Content, visibility
 * or style class. The constructor ends with every button text null, so all three buttons stay
 * hidden until a caller gives them text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Body of a <see cref="SimpleDialogBuilder"/> dialog: title, message and up to three buttons
/// (cancel, secondary, primary). A button without text is not shown.
/// </summary>
public class SimpleDialogContent : UserControl
{
    private readonly DialogPanel _panel = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _primary = new();
    private readonly Button _secondary = new();
    private readonly Button _cancel = new();
    /// <summary>
    /// These fields are kept because the styles live on the buttons only as class names, and the
    /// style getters return these fields.
    /// </summary>
    private DialogStyle _primaryStyle, _secondaryStyle, _cancelStyle;

    public event EventHandler? PrimaryClicked;
    public event EventHandler? SecondaryClicked;
    public event EventHandler? CancelClicked;

    public SimpleDialogContent()
    {
        // Buttons run left to right as cancel, secondary, primary, so the primary button sits at
        // the right edge.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _cancel, _secondary, _primary }
        };
        buttons[!StackPanel.SpacingProperty] = new DynamicResourceExtension("SpacingGap");
        _panel.Content = _message;
        _panel.Footer = buttons;
        Content = _panel;

        _primary.Click += (_, _) => PrimaryClicked?.Invoke(this, EventArgs.Empty);
        _secondary.Click += (_, _) => SecondaryClicked?.Invoke(this, EventArgs.Empty);
        _cancel.Click += (_, _) => CancelClicked?.Invoke(this, EventArgs.Empty);

        PrimaryButtonStyle = DialogStyle.Primary;
        SecondaryButtonStyle = DialogStyle.Outline;
        CancelButtonStyle = DialogStyle.Outline;
        PrimaryButtonText = SecondaryButtonText = CancelButtonText = null;
    }

    public string? Title { get => _panel.Title; set => _panel.Title = value; }

    public string? Message
    {
        get => _message.Text;
        set { _message.Text = value; _message.IsVisible = !string.IsNullOrEmpty(value); }
    }

    public string? PrimaryButtonText { get => _primary.Content as string; set => SetText(_primary, value); }
    public string? SecondaryButtonText { get => _secondary.Content as string; set => SetText(_secondary, value); }
    public string? CancelButtonText { get => _cancel.Content as string; set => SetText(_cancel, value); }

    /// <summary>
    /// The assignment inside the call both stores the style and passes the same value on.
    /// </summary>
    public DialogStyle PrimaryButtonStyle { get => _primaryStyle; set => SetStyle(_primary, _primaryStyle = value); }
    public DialogStyle SecondaryButtonStyle { get => _secondaryStyle; set => SetStyle(_secondary, _secondaryStyle = value); }
    public DialogStyle CancelButtonStyle { get => _cancelStyle; set => SetStyle(_cancel, _cancelStyle = value); }

    /// <summary>The dialog's confirm key: acts as a click on the primary button when it is shown.</summary>
    internal void ClickPrimary()
    {
        // A primary button without text is hidden, so this does nothing then, just as it does
        // while the button is disabled.
        if (_primary.IsVisible && _primary.IsEnabled)
            PrimaryClicked?.Invoke(this, EventArgs.Empty);
    }

    private static void SetText(Button button, string? text)
    {
        button.Content = text;
        button.IsVisible = !string.IsNullOrEmpty(text);
    }

    private static void SetStyle(Button button, DialogStyle style)
    {
        // All DialogStyle names are removed first so that exactly one style class remains. For
        // example, switching Primary to Destructive drops Primary and adds Destructive, leaving
        // the button's other classes untouched.
        button.Classes.RemoveAll(Enum.GetNames<DialogStyle>());
        button.Classes.Add(style.ToString());
    }
}
