/*
 * Copies one app's data folder under the shared "Apps" folder into another app's folder, file by
 * file, and never overwrites anything the destination already has. Copy lists every file in the
 * source tree up front, skips the top-level lock and notifications files, and then counts each
 * remaining file as copied, already present or failed. An I/O, access or JSON error on one file is
 * logged and counted, and the loop moves on to the next file. The top-level preferences file goes
 * through CopyPreferences instead of a byte copy, so only its Preferences section reaches the new
 * app.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Counts from one Copy call. Skipped files are not counted anywhere, so a folder of 5 files with
/// the lock file, 1 existing file and 1 failure gives (2, 1, 1).
/// </summary>
public sealed record AppDataTransferResult(int Copied, int AlreadyThere, int Failed)
{
    /// <summary>
    /// Returned when nothing was tried: blank names, the same app twice, or no source folder.
    /// </summary>
    public static readonly AppDataTransferResult Nothing = new(0, 0, 0);
}

/// <summary>
/// Copies another app's MeldeTix data folder into this one's. User
/// settings get their own preferences-layer copy, not a raw-file copy:
/// <c>onboarding.done.*</c> keys are stripped so the new app still shows its
/// own onboarding.
/// </summary>
public static class AppDataTransfer
{
    /// <summary>
    /// Same settings as AppDataStore uses, so the rewritten preferences file has the layout that
    /// store reads back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Has to match AppDataStore's file name, or the preferences file would be byte-copied with its
    /// onboarding keys intact.
    /// </summary>
    private const string PreferencesFileName = "user_preferences.fpdata";
    private const string OnboardingDonePrefix = "onboarding.done.";

    /// <summary>
    /// Top-level files of the other app that are never copied: its lock file
    /// and its notifications.
    /// </summary>
    private static readonly string[] SkipFiles = ["instance.lock", "notifications.fpdata"];

    /// <summary>
    /// The app name is used as a plain path segment under SharedFolder/Apps, with no checks of its
    /// own.
    /// </summary>
    public static string AppFolderOf(string appName)
        => Path.Combine(AppPaths.SharedFolder, "Apps", appName);

    /// <summary>
    /// Copies everything from <paramref name="fromApp"/>'s folder into
    /// <paramref name="toApp"/>'s own, skipping anything <paramref name="toApp"/>
    /// already has (its own files always win).
    /// </summary>
    public static AppDataTransferResult Copy(string fromApp, string toApp)
    {
        // Names are compared case-insensitively, so copying "Foo" to "foo" is treated as copying a
        // folder onto itself and does nothing.
        if (string.IsNullOrWhiteSpace(fromApp) || string.IsNullOrWhiteSpace(toApp)
            || string.Equals(fromApp, toApp, StringComparison.OrdinalIgnoreCase))
        {
            return AppDataTransferResult.Nothing;
        }

        var source = AppFolderOf(fromApp);
        if (!Directory.Exists(source))
        {
            return AppDataTransferResult.Nothing;
        }

        var destination = AppFolderOf(toApp);
        var copied = 0;
        var already = 0;
        var failed = 0;

        IEnumerable<string> files;
        try
        {
            // ToList forces the whole tree to be read inside this try; a lazy enumeration would
            // throw later, inside the loop, outside this catch.
            files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[AppDataTransfer] Could not read the old app folder: {ex.Message}");
            // A failure to read the whole folder is reported as a single failure.
            return new AppDataTransferResult(0, 0, 1);
        }

        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(source, file);
            // Both separator kinds are checked, so a nested "sub/instance.lock" is not top-level
            // and is still copied.
            var topLevel = !relative.Contains(Path.DirectorySeparatorChar)
                           && !relative.Contains(Path.AltDirectorySeparatorChar);
            if (topLevel && SkipFiles.Contains(relative, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var destFile = Path.Combine(destination, relative);
            // Any existing destination file counts as already there, including the destination's
            // own preferences file, which is therefore never merged.
            if (File.Exists(destFile))
            {
                already++;
                continue;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                if (topLevel && string.Equals(relative, PreferencesFileName, StringComparison.OrdinalIgnoreCase))
                {
                    CopyPreferences(file, destFile);
                }
                else
                {
                    // If a file shows up between the Exists check and this copy, overwrite:false
                    // throws an IOException, and that file counts as failed.
                    File.Copy(file, destFile, overwrite: false);
                }
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                failed++;
                AppLogger.Log($"[AppDataTransfer] Could not copy a file: {ex.Message}");
            }
        }

        return new AppDataTransferResult(copied, already, failed);
    }

    private static void CopyPreferences(string sourceFile, string destination)
    {
        // A file holding JSON null throws here, so the catch in Copy counts it as failed.
        var source = JsonSerializer.Deserialize<AppData>(File.ReadAllText(sourceFile), JsonOptions)
                     ?? throw new JsonException("Empty preferences file");
        foreach (var key in source.Preferences.State.Keys
                     .Where(k => k.StartsWith(OnboardingDonePrefix, StringComparison.Ordinal)).ToList())
        {
            source.Preferences.State.Remove(key);
        }

        // A fresh AppData keeps only Preferences: the source's window setups are left empty and
        // its update check stays null, which is omitted on write.
        var data = new AppData { Preferences = source.Preferences };
        AtomicFile.WriteAllText(destination, JsonSerializer.Serialize(data, JsonOptions));
    }
}
