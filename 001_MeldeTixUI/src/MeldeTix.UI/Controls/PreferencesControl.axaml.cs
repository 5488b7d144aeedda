namespace MeldeTix.UI.Controls;

public partial class PreferencesControl
{
    /// <summary>Builds an extra section shown under the generated rows (the licensing package's, for one).</summary>
    public static Func<object?>? AdditionalSectionFactory { get; set; }

    /// <summary>True when the rows marked <c>RequiresProjectManager</c> apply to this app.</summary>
    public static Func<bool>? RequiresProjectManagerCallback { get; set; }
}
