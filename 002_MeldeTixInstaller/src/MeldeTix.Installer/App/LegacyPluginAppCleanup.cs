/*
 * Removes leftovers of the old MeldeTix Plugin after the matching product at major version 4 or
 * higher is installed on Windows. Run checks the platform, product id and version, then runs
 * RemoveInno and deletes the roaming and local data folders, in that order. RemoveInno silently
 * starts the per-user uninstaller named in the registry and only logs a machine-wide install.
 * Run's catch-all logs any exception the steps let through, which skips the steps after it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;
using Microsoft.Win32;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Cleans up leftovers of the old Inno MeldeTix Plugin once the new app is installed.
/// </summary>
internal static class LegacyPluginAppCleanup
{
    private const string ProductId = "MeldeTixPlugin";

    // Fixed AppId of the old Inno installer
    private const string InnoKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{B8CF53BD-FFD9-4210-93EF-DFAE7A05BDFD}_is1";

    public static void Run(string productId, string version)
    {
        // Example: "v4.2.0-beta.1" becomes 4.2.0, major 4, so cleanup runs; "3.9" or a null
        // version returns early.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || productId != ProductId || !IsNewApp(version))
            return;

        try
        {
            RemoveInno();
            DeleteFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeTix Plugin"));
            DeleteFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeTix Plugin"));
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] cleaning up the old MeldeTix Plugin failed: " + ex.Message);
        }
    }

    // Beta tags carry a -beta.N suffix, which Version.TryParse rejects
    private static bool IsNewApp(string version) =>
        Version.TryParse((version ?? string.Empty).TrimStart('v', 'V').Split('-', '+')[0], out var v) && v.Major >= 4;

    private static void DeleteFolder(string path)
    {
        if (!Directory.Exists(path))
            return;

        try
        {
            // Recursive, since the folder holds files; a missing folder was already filtered out
            // above.
            Directory.Delete(path, recursive: true);
            AppLogger.Log("[Installer] removed the folder " + Path.GetFileName(path) + " of the old MeldeTix Plugin");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log("[Installer] could not remove a folder of the old MeldeTix Plugin: " + ex.Message);
        }
    }

    /// <summary>
    /// Only reached through Run, whose platform check keeps these registry calls on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void RemoveInno()
    {
        // Removing an all-users install needs elevation, so it is only logged
        using (var machine = Registry.LocalMachine.OpenSubKey(InnoKey))
        {
            if (machine != null)
                AppLogger.Log("[Installer] the old MeldeTix Plugin (Inno, all users) is still installed; it needs admin, left alone");
        }

        using var user = Registry.CurrentUser.OpenSubKey(InnoKey);
        var uninstaller = user?.GetValue("UninstallString") as string;
        if (uninstaller == null)
            return;

        // A quoted UninstallString loses its quotes; one that still carries arguments fails
        // File.Exists and is skipped.
        var path = uninstaller.Trim().Trim('"');
        if (!File.Exists(path))
            return;

        try
        {
            // Inno's silent switches run the uninstaller without dialogs or a reboot, started
            // directly with no shell and no window.
            using var process = Process.Start(new ProcessStartInfo(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Waits at most 60 seconds, so a stuck uninstaller cannot hold up the install.
            process?.WaitForExit(60000);
            AppLogger.Log("[Installer] removed the old MeldeTix Plugin (Inno)");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLogger.Log("[Installer] could not remove the old MeldeTix Plugin (Inno): " + ex.Message);
        }
    }
}
