/*
 * Works out every folder and file path the app uses from the current user's profile and platform,
 * giving macOS, Windows and Linux each their own layout. SharedFolder is the root for account,
 * workgroup, agent and per-app data, and LocalFolder is the root for caches and logs. The
 * installer paths are found separately. The properties only compute paths; EnsureDirectories
 * creates folders, and the macOS installer lookup reads the disk and may write a probe file.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MeldeTix.UI.Core;

public static class AppPaths
{
    const string ProductFolderName = "MeldeTix";
    public const string InstallerBundleName = "MeldeTix Installer.app";

    /// <summary>
    /// SharedFolderForTests, when set, replaces the platform path, so every path built on
    /// SharedFolder moves with it. DoNotVerify makes GetFolderPath return the ApplicationData path
    /// even when that folder does not exist yet.
    /// </summary>
    public static string SharedFolder
        => SharedFolderForTests ?? (OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", ProductFolderName)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), ProductFolderName));
    internal static string? SharedFolderForTests { get; set; }
    public static string AccountFolder => Path.Combine(SharedFolder, "Account");
    public static string DeviceIdPath => Path.Combine(AccountFolder, "device.id");

    public static string LocalWorkgroupFolder => Path.Combine(SharedFolder, "Workgroup");
    public static string AgentFolder => Path.Combine(SharedFolder, "Agent");
    /// <summary>
    /// AppInfo.AppName keeps the apps apart: each app stores its data in its own folder under
    /// SharedFolder/Apps.
    /// </summary>
    public static string AppFolder => Path.Combine(SharedFolder, "Apps", AppInfo.AppName);
    public static string LocalFolder
    {
        get
        {
            // Windows uses LocalApplicationData, macOS uses ~/Library/Caches, and any other
            // platform uses ~/.cache, each with a MeldeTix subfolder.
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolderName);
            if (OperatingSystem.IsMacOS())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches", ProductFolderName);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", ProductFolderName);
        }
    }
    /// <summary>
    /// Only builds the path LocalFolder/name; nothing here creates it.
    /// </summary>
    public static string CacheFolder(string name) => Path.Combine(LocalFolder, name);

    public static string DefaultBackupFolder
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return Path.Combine(LocalFolder, "Backups");
            // On macOS, backups sit under Application Support rather than under the Caches folder
            // that LocalFolder points to.
            if (OperatingSystem.IsMacOS())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library",
                                    "Application Support", "MeldeTix Backups");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                ".local", "share", ProductFolderName, "Backups");
        }
    }
    // Each app writes its logs to its own folder under Logs.
    public static string LogFolder => Path.Combine(LocalFolder, "Logs", AppInfo.AppName);

    // Where the installer lives on this machine. On macOS it is an app bundle
    // in an Applications folder; on Windows and Linux it sits directly in its
    // own folder.
    public static string InstallerFolder => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       "Programs", ProductFolderName, "Installer")
        : OperatingSystem.IsLinux() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", ProductFolderName, "Installer")
        : MacApplicationsFolder();

    public static string InstallerBundlePath => Path.Combine(InstallerFolder, InstallerBundleName);
    public static string InstallerExeName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "MeldeTix.Installer.exe" : "MeldeTix.Installer";
    /// <summary>
    /// On macOS, each read goes through MacApplicationsFolder and MacBundleExecutable, so it checks
    /// the disk and may write a probe file. On other platforms it is InstallerFolder plus
    /// InstallerExeName.
    /// </summary>
    public static string InstallerExePath => OperatingSystem.IsMacOS() ? MacBundleExecutable(InstallerBundlePath) : Path.Combine(InstallerFolder, InstallerExeName);
    public static string InstalledProductsPath  => Path.Combine(SharedFolder, "installed-products.json");

    internal static void EnsureDirectories()
    {
        // AppInfo is initialized first because AppFolder, created below, reads AppInfo.AppName.
        // CreateDirectory also makes any missing parents and does nothing for a folder that
        // already exists.
        AppInfo.EnsureInitialized();
        Directory.CreateDirectory(SharedFolder);
        Directory.CreateDirectory(AppFolder);
        Directory.CreateDirectory(LocalFolder);
    }

    // The Applications folder that holds the installer. A folder that already
    // holds it wins; otherwise `/Applications` when this account may write
    // there, and ~/Applications, which every account can write to, as the
    // fallback.
    static string MacApplicationsFolder()
    {
        string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications");
        // With the bundle in both places, /Applications is returned. With it only under
        // ~/Applications, that folder is returned. With it in neither place, whether /Applications
        // can be written decides.
        if (Directory.Exists(Path.Combine("/Applications", InstallerBundleName))) return "/Applications";
        if (Directory.Exists(Path.Combine(userFolder, InstallerBundleName))) return userFolder;
        return CanWriteTo("/Applications") ? "/Applications" : userFolder;
    }

    // The installer bundle's executable: the largest file in Contents/MacOS,
    // or the expected executable name when there is none.
    static string MacBundleExecutable(string bundle)
    {
        string macOS = Path.Combine(bundle, "Contents", "MacOS");
        // A missing or empty Contents/MacOS gives Contents/MacOS/MeldeTix.Installer. When two
        // files tie in size, the first one listed wins.
        return !Directory.Exists(macOS) ? Path.Combine(macOS, InstallerExeName)
            : Directory.EnumerateFiles(macOS).Select(f => new FileInfo(f)).OrderByDescending(f => f.Length).FirstOrDefault()?.FullName
              ?? Path.Combine(macOS, InstallerExeName);
    }

    static bool CanWriteTo(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            // The GUID gives each probe its own name, so it does not reuse the name of a file
            // already there.
            string probe = Path.Combine(dir, $".fp-write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure in the write or the delete counts as not writable.
            return false;
        }
    }
}
