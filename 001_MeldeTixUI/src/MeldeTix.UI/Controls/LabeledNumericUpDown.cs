/*
 * Declares the styled properties of a templated number row and wraps each in a CLR getter and
 * setter over GetValue and SetValue, leaving all display and input to the control template. Value
 * is a nullable decimal with a TwoWay default binding mode, so bindings carry edits back to their
 * source. Null is a valid stored value.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Settings row with a title and description on the left and a number box on the right;
/// <see cref="Value"/> follows the number box both ways.
/// </summary>
public class LabeledNumericUpDown : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, string?>(nameof(Description));

    /// <summary>
    /// The class stores Value as set and never compares it with Minimum or Maximum.
    /// </summary>
    public static readonly StyledProperty<decimal?> ValueProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, decimal?>(nameof(Value),
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Registered without a default, so Minimum starts at 0. Together with the defaults below, the
    /// starting range is 0 to 100 in steps of 1.
    /// </summary>
    public static readonly StyledProperty<decimal> MinimumProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, decimal>(nameof(Minimum));

    public static readonly StyledProperty<decimal> MaximumProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, decimal>(nameof(Maximum), 100);

    /// <summary>
    /// Registered with a default of 1.
    /// </summary>
    public static readonly StyledProperty<decimal> IncrementProperty =
        AvaloniaProperty.Register<LabeledNumericUpDown, decimal>(nameof(Increment), 1);

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public decimal? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public decimal Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public decimal Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public decimal Increment
    {
        get => GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }
}
