/*
 * Keeps one kind of item as files in a folder, with an in-memory cache of each item and a stamp
 * (last write time and length) keyed by file name. Scan compares the folder's stamps with the
 * cache, reads again only the files whose stamp moved, and drops entries whose file is gone.
 * SaveAsync checks the file's current stamp against the one the editor opened, or the one last
 * read, and asks the conflict resolver before writing over a newer file. TryBeginEdit and EndEdit
 * keep lock files, and each rescan writes the held locks again so other people see them as alive.
 * Rebind clears all of this state and reads the new folder after the libraries move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// One kind of library item in its folder under <see cref="LibraryLocation"/>: a
/// file per item named by its key, with the item's own files (a logo…) beside
/// it as sidecars. What others change on disk is picked up by rescans; saving
/// over somebody's later save asks <see cref="ItemStore.ConflictResolver"/> first.
///
/// Kept for itself, under dot-names: a lock file per person editing an item
/// (".locks") and who saved each item last (".saved").
/// </summary>
public class ItemStore<TItem, TKey> : ItemStore
{
    /// <summary>
    /// The leading dot makes LibraryLocation.IsHidden treat everything in these folders as kept for
    /// the store, so item counts and workgroup copies leave it out.
    /// </summary>
    private const string LocksFolder = ".locks";
    private const string SavedFolder = ".saved";

    private readonly string _kind;
    private readonly string _extension;
    private readonly Func<TItem, TKey> _key;
    private readonly Func<TItem, string> _serialize;
    private readonly Func<string, TItem?> _deserialize;
    private readonly Func<TItem, string> _name;
    private readonly Func<TItem, string> _displayName;

    private readonly object _gate = new();
    /// <summary>The items as last read or written, by file name.</summary>
    private readonly Dictionary<string, (TItem Item, Stamp Stamp)> _items = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The version an editor opened, so a rescan meanwhile does not hide a later save.</summary>
    private readonly Dictionary<string, Stamp> _opened = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The items this store holds a lock on.</summary>
    private readonly Dictionary<string, LockFile> _editing = new(StringComparer.OrdinalIgnoreCase);
    private string _folder;
    private Timer? _timer;

    /// <summary>
    /// Record equality compares both fields, so a file counts as changed when either its write time
    /// or its length differs.
    /// </summary>
    private readonly record struct Stamp(DateTime WrittenUtc, long Length);

    /// <summary>
    /// SinceUtc is when the edit began; SeenUtc is renewed by RefreshLocks, and TryBeginEdit
    /// ignores locks whose SeenUtc is older than LockTimeout.
    /// </summary>
    private sealed record LockFile(string User, string App, DateTime SinceUtc, DateTime SeenUtc);

    public ItemStore(string kind, string extension, Func<TItem, TKey> key, Func<TItem, string> serialize,
        Func<string, TItem?> deserialize, Func<TItem, string> name, Func<TItem, string> displayName)
    {
        _kind = kind;
        _extension = extension;
        _key = key;
        _serialize = serialize;
        _deserialize = deserialize;
        _name = name;
        _displayName = displayName;
        // The folder is resolved once here; Rebind resolves it again after the location changes.
        _folder = LibraryLocation.StoreFolder(kind);
        Register(this);
    }

    /// <summary>Raised, on the UI thread, after items were added, changed or removed.</summary>
    public event EventHandler? Changed;

    public override string Kind => _kind;

    public override string Folder { get { lock (_gate) return _folder; } }

    public override bool IsReadOnly => LibraryLocation.IsOffline;

    public override int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Reads the folder and starts the rescans; later calls do nothing.</summary>
    public Task InitializeAsync()
    {
        // The timer doubles as the started flag; its first tick comes one RescanInterval from now,
        // and the task each tick starts is discarded.
        if (_timer is not null) return Task.CompletedTask;
        _timer = new Timer(_ => _ = RescanAsync(), null, RescanInterval, RescanInterval);
        return Task.Run(Scan);
    }

    /// <summary>Every item, read again where its file changed.</summary>
    public async Task<IReadOnlyList<TItem>> LoadAllAsync()
    {
        await Task.Run(Scan).ConfigureAwait(false);
        // Copied to a list under the gate, so callers get a snapshot that later scans cannot
        // change.
        lock (_gate) return _items.Values.Select(e => e.Item).ToList();
    }

    public override async Task RescanAsync()
    {
        var changed = await Task.Run(Scan).ConfigureAwait(false);
        // Held locks stay alive only while rescans come more often than LockTimeout.
        RefreshLocks();
        if (changed) RaiseChanged();
    }

    /// <summary>
    /// The sidecar sits beside the item file under the same file name, e.g. "&lt;name&gt;.png"
    /// beside "&lt;name&gt;&lt;_extension&gt;".
    /// </summary>
    public string SidecarPath(TKey key, string extension) => Path.Combine(Folder, KeyName(key) + extension);

    /// <summary>Copies a file in as the item's sidecar; null removes it.</summary>
    public Task SetSidecarAsync(TKey key, string extension, string? sourcePath) => Task.Run(() =>
    {
        if (LibraryLocation.IsOffline) throw new LibraryOfflineException();
        var target = SidecarPath(key, extension);
        if (sourcePath is null)
        {
            if (File.Exists(target)) File.Delete(target);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copying to a .tmp file and then moving it means the sidecar is never seen half copied;
        // overwrite covers a .tmp left behind by an earlier failed copy.
        File.Copy(sourcePath, target + ".tmp", overwrite: true);
        File.Move(target + ".tmp", target, overwrite: true);
    });

    /// <summary>Writes the items. One saved by somebody else since it was read asks
    /// what to do; cancelling keeps theirs.</summary>
    public async Task SaveManyAsync(IEnumerable<TItem> items)
    {
        if (LibraryLocation.IsOffline) throw new LibraryOfflineException();
        var changed = false;
        // Items are saved one after another, so conflicts are asked about in order, and Changed is
        // raised once for the whole batch.
        foreach (var item in items)
            changed |= await SaveAsync(item).ConfigureAwait(false);
        if (changed) RaiseChanged();
    }

    private async Task<bool> SaveAsync(TItem item)
    {
        var name = KeyName(_key(item));
        var folder = Folder;
        var path = Path.Combine(folder, name + _extension);
        Stamp? known;
        lock (_gate)
            known = _opened.TryGetValue(name, out var opened) ? opened
                : _items.TryGetValue(name, out var read) ? read.Stamp : null;

        // Example: opened at (10:00, 512 bytes), somebody else saves (10:05, 530 bytes), the
        // stamps differ and the conflict is asked. A file that exists but was never read also
        // conflicts; a new item with no file does not.
        if (File.Exists(path) && StampOf(path) != known)
        {
            var conflict = new ItemConflict(_kind, _key(item)?.ToString() ?? name, _displayName(item),
                ReadText(Path.Combine(folder, SavedFolder, name)) ?? string.Empty,
                File.GetLastWriteTimeUtc(path), CanKeepBoth: false);
            // Every choice except KeepMine keeps their version: Scan reads it into the cache, and
            // its result tells SaveManyAsync whether to raise Changed.
            if (await ConflictResolver(conflict).ConfigureAwait(false) != ItemConflictChoice.KeepMine)
                return Scan();
        }

        Directory.CreateDirectory(Path.Combine(folder, SavedFolder));
        AtomicFile.WriteAllText(path, _serialize(item));
        // Whoever saved last is written after the item itself, and the stamp is taken after both,
        // so the next save compares against this write.
        File.WriteAllText(Path.Combine(folder, SavedFolder, name), LibraryLocation.CurrentUser);
        var stamp = StampOf(path);
        lock (_gate)
        {
            _items[name] = (item, stamp);
            // The opened stamp moves forward only while an edit is open, so the editor's next save
            // does not conflict with its own write.
            if (_opened.ContainsKey(name)) _opened[name] = stamp;
        }
        AppLogger.Log($"[Libraries] {_kind}: saved {_name(item)}");
        return true;
    }

    /// <summary>Reads what changed on disk since the last read; true when anything did.</summary>
    private bool Scan()
    {
        var folder = Folder;
        var found = new Dictionary<string, Stamp>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only top-level files with the extension are items; the lock and saved folders are
            // subfolders and are not listed, and the file name without its extension is the cache
            // key.
            if (Directory.Exists(folder))
                foreach (var file in Directory.EnumerateFiles(folder, "*" + _extension))
                    if (!IsSidecar(file))
                        found[Path.GetFileNameWithoutExtension(file)] = StampOf(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Libraries] reading {_kind} failed: {e.Message}");
            // Returning without touching the cache keeps the list as it was while the folder
            // cannot be read.
            return false;
        }

        var changed = false;
        lock (_gate)
        {
            // ToList is needed because removing keys while enumerating the dictionary would throw.
            foreach (var gone in _items.Keys.Where(k => !found.ContainsKey(k)).ToList())
                changed |= _items.Remove(gone);
            foreach (var (name, stamp) in found)
            {
                if (_items.TryGetValue(name, out var known) && known.Stamp == stamp) continue;
                // A file that cannot be read or parses to null gets no cache entry, so it is tried
                // again on every scan.
                if (Read(Path.Combine(folder, name + _extension)) is not { } item) continue;
                _items[name] = (item, stamp);
                changed = true;
            }
        }
        return changed;
    }

    private TItem? Read(string path)
    {
        try
        {
            return _deserialize(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogger.Log($"[Libraries] {Path.GetFileName(path)} skipped: {e.Message}");
            return default;
        }
    }

    internal override void Rebind()
    {
        lock (_gate)
        {
            // Lock files are deleted before _editing is cleared and the folder changes, because
            // LockPath builds the path from both.
            foreach (var name in _editing.Keys) TryDelete(LockPath(name));
            _editing.Clear();
            _opened.Clear();
            _items.Clear();
            _folder = LibraryLocation.StoreFolder(_kind);
        }
        // Changed is raised even when the new folder holds the same items, so every view reloads.
        Scan();
        RaiseChanged();
    }

    public override ItemEditLock? TryBeginEdit(string id)
    {
        var name = FileName(id);
        var mine = new LockFile(LibraryLocation.CurrentUser, AppName, DateTime.UtcNow, DateTime.UtcNow);
        lock (_gate)
        {
            // This lock is recorded and written even when somebody else holds one; the caller gets
            // the other lock and decides what to do.
            _editing[name] = mine;
            if (_items.TryGetValue(name, out var read)) _opened[name] = read.Stamp;
        }
        WriteLock(name, mine);

        var locks = Path.Combine(Folder, LocksFolder);
        if (!Directory.Exists(locks)) return null;
        // The lock file's name includes the process id, so the same person in another app run is
        // reported as a separate editor.
        var own = Path.GetFileName(LockPath(name, mine));
        return Directory.EnumerateFiles(locks, name + ".*.lock")
            .Where(f => Path.GetFileName(f) != own)
            .Select(f => { try { return JsonSerializer.Deserialize<LockFile>(File.ReadAllText(f)); } catch (Exception e) when (e is IOException or JsonException) { return null; } })
            .Where(l => l is not null && DateTime.UtcNow - l.SeenUtc < LockTimeout)
            .Select(l => new ItemEditLock(l!.User, l.App, l.SinceUtc))
            .FirstOrDefault();
    }

    public override void EndEdit(string id)
    {
        var name = FileName(id);
        string? path = null;
        lock (_gate)
        {
            // The lock file is deleted only when this store holds a lock on the item.
            if (_editing.Remove(name, out var mine)) path = LockPath(name, mine);
            _opened.Remove(name);
        }
        if (path is not null) TryDelete(path);
    }

    /// <summary>Writes the time beside every lock held again, so it counts as alive.</summary>
    private void RefreshLocks()
    {
        List<(string, LockFile)> held;
        // With makes copies carrying a fresh SeenUtc under the gate; the files are written outside
        // it, and _editing keeps the original records.
        lock (_gate) held = _editing.Select(e => (e.Key, e.Value with { SeenUtc = DateTime.UtcNow })).ToList();
        foreach (var (name, mine) in held) WriteLock(name, mine);
    }

    private void WriteLock(string name, LockFile mine)
    {
        try
        {
            var path = LockPath(name, mine);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Failures are only logged, so an edit goes on without a lock that others can see.
            File.WriteAllText(path, JsonSerializer.Serialize(mine));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Libraries] lock on {name} not written: {e.Message}");
        }
    }

    /// <summary>One lock file per item and person and app run.</summary>
    private string LockPath(string name, LockFile mine) => Path.Combine(Folder, LocksFolder,
        $"{name}.{LibraryLocation.ShortHash($"{mine.User}/{mine.App}/{Environment.ProcessId}")}.lock");

    /// <summary>
    /// Empty when no lock is held, which TryDelete skips.
    /// </summary>
    private string LockPath(string name) => _editing.TryGetValue(name, out var mine) ? LockPath(name, mine) : string.Empty;

    private void RaiseChanged() => RaiseOnUiThread(() => Changed?.Invoke(this, EventArgs.Empty));

    private static string AppName => AppInfo.IsInitialized ? AppInfo.AppName : "MeldeTix";

    /// <summary>
    /// A null key becomes an empty string before SafeId turns it into a file name.
    /// </summary>
    private static string KeyName(TKey key) => FileName(key?.ToString() ?? string.Empty);

    private static string FileName(string key) => UserIdentity.SafeId(key);

    private static Stamp StampOf(string path)
    {
        var info = new FileInfo(path);
        return new Stamp(info.LastWriteTimeUtc, info.Length);
    }

    private static string? ReadText(string path)
    {
        // Yields the trimmed name of whoever saved last, or null when the file is missing or
        // cannot be read.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch (IOException) { return null; }
    }

    private static void TryDelete(string path)
    {
        try { if (path.Length > 0 && File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.Log($"[Libraries] {Path.GetFileName(path)} not removed: {e.Message}");
        }
    }
}
