using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>
/// Folder in the app's own folder for every "recent X" list.
/// </summary>
public static class RecentActivityPaths
{
    public const string FolderName = "RecentActivity";

    /// <summary>
    /// This sits under AppPaths.AppFolder, so each app keeps its own lists.
    /// </summary>
    public static string Root => Path.Combine(AppPaths.AppFolder, FolderName);
}
