using System.Diagnostics;
using MeldeTix.Installer.Models;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Keeps the installer current.
///
/// On Windows and Linux the payload is the installer executable itself. On macOS it is a disk image
/// containing the .app bundle, applied by replacing the bundle in place.
///
/// Applying mirrors product updates: download, verify against the signed manifest, swap in with the
/// old copy parked for the restart to remove, then the new copy is started with the original
/// arguments plus the id of the exiting process.
/// </summary>
public static class SelfUpdateService
{
    /// <summary>
    /// A shared staging folder for downloads under the user's temp directory.
    /// </summary>
    private static readonly string TempFolder =
        Path.Combine(Path.GetTempPath(), "MeldeTix", "Downloads");

    /// <summary>True when the catalogue lists an installer release newer than the running one.</summary>
    public static bool IsUpdateAvailable(ProductInfo? installer)
    {
        // With no link, or when running from somewhere else (for example a dev run), an update is
        // never offered.
        if (installer?.EffectiveDownloadUrl == null || !CanReplaceSelf())
            return false;

        // HasUpdate compares against the installed (local) version, so bridge the running version in.
        installer.IsInstalled = true;
        installer.InstalledVersion = AppConfig.InstallerVersion;
        return installer.HasUpdate;
    }

    /// <summary>
    /// Downloads the new installer build, swaps it in and relaunches. On macOS the bundle is swapped
    /// rather than a file. Returns false when the update fails or cannot be verified.
    /// </summary>
    public static async Task<bool> UpdateAsync(
        ProductInfo installer, IProgress<int> progress, CancellationToken ct = default)
    {
        // Relies on IsUpdateAvailable having returned true, which rules out a null link.
        var url = installer.EffectiveDownloadUrl!;

        try
        {
            // Verified against the SignedManifest the server returned with the same link.
            var manifest = UpdateManifest.Verify(
                installer.SignedManifest, AppConfig.ProductId, installer.LatestVersion);
            var downloaded = await InstallService.DownloadAsync(url, TempFolder, progress, ct);

            // Check the payload's bytes against the manifest.
            UpdateManifest.VerifyFile(manifest, downloaded);

            if (OperatingSystem.IsMacOS())
            {
                // The payload is a disk image: replace the .app bundle with the one it contains,
                // which is this process's own path. That is safe while running - unix replaces the
                // directory entry while the process keeps its mapped inode - and lets the relaunch
                // started here execute the fresh bundle.
                await MacAppBundle.ReplaceBundleFromDmgAsync(
                    downloaded,
                    AppPaths.InstallerBundlePath);
            }
            else
            {
                ReplaceExecutable(downloaded, AppPaths.InstallerExePath);
            }

            // Only reached once the swap has succeeded.
            TryDelete(downloaded);

            // Restart with the original arguments, minus any earlier --wait-for, and have the fresh
            // installer wait for this process to exit.
            var startInfo = new ProcessStartInfo(AppPaths.InstallerExePath) { UseShellExecute = false };
            // Skip(1) drops the program path that GetCommandLineArgs puts first.
            foreach (var arg in InstallerLaunchArgs.WithoutWaitFor(Environment.GetCommandLineArgs().Skip(1)))
                startInfo.ArgumentList.Add(arg);

            startInfo.ArgumentList.Add("--wait-for");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            // This process is still running when Start returns; the new one is told its id through
            // --wait-for.
            Process.Start(startInfo);

            AppLogger.Log($"[Installer] Updated itself from {AppConfig.InstallerVersion} to {installer.LatestVersion}, restarting");
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLogger.Log(ex is UpdateVerificationException
                ? "[Installer] Self-update not verified: " + ex.Message
                : "[Installer] Self-update failed: " + ex.Message);
            CrashReporter.SendOperationFailureAsync("installer-self-update", ex,
                new Dictionary<string, object?>
                {
                    ["platform"] = PlatformHelper.GetPlatformKey(),
                    ["step"] = ex is UpdateVerificationException ? "verify" : "replace",
                    ["from"] = AppConfig.InstallerVersion,
                    ["to"] = installer.LatestVersion,
                    ["downloadUrl"] = url,
                });
            return false;
        }
    }

    /// <summary>
    /// Removes a copy the last self-update replaced. The running process holds its own file, so it
    /// cannot delete itself there; the copy stayed parked for the restart to clean up.
    /// </summary>
    public static void CleanUpPrevious()
    {
        // Swapped copy kept beside the target: a file on Windows and Linux, a bundle on macOS.
        var old = (OperatingSystem.IsMacOS() ? AppPaths.InstallerBundlePath : AppPaths.InstallerExePath) + ".old";
        // Both checks are needed because on macOS the parked copy is a directory.
        if (!File.Exists(old) && !Directory.Exists(old))
            return;

        // Off the UI thread, and retried: the file is released once the last process holding it
        // (whatever just replaced it) has gone.
        _ = Task.Run(async () =>
        {
            // Up to ten attempts, one second apart, so about ten seconds in all.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (Directory.Exists(old))
                        Directory.Delete(old, recursive: true);
                    else if (File.Exists(old))
                        File.Delete(old);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }

            AppLogger.Log("[Installer] Previous installer copy could not be removed yet; next start tries again");
        });
    }

    /// <summary>
    /// Replaceable only when running as a single executable from the installer's own path. A dev run
    /// (dotnet run) executes beside a dll and is left alone.
    /// </summary>
    private static bool CanReplaceSelf()
    {
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(processPath))
            return false;

        // A .dll beside the executable means a framework-dependent run, which must not be
        // overwritten with a single-file build.
        if (File.Exists(Path.ChangeExtension(processPath, ".dll")))
            return false;

        return string.Equals(
            Path.GetFullPath(processPath),
            Path.GetFullPath(AppPaths.InstallerExePath),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Swaps the file in its place. Windows lets a process rename the file it is running (only
    /// deleting or overwriting is blocked), so the old copy is renamed aside and the new one copied
    /// into place. If the copy fails, the original file is put back.
    /// </summary>
    private static void ReplaceExecutable(string downloaded, string target)
    {
        var old = target + ".old";
        // A leftover copy from an earlier update is cleared first, because File.Move throws when
        // the destination exists.
        if (File.Exists(old))
            File.Delete(old);

        // After this the target name is free, so the copy below cannot collide.
        File.Move(target, old);

        try
        {
            // Copy, not move; the staged download is removed by the caller.
            File.Copy(downloaded, target);

            if (!OperatingSystem.IsWindows())
            {
                // Equivalent to 0755. A copied download would otherwise lack the execute bit.
                File.SetUnixFileMode(target,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }
        catch
        {
            // Any partial copy is removed first so the original can be moved back under its name.
            if (File.Exists(target))
                File.Delete(target);
            File.Move(old, target);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        // Only IOException, such as a file still in use, is ignored.
        try { File.Delete(path); }
        catch (IOException) { }
    }
}
