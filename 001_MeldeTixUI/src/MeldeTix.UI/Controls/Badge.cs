using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

namespace MeldeTix.UI.Controls;

/// <summary>Colour of a <see cref="Badge"/>; the theme gives each one its look.</summary>
public enum BadgeVariant { Default, Neutral, Info, Success, Warning, Error, Beta, Outline, Secondary }

/// <summary>
/// Small rounded status label with an optional icon. With <see cref="Animate"/> on
/// (the default) a changed text pulses the badge, so the change is noticed.
/// </summary>
public class Badge : TemplatedControl
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<Badge, string?>(nameof(Text));

    public static readonly StyledProperty<BadgeVariant> VariantProperty =
        AvaloniaProperty.Register<Badge, BadgeVariant>(nameof(Variant));

    public static readonly StyledProperty<bool> AnimateProperty =
        AvaloniaProperty.Register<Badge, bool>(nameof(Animate), true);

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<Badge, Geometry?>(nameof(Icon));

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public BadgeVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public bool Animate
    {
        get => GetValue(AnimateProperty);
        set => SetValue(AnimateProperty, value);
    }

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Shrinks the badge to <paramref name="scale"/> and lets it spring back;
    /// a RenderTransform transition (theme or caller) makes it smooth.
    /// </summary>
    public void Pulse(double scale)
    {
        RenderTransform = TransformOperations.Parse(string.Format(CultureInfo.InvariantCulture, "scale({0})", scale));
        DispatcherTimer.RunOnce(() => RenderTransform = TransformOperations.Identity, TimeSpan.FromMilliseconds(150));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == TextProperty && Animate && IsVisible && change.OldValue is string old
            && !string.IsNullOrEmpty(old))
        {
            Pulse(0.9);
        }
    }
}
