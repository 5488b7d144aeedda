/*
 * Builds small circular status badges for settings: a check for done, an exclamation for a warning
 * or error, a labelled step and an empty open circle. Each one starts from Circle, which sizes and
 * rounds a Border. Stroke, background, border and spacing are then bound to theme resources
 * through DynamicResourceExtension, so the marks restyle when those resources change at runtime.
 * Nothing is cached, and every call returns a new control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using AvaloniaShape = Avalonia.Controls.Shapes.Shape;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Drawn settings status marks whose colour and scale follow the runtime theme.
/// </summary>
public static class SettingsStatusMark
{
    private const string CheckGeometry = "M5 12l5 5l10 -10";
    private const string ExclamationGeometry = "M0 0v6 M0 10v0.01";

    public static Control Done()
    {
        // Uniform stretch scales the check to fit the circle, and the PaddingXxs margin keeps it
        // off the edge.
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(CheckGeometry),
            Stretch = Stretch.Uniform,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            [!Layoutable.MarginProperty] = new DynamicResourceExtension("PaddingXxs"),
            [!AvaloniaShape.StrokeProperty] = new DynamicResourceExtension("SuccessColor")
        };
        var circle = Circle();
        circle[!Border.BackgroundProperty] = new DynamicResourceExtension("SuccessColor10");
        circle[!Border.BorderThicknessProperty] = new DynamicResourceExtension("BorderThickness1");
        circle[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor");
        circle.Child = path;
        return circle;
    }
    public static Control Problem(bool error)
    {
        // The same key picks the stroke resource and, with the "10" suffix, the background
        // resource, such as ErrorColor and ErrorColor10.
        string colour = error ? "ErrorColor" : "WarningColor";
        // No stretch keeps the exclamation at its drawn size, centred in the circle, instead of
        // scaling it.
        var bang = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(ExclamationGeometry),
            Stretch = Stretch.None,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!AvaloniaShape.StrokeProperty] = new DynamicResourceExtension(colour)
        };
        var circle = Circle();
        circle[!Border.BackgroundProperty] = new DynamicResourceExtension(colour + "10");
        circle[!Border.BorderThicknessProperty] = new DynamicResourceExtension("BorderThickness1");
        circle[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor");
        circle.Child = bang;
        return circle;
    }

    public static Control Step(string label, bool active)
    {
        var text = new TextBlock
        {
            Text = label,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Classes.Add("Caption");
        text.Classes.Add("SemiBold");
        // Inactive steps get the Muted class on top of the caption styles.
        if (!active)
        {
            text.Classes.Add("Muted");
        }
        // A single character keeps the badge a fixed circle. A longer label only sets a minimum
        // width and adds horizontal padding, so the badge widens to fit the text.
        var badge = Circle(label.Length <= 1);
        if (label.Length > 1)
        {
            badge[!Decorator.PaddingProperty] = new DynamicResourceExtension("PaddingHorizontalXxs");
        }
        badge[!Border.BorderThicknessProperty] = new DynamicResourceExtension("BorderThickness1");
        // Active steps get a foreground-coloured ring, and inactive ones get the ordinary border
        // colour.
        badge[!Border.BorderBrushProperty] = new DynamicResourceExtension(active ? "ForegroundColor" : "BorderColor");
        badge.Child = text;
        return badge;
    }

    public static Control Open()
    {
        // The open mark has no fill and no child, only the ring.
        var mark = Circle();
        mark[!Border.BorderThicknessProperty] = new DynamicResourceExtension("BorderThickness1");
        mark[!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderColor");
        return mark;
    }

    /// <summary>
    /// Height always follows IconSize. Width is either fixed to IconSize or only held at least that
    /// wide, and FullCornerRadius rounds the border.
    /// </summary>
    private static Border Circle(bool fixedWidth = true)
    {
        return new Border
        {
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("FullCornerRadius"),
            [!(fixedWidth ? Layoutable.WidthProperty : Layoutable.MinWidthProperty)] = new DynamicResourceExtension("IconSize"),
            [!Layoutable.HeightProperty] = new DynamicResourceExtension("IconSize")
        };
    }
}
