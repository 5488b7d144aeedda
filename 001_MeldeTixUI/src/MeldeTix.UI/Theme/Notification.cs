namespace MeldeTix.UI.Theme;

/// <summary>Kind of a toast: its colour, and whether it waits for work to finish (Loading).</summary>
public enum Notification
{
    Success,
    Error,
    Info,
    Warning,
    Loading
}
