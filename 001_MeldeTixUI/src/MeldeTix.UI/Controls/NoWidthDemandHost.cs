using Avalonia;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Host die de hoogte van zijn kind doorgeeft maar geen breedte vraagt: lange tekst
/// wordt afgekapt in plaats van de omringende layout breder te maken.
/// </summary>
public class NoWidthDemandHost : Decorator
{
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child == null)
            return default;
        Child.Measure(availableSize);
        return new Size(0, Child.DesiredSize.Height);
    }
}
