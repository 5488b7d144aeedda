using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using MeldeTix.Installer.Models;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Makes an installed product show up under Windows Settings > Apps > Installed apps, the place
/// users already know to look for programs and the one thing every uninstaller is expected to
/// offer. The entry points back at the installer in uninstall mode, so there is one removal path
/// whether it is started from here or from Settings.
///
/// Per-user (HKCU) rather than machine-wide: installs are per-user, so no elevation is needed and
/// the app has nothing to uninstall for a user it is not installed for. Windows only - macOS keeps
/// apps under ~/Applications and has no system-wide list for them, Linux has no common registry.
/// </summary>
internal static class UninstallRegistry
{
    /// <summary>
    /// Opened under HKCU in both methods, never under HKLM.
    /// </summary>
    private const string UninstallRoot =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Adds or refreshes the entry for an installed product. Never throws.</summary>
    public static void Register(InstalledProduct product)
    {
        // Non-Windows platforms return before any registry type is touched.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            RegisterWindows(product);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] ARP register failed for " + product.ProductName + ": " + ex.Message);
        }
    }

    /// <summary>Removes the entry (no-op when absent or on platforms without one). Never throws.</summary>
    public static void Unregister(string productId)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            UnregisterWindows(productId);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] ARP unregister failed: " + ex.Message);
        }
    }

    /// <summary>Registry key name, kept stable per product so re-registering updates rather than duplicates.</summary>
    private static string KeyName(string productId) => "MeldeTix." + productId;

    [SupportedOSPlatform("windows")]
    private static void RegisterWindows(InstalledProduct product)
    {
        // CreateSubKey opens an existing key, so re-registering overwrites the values in place.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallRoot + @"\" + KeyName(product.ProductId));

        key.SetValue("DisplayName", product.ProductName);
        // Example: "v2.1.0" is shown as "2.1.0".
        key.SetValue("DisplayVersion", product.Version.TrimStart('v', 'V'));
        key.SetValue("Publisher", "MeldeTix");
        // GetDirectoryName returns null for a root path; that is written as an empty string.
        key.SetValue("InstallLocation", Path.GetDirectoryName(product.InstallPath) ?? string.Empty);
        key.SetValue("DisplayIcon", product.InstallPath);

        // The installer's own executable in uninstall mode; Windows appends nothing, so the
        // product id must be inline and quoted.
        key.SetValue("UninstallString", $"\"{AppPaths.InstallerExePath}\" --uninstall \"{product.ProductId}\"");
        // Local date, rewritten on every Register, so an update refreshes it.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));

        // There is nothing to modify or repair in place: updating replaces the file wholesale.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // With no file, EstimatedSize is not written, and any value from an earlier registration
        // stays.
        if (File.Exists(product.InstallPath))
        {
            // Integer division truncates, and the result is capped to fit a DWord. Example:
            // 5,000,000 bytes gives 4882.
            var sizeKb = (int)Math.Min(new FileInfo(product.InstallPath).Length / 1024, int.MaxValue);
            key.SetValue("EstimatedSize", sizeKb, RegistryValueKind.DWord);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void UnregisterWindows(string productId)
    {
        using var root = Registry.CurrentUser.OpenSubKey(UninstallRoot, writable: true);
        // A missing Uninstall root gives null and nothing happens. A missing product key is not an
        // error either.
        root?.DeleteSubKeyTree(KeyName(productId), throwOnMissingSubKey: false);
    }
}
