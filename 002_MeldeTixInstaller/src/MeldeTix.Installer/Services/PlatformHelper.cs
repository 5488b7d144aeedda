using MeldeTix.UI.Core;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Where things go on this computer: the platform key the catalogue uses, the install root,
/// shortcuts and menu entries, and the list of installed products. Windows, Linux and macOS.
/// </summary>
public static class PlatformHelper
{
    /// <summary>windows, windowsArm64, macosIntel, macosAppleSilicon or linux.</summary>
    public static string GetPlatformKey() => PlatformInfo.DownloadKey;

    /// <summary>
    /// The folder products are installed under: beside the installer's own folder on Windows
    /// (%LOCALAPPDATA%\Programs\MeldeTix) and Linux (~/.local/share/MeldeTix), the Applications
    /// folder on macOS.
    /// </summary>
    public static string GetDefaultInstallRoot() => OperatingSystem.IsMacOS()
        ? AppPaths.InstallerFolder
        : Path.GetDirectoryName(AppPaths.InstallerFolder)!;

    /// <summary>
    /// The desktop shortcut on Windows (and macOS, where none is made); on Linux the app-menu
    /// entry, named as the .fpproj association expects it.
    /// </summary>
    public static string GetDesktopShortcutPath(string productName, string productId) => OperatingSystem.IsLinux()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "applications",
            FileAssociations.GetLinuxDesktopFileName(productId))
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            productName + (OperatingSystem.IsWindows() ? ".lnk" : ""));

    /// <summary>The Start menu entry, in a MeldeTix folder (Windows).</summary>
    public static string GetStartMenuShortcutPath(string productName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MeldeTix", productName + ".lnk");

    public static string GetInstalledProductsPath() => AppPaths.InstalledProductsPath;

    /// <summary>The last segment of the URL's path, without its query; "download" when it has none.</summary>
    public static string GetFileNameFromUrl(string url)
    {
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url.Split('?')[0];
        var name = Path.GetFileName(Uri.UnescapeDataString(path));
        return string.IsNullOrWhiteSpace(name) ? "download" : name;
    }
}
