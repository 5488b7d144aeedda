using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MeldeTix.Installer.Models;
using MeldeTix.UI.Core;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Downloads, installs and launches any MeldeTix product.
/// </summary>
public static class InstallService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private const string LinuxIconFileName = "icon.png";

    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="destFolder"/>.
    /// The file name is taken from <paramref name="fileName"/> when one is given,
    /// otherwise from the URL.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string url,
        string destFolder,
        IProgress<int>? progress = null,
        CancellationToken ct = default,
        string? fileName = null)
    {
        Directory.CreateDirectory(destFolder);

        fileName = string.IsNullOrWhiteSpace(fileName)
            ? PlatformHelper.GetFileNameFromUrl(url)
            : Path.GetFileName(fileName);

        var destPath = Path.Combine(destFolder, fileName);

        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var totalBytes   = response.Content.Headers.ContentLength ?? -1L;
        var downloaded   = 0L;

        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var dest   = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[8192];
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer, ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            downloaded += bytesRead;

            if (totalBytes > 0)
                progress?.Report((int)(downloaded * 100 / totalBytes));
        }

        progress?.Report(100);
        return destPath;
    }

    public static async Task InstallAsync(ProductInfo product, string downloadedFilePath, InstallOptions options)
    {
        // The previous install of this product, if any. On macOS a newer installer must keep
        // installing into the same app bundle instead of piling up a second one.
        var existing = GetInstalledProduct(product.ProductId);

        string installedPath;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            if (downloadedFilePath.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase))
            {
                installedPath = await MacAppBundle.InstallFromDmgAsync(downloadedFilePath, product, existing?.InstallPath);
            }
            else
            {
                installedPath = await MacAppBundle.BuildAsync(
                    MacAppBundle.ResolveBundlePath(product.ProductName),
                    product,
                    downloadedFilePath);
                MakeExecutable(installedPath);
            }
        }
        else
        {
            Directory.CreateDirectory(options.InstallPath);
            installedPath = Path.Combine(options.InstallPath, StableFileName(product, downloadedFilePath));

            if (downloadedFilePath != installedPath)
                File.Copy(downloadedFilePath, installedPath, overwrite: true);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                MakeExecutable(installedPath);

            RemovePreviousBinary(existing, installedPath);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Always: without it the product would only be reachable through the installer
            TryCreateShortcut(PlatformHelper.GetStartMenuShortcutPath(product.ProductName), installedPath);

            var desktopPath = PlatformHelper.GetDesktopShortcutPath(product.ProductName, product.ProductId);
            if (options.CreateDesktopShortcut || File.Exists(desktopPath))
                TryCreateShortcut(desktopPath, installedPath);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            try { CreateLinuxDesktopEntry(product.ProductId, product.ProductName, installedPath); }
            catch (Exception ex) { MeldeTix.UI.Tracking.AppLogger.Log("[Installer] .desktop entry failed: " + ex.Message); }
        }

        var installed = new InstalledProduct
        {
            ProductId     = product.ProductId,
            ProductName   = product.ProductName,
            Version       = product.EffectiveVersion ?? "unknown",
            InstallPath   = installedPath,
            InstalledAt   = DateTime.UtcNow
        };

        await RegisterInstalledProductAsync(installed);

        // Blocking registry and file work, kept off the calling thread
        await Task.Run(() => LegacyPluginAppCleanup.Run(installed.ProductId, installed.Version));

        // A feature add-on is not an application of its own: it must not show up as one
        if (!product.IsFeatureProduct)
        {
            // Handle project files (.fpproj) appear in Explorer with proper name/icon
            await FileAssociationService.RegisterAsync(installed);

            // Appears in "Apps & features" so the product can be uninstalled from there
            UninstallRegistry.Register(installed);
        }

        // The original download is only a temporary staging file; once the stable copy exists it must not linger
        if (downloadedFilePath != installedPath && File.Exists(downloadedFilePath))
        {
            try { File.Delete(downloadedFilePath); }
            catch
            {
                // A blocked delete is not worth breaking an install over
            }
        }

        if (options.LaunchAfterInstall && !product.IsFeatureProduct)
            LaunchProduct(installedPath);
    }

    /// <summary>
    /// Turns the product name into a file name. Windows can only launch a binary ending
    /// in .exe, and the .fpproj association only works when its handler has one.
    /// </summary>
    private static string StableFileName(ProductInfo product, string downloadedFilePath)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(product.ProductName.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (sanitized.Length == 0)
            return Path.GetFileName(downloadedFilePath);

        return OperatingSystem.IsWindows() ? sanitized + ".exe" : sanitized;
    }

    /// <summary>
    /// Deletes the binary a previous install left behind when it had another file name.
    /// </summary>
    private static void RemovePreviousBinary(InstalledProduct? previous, string installedPath)
    {
        if (previous?.InstallPath is not { Length: > 0 })
            return;

        if (PathsEqual(previous.InstallPath, installedPath) || !File.Exists(previous.InstallPath))
            return;

        try { File.Delete(previous.InstallPath); }
        catch (Exception ex) { MeldeTix.UI.Tracking.AppLogger.Log("[Installer] Could not remove the previous version: " + ex.Message); }
    }

    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// True when a process is currently running from this exact file.
    /// </summary>
    /// <remarks>
    /// Process names collide, so the full path of each matching process is compared.
    /// On macOS any other process running from inside the app bundle counts.
    /// </remarks>
    public static bool IsRunning(string executablePath)
    {
        if (string.IsNullOrEmpty(executablePath))
            return false;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return IsBundleRunning(executablePath);

        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executablePath));
        try
        {
            return processes.Any(p =>
            {
                try
                {
                    var file = p.MainModule?.FileName;
                    return file != null && PathsEqual(file, executablePath);
                }
                catch
                {
                    return false; // No access to this process: certainly not ours
                }
            });
        }
        finally
        {
            foreach (var p in processes)
                p.Dispose();
        }
    }

    private static bool IsBundleRunning(string executablePath)
    {
        var parent = Path.GetDirectoryName(Path.GetDirectoryName(executablePath));
        var bundle = parent != null && parent.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? parent
            : Path.GetDirectoryName(executablePath);

        if (string.IsNullOrEmpty(bundle))
            return false;

        var prefix = Path.GetFullPath(bundle).TrimEnd('/') + "/";
        var processes = Process.GetProcesses();
        try
        {
            return processes.Any(p =>
            {
                if (p.Id == Environment.ProcessId)
                    return false;

                try
                {
                    var file = p.MainModule?.FileName;
                    return file != null && file.StartsWith(prefix, StringComparison.Ordinal);
                }
                catch
                {
                    return false;
                }
            });
        }
        finally
        {
            foreach (var p in processes)
                p.Dispose();
        }
    }

    /// <summary>
    /// Polls until the product has closed, so a replacement is not installed under a running file.
    /// </summary>
    /// <returns>True once the product has closed; false when it is still open after the timeout.</returns>
    public static async Task<bool> WaitUntilClosedAsync(string executablePath, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (IsRunning(executablePath))
        {
            if (DateTime.UtcNow >= deadline)
                return false;

            await Task.Delay(250, ct);
        }
        return true;
    }

    public static void LaunchProduct(string executablePath)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var bundle = Path.GetDirectoryName(Path.GetDirectoryName(executablePath));
                if (!string.IsNullOrEmpty(bundle) && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                {
                    // 'open' leaves LaunchServices to start the app; a direct exec runs in this process group
                    Process.Start(new System.Diagnostics.ProcessStartInfo("open", new[] { "-a", bundle })
                    {
                        UseShellExecute = false,
                        CreateNoWindow  = true
                    });
                    return;
                }
            }

            Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MeldeTix.UI.Tracking.AppLogger.Log($"[Installer] Launch failed for {executablePath}: " + ex.Message);
        }
    }

    // ──────────────────────────────────────────────
    // 📦 Installed products (persisted list)
    // ──────────────────────────────────────────────

    public static List<InstalledProduct> GetInstalledProducts()
    {
        var path = PlatformHelper.GetInstalledProductsPath();
        if (!File.Exists(path)) return new();

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<List<InstalledProduct>>(json, JsonOptions) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// True when the product's recorded binary (a file or a folder) is still there.
    /// </summary>
    public static bool IsPresent(InstalledProduct product) =>
        !string.IsNullOrEmpty(product.InstallPath)
        && (File.Exists(product.InstallPath) || Directory.Exists(product.InstallPath));

    public static InstalledProduct? GetInstalledProduct(string productId)
    {
        return GetInstalledProducts()
            .FirstOrDefault(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task RegisterInstalledProductAsync(InstalledProduct product)
    {
        var all = GetInstalledProducts();
        all.RemoveAll(p => string.Equals(p.ProductId, product.ProductId, StringComparison.OrdinalIgnoreCase));
        all.Add(product);

        var path = PlatformHelper.GetInstalledProductsPath();
        var dir  = Path.GetDirectoryName(path);
        if (dir != null) Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(all, JsonOptions);
        await File.WriteAllTextAsync(path, json);
    }

    public static async Task UninstallAsync(string productId, bool removeData = false)
    {
        var installed = GetInstalledProduct(productId);
        if (installed == null) return;

        // Give the extensions back before the app that registered them disappears
        await FileAssociationService.UnregisterAsync(installed);

        string? folder;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var bundle = Path.GetDirectoryName(Path.GetDirectoryName(installed.InstallPath));
            if (!string.IsNullOrEmpty(bundle) && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                MacAppBundle.Remove(bundle);
        }
        else
        {
            if (File.Exists(installed.InstallPath))
            {
                try { File.Delete(installed.InstallPath); }
                catch
                {
                    // The file may have vanished already; the installer record is removed either way
                }
            }

            folder = Path.GetDirectoryName(installed.InstallPath);

            if (folder != null && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Blocked file, not fatal: the folder may still be removed below
                try { File.Delete(Path.Combine(folder, LinuxIconFileName)); }
                catch { }
            }

            if (folder != null && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                try { Directory.Delete(folder); }
                catch { }
            }
        }

        var desktopPath = PlatformHelper.GetDesktopShortcutPath(installed.ProductName, installed.ProductId);
        if (File.Exists(desktopPath))
        {
            try { File.Delete(desktopPath); }
            catch { }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var shortcutPath = PlatformHelper.GetStartMenuShortcutPath(installed.ProductName);

            try // Intentionally silent even in DEBUG
            {
                if (File.Exists(shortcutPath)) File.Delete(shortcutPath);

                var shortcutDir = Path.GetDirectoryName(shortcutPath);
                if (shortcutDir != null && Directory.Exists(shortcutDir) && !Directory.EnumerateFileSystemEntries(shortcutDir).Any())
                    Directory.Delete(shortcutDir);
            }
            catch { }

            UninstallRegistry.Unregister(installed.ProductId);
        }

        // Remove from the installed products list
        var all = GetInstalledProducts();
        all.RemoveAll(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase));

        var path = PlatformHelper.GetInstalledProductsPath();
        var json = JsonSerializer.Serialize(all, JsonOptions);
        await File.WriteAllTextAsync(path, json);

        // User data only on request, and then into the trash
        if (removeData)
        {
            var appData = GetAppDataFolder(installed.ProductName);
            if (appData != null)
                MoveToTrash(appData);
        }
    }

    /// <summary>
    /// The per-product data folder. Derived from the product name, so it is checked to stay
    /// inside <see cref="AppPaths.SharedFolder"/>/Apps: a name with a separator in it must
    /// not be able to point the folder at the user folder or anywhere else on the machine.
    /// </summary>
    public static string? GetAppDataFolder(string productName)
    {
        if (string.IsNullOrWhiteSpace(productName) || productName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;

        var appsRoot = Path.GetFullPath(Path.Combine(AppPaths.SharedFolder, "Apps"))
            .TrimEnd(Path.DirectorySeparatorChar);

        var folder = Path.GetFullPath(Path.Combine(appsRoot, productName));

        if (!string.Equals(Path.GetDirectoryName(folder), appsRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(folder, Path.GetFullPath(AppPaths.AppFolder), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(folder))
            return null;

        return folder;
    }

    /// <summary>Total size in bytes; unreadable entries count as 0.</summary>
    public static long GetFolderSize(string folder)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Sends the folder to the platform's user trash, so the data is recoverable.
    /// </summary>
    private static void MoveToTrash(string folder)
    {
        if (OperatingSystem.IsWindows())
        {
            // Shell recycle bin
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                folder,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var name = Path.GetFileName(folder);

        if (OperatingSystem.IsMacOS())
        {
            Directory.Move(folder, UniquePath(Path.Combine(home, ".Trash"), name));
            return;
        }

        // XDG freedesktop trash: move the folder and record where it came from
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var root     = string.IsNullOrEmpty(dataHome) ? Path.Combine(home, ".local", "share") : dataHome;
        var files    = Directory.CreateDirectory(Path.Combine(root, "Trash", "files")).FullName;
        var info     = Directory.CreateDirectory(Path.Combine(root, "Trash", "info")).FullName;
        var dest     = UniquePath(files, name);

        // Escape per path segment so a slash inside the name never over-escapes
        var escaped = string.Join("/", folder.Split('/').Select(Uri.EscapeDataString));
        File.WriteAllText(
            Path.Combine(info, Path.GetFileName(dest) + ".trashinfo"),
            $"[Trash Info]\nPath={escaped}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");

        Directory.Move(folder, dest);
    }

    private static string UniquePath(string dir, string name)
    {
        var candidate = Path.Combine(dir, name);
        for (var i = 2; Directory.Exists(candidate) || File.Exists(candidate); i++)
            candidate = Path.Combine(dir, $"{name} {i}");
        return candidate;
    }

    private static void MakeExecutable(string filePath)
    {
        try
        {
            Process.Start("chmod", new[] { "+x", filePath })?.WaitForExit();
        }
        catch
        {
            // Staying non-executable is recoverable from the App Library; failing the whole install is not
        }
    }

    private static void TryCreateShortcut(string shortcutPath, string targetPath)
    {
        try // Intentionally silent even in DEBUG — best-effort shortcut creation
        {
            var folder = Path.GetDirectoryName(shortcutPath);
            if (folder != null)
                Directory.CreateDirectory(folder);

            CreateWindowsShortcut(shortcutPath, targetPath);
        }
        catch (Exception ex)
        {
            MeldeTix.UI.Tracking.AppLogger.Log($"[Installer] Shortcut failed ({shortcutPath}): " + ex.Message);
        }
    }

    private static void CreateWindowsShortcut(string shortcutPath, string targetPath)
    {
        // No COM interop assembly dependency: let PowerShell script the WScript.Shell COM object
        var script =
        $@"$ws = New-Object -ComObject WScript.Shell;
$s = $ws.CreateShortcut('{shortcutPath.Replace("'", "''")}');
$s.TargetPath = '{targetPath.Replace("'", "''")}';
$s.WorkingDirectory = '{Path.GetDirectoryName(targetPath)?.Replace("'", "''")}';
$s.Save()";

        var startInfo = new ProcessStartInfo("powershell", $"-NoProfile -Command \"{script.Replace("\"", "\\\"")}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        Process.Start(startInfo)?.WaitForExit(5000);
    }

    private static void CreateLinuxDesktopEntry(string productId, string productName, string targetPath)
    {
        // Ships the app's own PNG as the menu icon; without it the menu falls back to generic gear art
        var icon = WriteLinuxIcon(targetPath, productName);

        var content =
        $@"[Desktop Entry]
Type=Application
Name={productName}
Exec=""{targetPath}"" %f
Terminal=false
Categories=Utility;
MimeType=application/x-meldetix-project;
Icon={icon}";

        var desktopPath = PlatformHelper.GetDesktopShortcutPath(productName, productId);
        var dir = Path.GetDirectoryName(desktopPath);
        if (dir != null) Directory.CreateDirectory(dir);

        File.WriteAllText(desktopPath, content);
        MakeExecutable(desktopPath);
    }

    /// <summary>
    /// Puts a start-menu or app-menu entry for the installer in place when none is there.
    /// </summary>
    internal static void EnsureInstallerLauncher()
    {
        try
        {
            if (OperatingSystem.IsMacOS())
                return;

            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !string.Equals(Path.GetFullPath(exe), Path.GetFullPath(AppPaths.InstallerExePath),
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return;

            if (OperatingSystem.IsWindows())
            {
                var shortcut = PlatformHelper.GetStartMenuShortcutPath(AppConfig.AppName);
                if (File.Exists(shortcut))
                    return;

                TryCreateShortcut(shortcut, exe);
                MeldeTix.UI.Tracking.AppLogger.Log("[Installer] startmenu-snelkoppeling voor de installer aangemaakt");
                return;
            }

            if (OperatingSystem.IsLinux())
            {
                var desktopPath = PlatformHelper.GetDesktopShortcutPath(AppConfig.AppName, "installer");
                if (File.Exists(desktopPath))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(desktopPath)!);
                var icon = WriteLinuxIcon(exe, AppConfig.AppName);
                File.WriteAllText(desktopPath,
                    $"[Desktop Entry]\r\nType=Application\r\nName={AppConfig.AppName}\r\nExec=\"{exe}\"\r\nTerminal=false\r\nCategories=Utility;\r\nIcon={icon}");
                MakeExecutable(desktopPath);
                MeldeTix.UI.Tracking.AppLogger.Log("[Installer] app-menu-item voor de installer aangemaakt");
            }
        }
        catch (Exception ex)
        {
            MeldeTix.UI.Tracking.AppLogger.Log("[Installer] installer-snelkoppeling mislukt: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the product's icon next to its binary; falls back to the installer's own icon.
    /// </summary>
    private static string WriteLinuxIcon(string targetPath, string productName)
    {
        var icon = Path.Combine(Path.GetDirectoryName(targetPath) ?? "", LinuxIconFileName);
        var productKey = new string(productName.Where(char.IsLetterOrDigit).ToArray());
        var uri = new Uri($"avares://MeldeTix.Installer/Assets/AppIcons/Products/{productKey}.png");
        if (!Avalonia.Platform.AssetLoader.Exists(uri))
            uri = new Uri("avares://MeldeTix.Installer/Assets/AppIcons/Products/MeldeTixInstaller.png");
        using var src = Avalonia.Platform.AssetLoader.Open(uri);
        using var dst = File.Create(icon);
        src.CopyTo(dst);
        return icon;
    }
}
