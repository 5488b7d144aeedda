using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Keeps backups of projects and libraries, in a folder per person.
///
/// Two things are kept:
///
///  - a project: its most recent saves, plus the newest one of each day for a
///    week. A backup made for a reason is kept until somebody removes it.
///
///  - every library, zipped once a day while a lock is held, so a restore
///    cannot run while the copy is being taken. Kept for a week. The zip is
///    written under a temporary name and only renamed once it is complete.
///
/// A file's own last-write time is never used for deciding what to keep:
/// every backup is stamped in its own name, in local time.
/// </summary>
public static class BackupService
{
    /// <summary>How many of the most recent saves of each project are always kept.</summary>
    public const int KeepProjectSaves = 5;
    /// <summary>How many days a daily backup is kept. Project backups made for a
    /// reason are kept until somebody removes them.</summary>
    public const int KeepDays = 7;

    private const string ProjectsFolderName = "Projects";
    private const string LibrariesFolderName = "Libraries";
    private const string StampFormat = "yyyyMMddHHmmss";

    /// <summary>
    /// A project backup is stamped with where it came from, in a sidecar next to
    /// it. The name cannot carry it: a project's name is its own, and may itself
    /// end in "-Backup-…".
    /// </summary>
    private const string SourceExtension = ".source";

    private static readonly object Gate = new();

    /// <summary>
    /// Opens a project backup. Set by the app, so that the core does not have to
    /// know how a project is loaded.
    /// </summary>
    public static Func<BackupEntry, string, Task>? ProjectOpener { get; set; }

    /// <summary>Where the backups go, and whether that came from the config.</summary>
    public static string Root => LibraryLocation.Settings.BackupPath ?? AppPaths.DefaultBackupFolder;
    public static bool IsDefaultLocation => LibraryLocation.Settings.BackupPath == null;

    /// <summary>Each person keeps their own, under their own name.</summary>
    public static string UserFolder => Path.Combine(Root, SafeName(LibraryLocation.CurrentUser));

