using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Eenvoudige uitklaplijst; <see cref="MeldeTix.UI.Interactions.LightDismiss"/> sluit hem bij een klik ernaast.
/// </summary>
public class SimpleDropdown : TemplatedControl
{
    /// <summary>
    /// This is a styled property, so styles and the control template can bind to it. It starts out
    /// false.
    /// </summary>
    public static readonly StyledProperty<bool> IsDropDownOpenProperty =
        AvaloniaProperty.Register<SimpleDropdown, bool>(nameof(IsDropDownOpen));

    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }
}
