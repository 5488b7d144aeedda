using Avalonia;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Card around a row of work with a progress bar along its bottom edge, shown while
/// <see cref="IsActive"/>. <see cref="Value"/> runs from 0 to 100. The <c>Success</c>
/// class marks the work done: the bar stays, full and in the success colour.
/// </summary>
public class ProgressCard : ContentControl
{
    public static readonly StyledProperty<bool> IsActiveProperty =
        AvaloniaProperty.Register<ProgressCard, bool>(nameof(IsActive));

    public static readonly StyledProperty<bool> IsIndeterminateProperty =
        AvaloniaProperty.Register<ProgressCard, bool>(nameof(IsIndeterminate));

    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<ProgressCard, double>(nameof(Value));

    public bool IsActive
    {
        get => GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsIndeterminate
    {
        get => GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}