    /// <summary>
    /// True when backing up here puts the backups inside the workgroup's own
    /// folder, so losing the workgroup's store would lose its backups with it.
    /// </summary>
    public static bool IsInsideWorkgroup(string? folder = null)
    {
        folder ??= Root;
        if (!LibraryLocation.IsWorkgroup) return false;

        // A separator is added to both paths so that a folder named like the workgroup's but
        // longer, such as "Team2" beside "Team", is not taken to be inside it. Case is ignored, as
        // on Windows paths.
        var workgroup = Path.GetFullPath(LibraryLocation.WorkgroupFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var backups = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return backups.StartsWith(workgroup, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where a new backup of a project goes. The project's own path is written
    /// beside it.
    /// </summary>
    public static string NewProjectBackupPath(string projectPath, string? reason = null)
    {
        var folder = Path.Combine(UserFolder, ProjectsFolderName);
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(projectPath);
        // Spaces in the reason become dashes here, and ListFolder turns dashes back into spaces,
        // so a reason's own dashes come back as spaces.
        var tag = reason is null ? string.Empty : "-" + SafeName(reason).Replace(' ', '-');
        // The name is the project's name, "-Backup-", a 14-digit local stamp, the optional reason
        // tag, then the project's extension. Two backups of one project in the same second with
        // the same reason get the same path.
        var path = Path.Combine(folder, $"{name}-Backup-{DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture)}{tag}{Path.GetExtension(projectPath)}");
        // Only the sidecar is written here. The backup itself is written by the caller at the
        // returned path.
        File.WriteAllText(path + SourceExtension, projectPath);
        return path;
    }

    /// <summary>Keeps what is listed above, and forgets the rest.</summary>
    public static void PruneProjects(string projectPath)
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(projectPath);
            // Only plain saves of this project are pruned. Backups made for a reason never match
            // here and so are never removed by this. The list is newest first, so Take yields the
            // most recent saves.
            var mine = ListFolder(Path.Combine(UserFolder, ProjectsFolderName), BackupKind.Project, LibraryLocation.CurrentUser)
                .Where(b => b.Name == name && b.Reason is null && SameSource(b.SourcePath, projectPath))
                .OrderByDescending(b => b.CreatedUtc)
                .ToList();

            var keep = new HashSet<string>(mine.Take(KeepProjectSaves).Select(b => b.FilePath), StringComparer.OrdinalIgnoreCase);
            var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
            // Days are grouped by local date, the same clock the stamps were written in. GroupBy
            // keeps the newest-first order, so First is each day's newest. For example, 12 saves
            // over 3 days keep the 5 newest plus up to 3 daily ones, which may overlap.
            foreach (var day in mine.Where(b => b.CreatedUtc >= cutoff).GroupBy(b => b.CreatedUtc.ToLocalTime().Date))
                keep.Add(day.First().FilePath);

            foreach (var backup in mine.Where(b => !keep.Contains(b.FilePath)))
                DeleteBackup(backup.FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Backups] cleaning up project backups failed: {e.Message}");
        }
    }

    /// <summary>
    /// Keeps what is listed above, and forgets the rest. Once a library has been
    /// backed up today it is not backed up again, so it happening every time it
    /// is opened means it happens once a day. Returns whether a backup was
    /// actually taken.
    /// </summary>
    public static Task<bool> RunDailyLibraryBackupAsync() => Task.Run(() =>
    {
        try
        {
            var today = DateTime.Now.Date;
            var folder = Path.Combine(UserFolder, LibrariesFolderName);
            var taken = false;

            // A backup made for a reason, such as the one taken before a restore, does not count
            // as today's daily backup.
            if (!ListFolder(folder, BackupKind.Libraries, LibraryLocation.CurrentUser)
                .Any(b => b.CreatedUtc.ToLocalTime().Date == today && b.Reason is null))
                taken = BackupLibrariesNow(null) is not null;

            // Pruning runs even when no backup was taken today.
            PruneLibraries();
            return taken;
        }
        catch (Exception e)
        {
            AppLogger.Log($"[Backups] daily library backup failed: {e.Message}");
            // This runs on a pool thread, so any failure is logged and reported as "not taken"
            // rather than faulting the task.
            return false;
        }
    });

    /// <summary>
    /// The copy is taken under a lock, so a restore cannot replace the files
    /// while they are being read.
    /// </summary>
    public static string? BackupLibrariesNow(string? reason)
    {
        lock (Gate)
        {
            var root = LibraryLocation.Root;
            try
            {
                if (!Directory.Exists(root)) return null;

                // The same filter as the check before a restore: hidden files and ".tmp" leftovers
                // are never backed up.
                var items = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(f => !LibraryLocation.IsHidden(root, f) && !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // An empty library gives no zip and returns null. A restore accepts that only when
                // there is nothing to lose.
                if (items.Count == 0) return null;

                var folder = Path.Combine(UserFolder, LibrariesFolderName);
                Directory.CreateDirectory(folder);

                // What it is a backup of, in the name, so a snapshot still says
                // which team's work it is if its folder is copied elsewhere.
                var who = SafeName(LibraryLocation.Workgroup?.Name ?? "This computer");
                var tag = reason is null ? string.Empty : "-" + SafeName(reason).Replace(' ', '-');
                var path = Path.Combine(folder, $"{who}-Backup-{DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture)}{tag}.zip");
                var partial = path + ".tmp";

                using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create))
                    foreach (var file in items)
                    {
                        try
                        {
                            // FileShare.ReadWrite and Delete let a file be read while another
                            // process still has it open for writing.
                            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            using var buffer = new MemoryStream();
                            // The file is read in full before its entry is created, so a read that
                            // fails is skipped without leaving an empty entry in the zip.
                            source.CopyTo(buffer);
                            var entry = archive.CreateEntry(Path.GetRelativePath(root, file).Replace('\\', '/'), CompressionLevel.Optimal);
                            entry.LastWriteTime = File.GetLastWriteTime(file);
                            using var target = entry.Open();
                            buffer.Position = 0;
                            buffer.CopyTo(target);
                        }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                        {
                            AppLogger.Log($"[Backups] {Path.GetFileName(file)} skipped: {e.Message}");
                        }
                    }

                // The zip is complete only once the archive is disposed, so the rename comes
                // after. ListFolder matches only "*.zip", so a ".zip.tmp" is never listed as a
                // backup.
                File.Move(partial, path, overwrite: true);
                // The count includes any files that were skipped above.
                AppLogger.Log($"[Backups] libraries backed up: {items.Count} files{(reason is null ? string.Empty : $" ({reason})")}");
                return path;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                AppLogger.Log($"[Backups] library backup failed: {e.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Puts a kept snapshot of the libraries back in place of what is there now,
    /// after backing up what is there now, then has every store re-read its
    /// items.
    /// </summary>
    public static async Task RestoreLibrariesAsync(BackupEntry backup)
    {
        if (backup.Kind != BackupKind.Libraries) throw new ArgumentException("Not a library backup.", nameof(backup));
        if (LibraryLocation.IsOffline) throw new LibraryOfflineException();

        await Task.Run(() =>
        {
            // What is there now is kept first: restoring is not the kind of thing
            // somebody should be able to lose work to by mistake.
            var root = LibraryLocation.Root;
            // A null result is accepted only when the library has no files worth keeping.
            // Otherwise nothing is touched.
            if (BackupLibrariesNow("before restoring") is null && Directory.Exists(root)
                && Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Any(f => !LibraryLocation.IsHidden(root, f) && !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("The libraries could not be backed up, so nothing was restored.");

            lock (Gate)
            {
                // The archive is opened before anything is deleted, so an unreadable backup throws
                // while the current files are still in place.
                using var archive = SafeArchive.OpenRead(backup.FilePath, ArchiveLimits.Backup);

                // Everything that is not hidden is removed, so the libraries are
                // as they were when the backup was taken.
                if (Directory.Exists(root))
                    foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList())
                    {
                        // Hidden files were never backed up, so they are left as they are.
                        if (LibraryLocation.IsHidden(root, file)) continue;
                        File.Delete(file);
                    }

                foreach (var entry in archive.Entries)
                {
                    // An entry with an empty name is a folder, not a file.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    var target = SafeArchive.ResolveEntryPath(root, entry.FullName);
                    if (target is null)
                    {
                        AppLogger.Log($"[Backups] entry outside the library folder skipped: {entry.FullName}");
                        continue;
                    }
                    SafeArchive.ExtractToFile(entry, target, ArchiveLimits.Backup);
                }
            }

            AppLogger.Log($"[Backups] libraries restored to {backup.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}");
        });

        // Rescanning starts after the restore task has finished, and the stores are not awaited.
        ItemStore.RescanAll();
    }

    private static void PruneLibraries()
    {
        var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
        // Unlike project backups, library backups made for a reason are also removed after
        // KeepDays. Only this person's folder is pruned.
        foreach (var backup in ListFolder(Path.Combine(UserFolder, LibrariesFolderName), BackupKind.Libraries, LibraryLocation.CurrentUser).Where(b => b.CreatedUtc < cutoff))
            DeleteBackup(backup.FilePath);
    }

    /// <summary>
    /// Whether a backup is this person's own. This is a guard against deleting
    /// somebody else's backup by mistake, not against somebody doing it on
    /// purpose. Restoring somebody else's is not restricted.
    /// </summary>
    public static bool IsOwn(BackupEntry backup) =>
        string.Equals(backup.By, SafeName(LibraryLocation.CurrentUser), StringComparison.OrdinalIgnoreCase) ||
        string.Equals(backup.By, LibraryLocation.CurrentUser, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deletes one backup file, and nothing else. Throws when somebody else's
    /// name is on it; a file that has already gone is not an error.
    /// </summary>
    public static void Delete(BackupEntry backup)
    {
        if (!IsOwn(backup)) throw new InvalidOperationException("Only the person who made a backup can delete it.");
        if (File.Exists(backup.FilePath)) File.Delete(backup.FilePath);
        AppLogger.Log($"[Backups] deleted {Path.GetFileName(backup.FilePath)}");
    }

    public static IReadOnlyList<BackupEntry> List()
    {
        var found = new List<BackupEntry>();
        try
        {
            if (!Directory.Exists(Root)) return found;
            // Each subfolder of Root is taken to be one person, and its name becomes By.
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                var by = Path.GetFileName(dir);
                found.AddRange(ListFolder(Path.Combine(dir, ProjectsFolderName), BackupKind.Project, by));
                found.AddRange(ListFolder(Path.Combine(dir, LibrariesFolderName), BackupKind.Libraries, by));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Backups] reading the backup folder failed: {e.Message}");
        }
        return found.OrderByDescending(b => b.CreatedUtc).ToList();
    }

    private static IEnumerable<BackupEntry> ListFolder(string folder, BackupKind kind, string by)
    {
        if (!Directory.Exists(folder)) yield break;

        var pattern = kind == BackupKind.Libraries ? "*.zip" : "*.fpproj";
        foreach (var path in Directory.EnumerateFiles(folder, pattern))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The last marker is used, so a project named "A-Backup-B" still parses, with
            // "A-Backup-B" as its name.
            var marker = name.LastIndexOf("-Backup-", StringComparison.Ordinal);
            if (marker < 0) continue;

            // 8 is the length of "-Backup-".
            var stamp = name[(marker + 8)..];
            // Only the first 14 characters are the stamp. Whatever follows is a dash and then the
            // reason.
            if (!DateTime.TryParseExact(stamp.Length >= StampFormat.Length ? stamp[..StampFormat.Length] : stamp,
                StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local)) continue;
            // A reason needs at least one character after the stamp and its dash.
            // "…-before-restoring" reads back as "before restoring".
            var reason = stamp.Length > StampFormat.Length + 1 ? stamp[(StampFormat.Length + 1)..].Replace('-', ' ') : null;

            string? source = null;
            if (kind == BackupKind.Project && File.Exists(path + SourceExtension))
                try { source = File.ReadAllText(path + SourceExtension).Trim(); }
                catch (IOException) { source = null; }

            // Every library backup is named the same, since it holds all of them. A project
            // backup's name is whatever precedes the marker.
            yield return new BackupEntry(kind, kind == BackupKind.Libraries ? "All libraries" : name[..marker], path, local.ToUniversalTime(), by, source, reason);
        }
    }

    private static void DeleteBackup(string path)
    {
        try
        {
            File.Delete(path);
            // The sidecar goes with its backup, so it cannot describe a later file of the same
            // name.
            if (File.Exists(path + SourceExtension)) File.Delete(path + SourceExtension);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Backups] {Path.GetFileName(path)} not removed: {e.Message}");
        }
    }

    /// <summary>Whether a project backup came from this project. One without a
    /// recorded source is taken to match on its name alone.</summary>
    private static bool SameSource(string? source, string projectPath) =>
        string.IsNullOrEmpty(source) ||
        string.Equals(Path.GetFullPath(source), Path.GetFullPath(projectPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Characters that are not allowed in a file name become '_', so "a/b" gives "a_b". The set of
    /// such characters depends on the OS.
    /// </summary>
    private static string SafeName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
    }
}
