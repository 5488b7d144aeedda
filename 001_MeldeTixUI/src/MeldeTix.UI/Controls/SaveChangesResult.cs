namespace MeldeTix.UI.Controls;

/// <summary>
/// Answer of the three-way unsaved-changes dialog.
/// </summary>
public enum SaveChangesResult
{
    Save,
    Discard,
    Cancel
}
