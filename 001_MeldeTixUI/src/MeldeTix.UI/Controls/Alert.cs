using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>Kind of an <see cref="Alert"/>; picks its colour and icon.</summary>
public enum AlertVariant { Info, Success, Warning, Error }

/// <summary>
/// Inline message box: an icon, an optional bold title and the message. While
/// <see cref="IsLoading"/> a spinner takes the place of the icon.
/// </summary>
public class Alert : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<Alert, string?>(nameof(Title));

    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<Alert, string?>(nameof(Message));

    public static readonly StyledProperty<AlertVariant> VariantProperty =
        AvaloniaProperty.Register<Alert, AlertVariant>(nameof(Variant));

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<Alert, bool>(nameof(IsLoading));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public AlertVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }
}
