namespace MeldeTix.UI.Controls;

public partial class ButtonGroup
{
    /// <summary>Stijlklasse van een knop in de groep die zelf geen stijlklasse draagt.</summary>
    private const string DefaultChildClass = "Outline";
}
