using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MeldeTix.UI.Theme;

/// <summary>
/// Menu helpers: <c>ShowToast</c> (on by default) lets a menu item confirm its action with a toast;
/// off on a menu or parent item it silences the items below it. <c>Icon</c> shows a geometry as the item's icon.
/// </summary>
public static class MenuItemAssist
{
    public static readonly AttachedProperty<bool> ShowToastProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("ShowToast", typeof(MenuItemAssist), true);

    public static readonly AttachedProperty<Geometry?> IconProperty =
        AvaloniaProperty.RegisterAttached<Control, Geometry?>("Icon", typeof(MenuItemAssist));

    public static bool GetShowToast(Control element) => element.GetValue(ShowToastProperty);
    public static void SetShowToast(Control element, bool value) => element.SetValue(ShowToastProperty, value);
    public static Geometry? GetIcon(Control element) => element.GetValue(IconProperty);
    public static void SetIcon(Control element, Geometry? value) => element.SetValue(IconProperty, value);

    static MenuItemAssist()
    {
        IconProperty.Changed.AddClassHandler<MenuItem>((item, e) =>
            item.Icon = e.NewValue is Geometry geometry ? new Avalonia.Controls.Shapes.Path { Data = geometry, Classes = { "Icon" } } : null);
    }
}
