namespace MeldeTix.UI.Controls;

/// <summary>One value/label pair for a setup combo box.</summary>
public sealed record CompanyLayoutOption<T>(T Value, string Label)
{
    /// <summary>
    /// The combo box shows this text for items without a template, so Label is what the user sees.
    /// </summary>
    public override string ToString() => Label;
}
