/*
 * Associates the .fpproj extension with an installed product for the current user, and removes
 * that association again. Every error is swallowed, so install and uninstall results never depend
 * on it. Both public methods pick a platform branch at run time and finish synchronously,
 * returning an already completed task. On Windows the per-user class keys are written or pruned,
 * then the shell is told that associations changed; on Linux a shared-mime-info package file is
 * written once, the MIME type is bound to the product's desktop entry through the xdg tools, and
 * the desktop database is refreshed. External tools all run through one helper that hides windows
 * and stops waiting after five seconds.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MeldeTix.Installer.Models;
using MeldeTix.UI.Tracking;
using Microsoft.Win32;

namespace MeldeTix.Installer.Services;

/// <summary>
///     Registers the .fpproj file extension with the system so double-clicking a MeldeTix
///     project opens it in the installed editor.
///
///     Windows: writes HKCU Software\Classes verbs (per-user, no elevation) and notifies the
///     shell so Explorer picks the change up immediately.
///     Linux: installs a shared-mime-info type for the extension and points it at the
///     installed editor's .desktop entry.
///
///     Everything is best-effort: a failure here must never fail an otherwise successful install.
/// </summary>
internal static class FileAssociationService
{
    /// <summary>
    /// Event and flag values for SHChangeNotify; with the ID-list flag and both item pointers zero,
    /// the call names no item and only announces an association change.
    /// </summary>
    private const uint ShcneAssocchanged = 0x08000000;
    private const uint ShcnfIdlist = 0;

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern void SHChangeNotify(
        uint wEventId,
        uint uFlags,
        IntPtr dwItem1,
        IntPtr dwItem2);

    /// <summary>
    /// Returns a completed task on every path; on platforms other than Windows and Linux it does
    /// nothing, and any exception from either branch is discarded.
    /// </summary>
    public static Task RegisterAsync(InstalledProduct product)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                RegisterWindows(product);
            else if (OperatingSystem.IsLinux())
                RegisterLinux(product);
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mirrors RegisterAsync with the same dispatch and the same swallowing; the Linux branch takes
    /// no product because it only refreshes the desktop database.
    /// </summary>
    public static Task UnregisterAsync(InstalledProduct product)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                UnregisterWindows(product);
            else if (OperatingSystem.IsLinux())
                UnregisterLinux();
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterWindows(InstalledProduct product)
    {
        var progId = FileAssociations.GetProgId(product.ProductId);
        var ext = ".fpproj";
        // InstallPath is used as the executable's full path, both for the icon resource and for
        // the open command.
        var exe = product.InstallPath;

        // HKCU\Software\Classes\<progId> — per-user, so the installer doesn't need elevation
        // and we never touch HKLM.
        using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{progId}"))
        {
            key.SetValue("", "MeldeTix Project");
            using (var icon = key.CreateSubKey("DefaultIcon"))
            {
                // Icon index 0 inside the executable; the quotes keep paths with spaces intact.
                icon.SetValue("", $"\"{exe}\",0");
            }

            using (var cmd = key.CreateSubKey(@"shell\open\command"))
            {
                // The shell replaces %1 with the clicked file's path, and the quotes make a path
                // with spaces arrive as one argument.
                cmd.SetValue("", $"\"{exe}\" \"%1\"");
            }
        }

        // HKCU\Software\Classes\.fpproj -> progId, and advertise per-user over any other app.
        using (var extKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ext}"))
        {
            extKey.SetValue("", progId);
            using (var openWith = extKey.CreateSubKey("OpenWithProgids"))
            {
                // A value with no data and kind None: only its name counts, and that name lists
                // the ProgID among the Open-with choices.
                openWith.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);
            }
        }

        // Sent last, after every key is closed, so the shell re-reads the finished association.
        SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, IntPtr.Zero, IntPtr.Zero);
    }

    [SupportedOSPlatform("windows")]
    private static void UnregisterWindows(InstalledProduct product)
    {
        var progId = FileAssociations.GetProgId(product.ProductId);
        var ext = ".fpproj";

        // Only drop our ProgID - leave .fpproj's default alone unless it still points at us.
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{progId}", false); }
        catch { }

        // Each removal has its own try, so one missing or locked key does not stop the steps after
        // it.
        try
        {
            using var extKey =
                Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ext}\OpenWithProgids", true);
            // throwOnMissingValue is false, so a value that is already gone is not an error.
            extKey?.DeleteValue(progId, false);
        }
        catch { }

        try
        {
            using var extKey =
                Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ext}", true);
            var existing = extKey?.GetValue("") as string;
            if (existing != null && existing == progId)
                extKey?.DeleteValue("", false);
        }
        catch { }

        SHChangeNotify(ShcneAssocchanged, ShcnfIdlist, IntPtr.Zero, IntPtr.Zero);
    }

    [SupportedOSPlatform("linux")]
    private static void RegisterLinux(InstalledProduct product)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var mimeDir = Path.Combine(home, ".local", "share", "mime", "packages");
        var appsDir = Path.Combine(home, ".local", "share", "applications");

        // Creates the whole packages path when it is absent and does nothing when it exists.
        Directory.CreateDirectory(mimeDir);

        var xmlPath = Path.Combine(mimeDir, "meldetix-project.xml");
        // The XML and the MIME database rebuild happen only on first registration; later runs keep
        // the existing file and go straight to rebinding the default application.
        if (!File.Exists(xmlPath))
        {
            const string xml = """
                <?xml version="1.0" encoding="UTF-8"?>
                <mime-info xmlns="http://www.freedesktop.org/standards/shared-mime-info">
                  <mime-type type="application/x-meldetix-project">
                    <comment>MeldeTix Project</comment>
                    <glob pattern="*.fpproj"/>
                  </mime-type>
                </mime-info>
                """;
            File.WriteAllText(xmlPath, xml);
            // Pointed at the per-user mime root, the parent of packages, so the cache is rebuilt
            // from the new package file.
            RunQuiet("update-mime-database", Path.Combine(home, ".local", "share", "mime"));
        }

        var desktop = FileAssociations.GetLinuxDesktopFileName(product.ProductId);
        // xdg-mime takes the desktop entry's file name, not a path.
        RunQuiet("xdg-mime", "default", desktop, "application/x-meldetix-project");
        RunQuiet("update-desktop-database", appsDir);
    }

    [SupportedOSPlatform("linux")]
    private static void UnregisterLinux()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appsDir = Path.Combine(home, ".local", "share", "applications");
        // Only the per-user desktop database is refreshed; the package file and the default
        // binding stay in place.
        RunQuiet("update-desktop-database", appsDir);
    }

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification =
        "Desktop-integration launch is strictly best-effort; failure must never block install.")]
    private static void RunQuiet(string fileName, params string[] arguments)
    {
        try
        {
            // With shell execution off, the tool is looked up by name, and ArgumentList passes
            // each argument as its own item without manual quoting; a start failure such as a
            // missing tool lands in the catch.
            var psi = new ProcessStartInfo(fileName)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in arguments)
                psi.ArgumentList.Add(argument);
            using var proc = Process.Start(psi);
            // Waits at most 5000 ms; disposing the Process afterwards only releases the handle and
            // does not stop a tool that is still running.
            proc?.WaitForExit(5000);
        }
        catch
        {
        }
    }
}
