using System.Diagnostics;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>Opens a web link in the default browser; an empty link does nothing.</summary>
public static class UrlOpener
{
    public static void Open(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Link] Could not open {url}: {ex.Message}");
        }
    }
}
