using Avalonia;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Settings row with a title, description and info tip on the left and any
/// control as its content on the right.
/// </summary>
public class LabeledContent : ContentControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<LabeledContent, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<LabeledContent, string?>(nameof(Description));

    public static readonly StyledProperty<string?> InfoProperty =
        LabeledInfo.InfoProperty.AddOwner<LabeledContent>();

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

    public string? Info
    {
        get => GetValue(InfoProperty);
        set => SetValue(InfoProperty, value);
    }
}
