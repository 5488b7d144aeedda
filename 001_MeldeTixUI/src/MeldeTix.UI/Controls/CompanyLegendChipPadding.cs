using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>Puts half the text size of horizontal padding on a legend chip's text, so it has
/// breathing room in both directions: otherwise a chip is only as wide as its text.</summary>
public sealed class CompanyLegendChipPadding : IValueConverter
{
    public static CompanyLegendChipPadding Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double size ? new Thickness(0.5 * size, 0) : new Thickness(0);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>One line of the legends card's preview: a chip colored like the
/// legend, showing the size text in that color.</summary>
public sealed record CompanyLegendPreviewLine(
    CompanyLegendRowItem Row, string Text, LabelFieldSize Size, bool IsBold,
    Avalonia.Media.IBrush Foreground, Avalonia.Media.IBrush Background,
    Avalonia.Media.IBrush Outline)
{
    /// <summary>The legend's name: the preview column's header.</summary>
    public string Name => Row.Title;

    public bool IsLarge => Size == LabelFieldSize.Large;
    public bool IsNormal => Size == LabelFieldSize.Normal;
    public bool IsSmall => Size == LabelFieldSize.Small;
}
