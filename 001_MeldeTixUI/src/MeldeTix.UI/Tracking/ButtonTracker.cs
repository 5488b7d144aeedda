using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// <c>EnableTracking</c> on a container writes every button click inside it to the app log, so a
/// bug report shows the steps that led up to it.
/// </summary>
public static class ButtonTracker
{
    public static readonly AttachedProperty<bool> EnableTrackingProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("EnableTracking", typeof(ButtonTracker));

    public static bool GetEnableTracking(Control element) => element.GetValue(EnableTrackingProperty);
    public static void SetEnableTracking(Control element, bool value) => element.SetValue(EnableTrackingProperty, value);

    static ButtonTracker()
    {
        EnableTrackingProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            control.RemoveHandler(Button.ClickEvent, OnClick);
            if (e.NewValue is true)
                control.AddHandler(Button.ClickEvent, OnClick, RoutingStrategies.Bubble, handledEventsToo: true);
        });
    }

    private static void OnClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Button button)
            return;
        var what = button.Content as string ?? ToolTip.GetTip(button) as string ?? button.Name ?? button.GetType().Name;
        AppLogger.Log($"[CLICK] {sender?.GetType().Name}: {what}");
    }
}
