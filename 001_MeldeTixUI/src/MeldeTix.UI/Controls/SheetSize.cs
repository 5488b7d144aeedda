namespace MeldeTix.UI.Controls;

/// <summary>
/// Size class of a sheet (<see cref="Sheet.SizeProperty"/>): <c>Auto</c> fits the content,
/// <c>Fixed</c> uses <see cref="Sheet.FixedSizeProperty"/>, <c>Workspace</c> fills the window.
/// </summary>
public enum SheetSize
{
    Auto,
    Fixed,
    Workspace
}
