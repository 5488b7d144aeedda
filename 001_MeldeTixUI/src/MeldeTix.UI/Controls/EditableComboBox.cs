using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>
/// ComboBox met een vrij invulbaar tekstveld; <see cref="MeldeTix.UI.Interactions.LightDismiss"/> sluit de lijst bij een klik ernaast.
/// </summary>
public class EditableComboBox : TemplatedControl
{
    public static readonly StyledProperty<bool> IsDropDownOpenProperty =
        AvaloniaProperty.Register<EditableComboBox, bool>(nameof(IsDropDownOpen));

    public bool IsDropDownOpen
    {
        get => GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }
}
