using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Reusable configuration for a transient in-app toast.
/// </summary>
public sealed class ShortcutToastConfig
{
    /// <summary>
    /// Title and Content default to empty, so a toast can be built without setting either.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;

    /// <summary>Notification variant of the toast.</summary>
    public Notification Variant { get; set; } = Notification.Success;
}
