/*
 * Opens a URL through the operating system shell, logging instead of throwing when nothing can
 * open it.
 */
using System;
using System.Diagnostics;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Services;

public static class Links
{
    public static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] Could not open link: " + ex.Message);
        }
    }
}
