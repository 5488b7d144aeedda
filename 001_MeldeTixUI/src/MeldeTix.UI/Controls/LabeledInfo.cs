using Avalonia;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Attached property that provides an info tooltip text on any Control.
/// </summary>
public static class LabeledInfo
{
    /// <summary>
    /// Registered against Control, so any control can carry the text. Null means no info text.
    /// </summary>
    public static readonly AttachedProperty<string?> InfoProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Info", typeof(LabeledInfo));

    public static string? GetInfo(Control control) => control.GetValue(InfoProperty);
    public static void SetInfo(Control control, string? value) => control.SetValue(InfoProperty, value);
}
