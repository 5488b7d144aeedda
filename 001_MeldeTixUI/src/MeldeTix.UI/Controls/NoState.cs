/*
 * Shows an empty-state placeholder with an icon, title, description, size and an optional action
 * button, all set through styled properties. When the template is applied, it looks up the part
 * named PART_ActionButton and moves its Click subscription from any previous button to the new
 * one. It then forwards each click as ButtonClick, with this control as sender. ButtonIcon and
 * ButtonIconFilled are turned into a Path that is assigned to that button through ControlAssist.
 * This happens when the template is applied and again whenever either property changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

public class NoState : TemplatedControl
{
    /// <summary>
    /// Holds the button found in the current template; it stays null until a template supplies
    /// PART_ActionButton.
    /// </summary>
    private Button? _actionButton;

    public static readonly StyledProperty<StreamGeometry?> IconProperty =
        AvaloniaProperty.Register<NoState, StreamGeometry?>(nameof(Icon));

    public StreamGeometry? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<NoState, string?>(nameof(Title), defaultValue: "No items");

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<NoState, string?>(nameof(Description));

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public static readonly StyledProperty<NoStateSize> SizeProperty =
        AvaloniaProperty.Register<NoState, NoStateSize>(nameof(Size), NoStateSize.Medium);

    public NoStateSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public static readonly StyledProperty<string?> ButtonTextProperty =
        AvaloniaProperty.Register<NoState, string?>(nameof(ButtonText));

    public string? ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public static readonly StyledProperty<StreamGeometry?> ButtonIconProperty =
        AvaloniaProperty.Register<NoState, StreamGeometry?>(nameof(ButtonIcon));

    public StreamGeometry? ButtonIcon
    {
        get => GetValue(ButtonIconProperty);
        set => SetValue(ButtonIconProperty, value);
    }

    public static readonly StyledProperty<bool> ButtonIconFilledProperty =
        AvaloniaProperty.Register<NoState, bool>(nameof(ButtonIconFilled), false);

    public bool ButtonIconFilled
    {
        get => GetValue(ButtonIconFilledProperty);
        set => SetValue(ButtonIconFilledProperty, value);
    }

    public event EventHandler<RoutedEventArgs>? ButtonClick;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Unhooks the button from the previous template, so a re-applied template does not leave
        // an old button still raising ButtonClick.
        if (_actionButton is not null)
        {
            _actionButton.Click -= OnActionButtonClick;
        }

        _actionButton = e.NameScope.Find<Button>("PART_ActionButton");

        if (_actionButton is not null)
        {
            _actionButton.Click += OnActionButtonClick;
        }

        // Applies icons that were set before the template existed, because OnPropertyChanged could
        // not apply them while _actionButton was null.
        ApplyButtonIcon();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ButtonIconProperty || change.Property == ButtonIconFilledProperty)
        {
            ApplyButtonIcon();
        }
    }

    private void ApplyButtonIcon()
    {
        // Icon changes made before the template is applied stop here and are picked up later by
        // OnApplyTemplate.
        if (_actionButton is null)
        {
            return;
        }

        if (ButtonIcon is null)
        {
            // Clearing the value, rather than setting null, lets a style or template value for the
            // icon take effect again.
            _actionButton.ClearValue(global::MeldeTix.UI.Theme.ControlAssist.IconProperty);
            return;
        }

        // A new Path is built on every call, and its class picks the style: ButtonIconFilled true
        // adds "IconFilled", false adds "Icon".
        var iconPath = new Avalonia.Controls.Shapes.Path
        {
            Data = ButtonIcon
        };
        iconPath.Classes.Add(ButtonIconFilled ? "IconFilled" : "Icon");
        global::MeldeTix.UI.Theme.ControlAssist.SetIcon(_actionButton, iconPath);
    }

    private void OnActionButtonClick(object? sender, RoutedEventArgs e)
    {
        // Re-raises the button's own event args, with this control as sender instead of the inner
        // button.
        ButtonClick?.Invoke(this, e);
    }
}

public enum NoStateSize
{
    Small,
    Medium,
    Large,
    Inline
}
