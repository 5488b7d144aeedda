using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

internal sealed partial class SettingsPageHost
{
    private SettingsPage? _selected;
    private double _widest;

    /// <summary>Shown in place of a page while a search matches none.</summary>
    public Control? NoResults { get; set; }

    /// <summary>Height of the tallest non-filling page measured so far.</summary>
    public double TallestPage { get; private set; }
}

internal sealed partial class NavColumnPanel
{
    private bool _fill;
    private double _listHeight;
    private double _footHeight;

    /// <summary>Share of the column the list keeps while the foot fills the rest.</summary>
    private const double ListShareWhenFilling = 0.5;
}
