/*
 * Declares the styled properties of a titled card and wraps each in a CLR getter and setter over
 * GetValue and SetValue. The class has no logic of its own, so the header row, the content area
 * and the card frame all come from its style and template. The content itself comes from
 * ContentControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Titled card: icon, title, subtitle and actions on top, the content below with
/// <see cref="ContentPadding"/>. Inside a sheet (<see cref="IsEmbeddedInSheet"/>)
/// it drops its own card frame, the sheet already is one.
/// </summary>
public class SectionHeader : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<SectionHeader, string?>(nameof(Title));

    public static readonly StyledProperty<string?> SubtitleProperty =
        AvaloniaProperty.Register<SectionHeader, string?>(nameof(Subtitle));

    public static readonly StyledProperty<Geometry?> IconProperty =
        AvaloniaProperty.Register<SectionHeader, Geometry?>(nameof(Icon));

    /// <summary>
    /// Registered without a default, so it starts as zero on every side until set.
    /// </summary>
    public static readonly StyledProperty<Thickness> ContentPaddingProperty =
        AvaloniaProperty.Register<SectionHeader, Thickness>(nameof(ContentPadding));

    /// <summary>
    /// False by default, so the card keeps its own frame unless it is told it sits in a sheet.
    /// </summary>
    public static readonly StyledProperty<bool> IsEmbeddedInSheetProperty =
        AvaloniaProperty.Register<SectionHeader, bool>(nameof(IsEmbeddedInSheet));

    /// <summary>
    /// Typed as object, so anything can go here, from a single button to a panel of several. It is
    /// null by default.
    /// </summary>
    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<SectionHeader, object?>(nameof(Actions));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public Geometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Thickness ContentPadding
    {
        get => GetValue(ContentPaddingProperty);
        set => SetValue(ContentPaddingProperty, value);
    }

    public bool IsEmbeddedInSheet
    {
        get => GetValue(IsEmbeddedInSheetProperty);
        set => SetValue(IsEmbeddedInSheetProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
