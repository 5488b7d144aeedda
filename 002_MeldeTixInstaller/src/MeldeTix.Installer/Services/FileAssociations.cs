using System.Linq;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Names used to tie project files to the installed app: the file extension, its
/// MIME type and description, the association identifier and the Linux desktop file.
/// </summary>
internal static class FileAssociations
{
    public const string ProjectExtension = ".fpproj";
    public const string ProjectMimeType = "application/x-meldetix-project";
    public const string ProjectDescription = "MeldeTix Project";

    /// <summary>
    /// Association identifier for a product. Keyed on the product ID rather than the
    /// product name so a display-name change doesn't orphan the binding.
    /// </summary>
    public static string GetProgId(string productId)
    {
        // Only ASCII letters and digits survive, so IDs differing only in punctuation share one
        // id, and an ID with none gives "MeldeTix..fpproj".
        string key = new(productId.Where(char.IsAsciiLetterOrDigit).ToArray());
        // The id is kept to at most 39 characters for any product ID.
        int room = 39 - "MeldeTix.".Length - ProjectExtension.Length;
        // room = 39 - 9 - 7 = 23, so a 30-character key keeps its first 23 characters.
        if (key.Length > room) key = key[..room];
        return "MeldeTix." + key + ProjectExtension;
    }

    /// <summary>
    /// Unlike GetProgId, the product ID goes in unfiltered.
    /// </summary>
    public static string GetLinuxDesktopFileName(string productId) => "meldetix-" + productId + ".desktop";
}
