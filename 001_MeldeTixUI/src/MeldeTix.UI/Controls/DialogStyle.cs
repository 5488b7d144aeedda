namespace MeldeTix.UI.Controls;

/// <summary>
/// Look of a dialog button; the name is the button's style class.
/// </summary>
public enum DialogStyle
{
    Primary,
    Outline,
    Destructive
}
