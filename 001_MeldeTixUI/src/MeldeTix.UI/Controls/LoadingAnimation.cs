using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Spinning busy indicator. <see cref="Size"/> is <c>Small</c>, <c>Large</c> or empty
/// for the normal size; the theme sizes and spins it while it is visible.
/// </summary>
public class LoadingAnimation : TemplatedControl
{
    public static readonly StyledProperty<string?> SizeProperty =
        AvaloniaProperty.Register<LoadingAnimation, string?>(nameof(Size));

    public string? Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
}
