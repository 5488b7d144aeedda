using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MeldeTix.UI.Controls;

/// <summary>
/// A <see cref="StackPanel"/> that lays its children out horizontally and stretches to the full width of
/// its parent by default.
/// </summary>
public class SheetFooter : StackPanel
{
    static SheetFooter()
    {
        // Overriding the defaults instead of setting values lets styles and markup still change
        // both properties.
        OrientationProperty.OverrideDefaultValue<SheetFooter>(Orientation.Horizontal);
        HorizontalAlignmentProperty.OverrideDefaultValue<SheetFooter>(HorizontalAlignment.Stretch);
    }
}
