namespace MeldeTix.UI.Controls;

/// <summary>
/// Implemented by page views that supply a toolbar in an enclosing section header.
/// </summary>
public interface ISectionHeaderToolbarProvider
{
    /// <summary>
    /// Called by the host whenever the surrounding window's compact-mode state changes.
    /// Does nothing by default.
    /// </summary>
    void SetToolbarCompact(bool compact)
    {
    }
}
