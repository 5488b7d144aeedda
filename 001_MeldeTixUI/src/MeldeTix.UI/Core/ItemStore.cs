using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// One kind of library item behind a single interface. Every open store is
/// registered here, so what has to touch each of them alike - rescanning,
/// pointing them at a new library folder - can do so.
/// </summary>
public abstract class ItemStore
{
    /// <summary>Which kind of item this store holds.</summary>
    public abstract string Kind { get; }

    /// <summary>The folder the items live in.</summary>
    public abstract string Folder { get; }

    /// <summary>
    /// True for a library that can be added from but not saved into: the
    /// editors must not promise that a person's change will still be there
    /// afterwards.
    /// </summary>
    public abstract bool IsReadOnly { get; }

    /// <summary>How many items are loaded right now.</summary>
    public abstract int Count { get; }

    /// <summary>Picks up whatever has changed on disk since this was last read -
    /// another program, or another person, may have added items.</summary>
    public abstract Task RescanAsync();

    /// <summary>Points the store at the library folder LibraryLocation now names.</summary>
    internal abstract void Rebind();

    /// <summary>Every registered store, as a snapshot taken under a lock, so
    /// nothing that runs off the UI thread can see the list mid-change.</summary>
    public static IReadOnlyList<ItemStore> All
    {
        get
        {
            // Callers get a copy and iterate it outside the lock, so a store registering mid-loop
            // cannot break their enumeration.
            lock (s_allGate)
                return s_all.ToList();
        }
    }

    // Points every store at the library folder LibraryLocation has changed to.
    // One store failing does not stop the others.
    internal static void RebindAll()
    {
        foreach (var store in All)
        {
            // Any exception is caught, not only I/O errors, so one bad store cannot leave the rest
            // pointing at the old folder.
            try { store.Rebind(); }
            catch (Exception e) { AppLogger.Log($"[Libraries] rebinding {store.Kind} failed: {e.Message}"); }
        }
    }

    /// <summary>Starts a rescan of every store, without waiting for any of
    /// them.</summary>
    public static void RescanAll()
    {
        foreach (var store in All)
            _ = store.RescanAsync();
    }

    /// <summary>
    /// A file the store keeps for its own use rather than one item of the kind,
    /// which must never be taken for an item.
    /// </summary>
    public static bool IsSidecar(string path)
    {
        // What a store keeps for itself: a dot-file, and a ".tmp" left behind by
        // a write that never finished.
        var name = Path.GetFileName(path);
        // "item.json.tmp" and ".lock" are both sidecars. A dot-file never counts as an item.
        return name.StartsWith('.') || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }

    protected static void Register(ItemStore store)
    {
        lock (s_allGate)
            s_all.Add(store);
    }

    protected static void Unregister(ItemStore store)
    {
        lock (s_allGate)
            s_all.Remove(store);
    }

    /// <summary>Raises <paramref name="raise"/> on the UI thread instead of
    /// wherever the caller happens to be, since its subscribers may touch UI.
    /// Without a running app, it is raised right away.</summary>
    protected static void RaiseOnUiThread(Action raise)
    {
        // With no running application, such as in tests, there is no UI thread to post to.
        if (Application.Current is null)
        {
            raise();
            return;
        }

        try
        {
            // On the UI thread the event is raised inline and in order with the caller's own work.
            if (Dispatcher.UIThread.CheckAccess()) raise();
            else Dispatcher.UIThread.Post(raise);
        }
        catch (InvalidOperationException)
        {
            // If the dispatcher cannot be reached, the event is raised on the caller's thread
            // rather than being lost.
            raise();
        }
    }

    /// <summary>Marks the item as being edited, and returns who else is
    /// editing it, if anybody.</summary>
    public abstract ItemEditLock? TryBeginEdit(string id);

    public abstract void EndEdit(string id);

    /// <summary>Asks somebody who saved underneath them what to do. Set to a
    /// dialog by default.
    ///
    /// Static, like <see cref="RescanInterval"/>: there is exactly one dialog and
    /// one thing it can be about at a time.</summary>
    public static Func<ItemConflict, Task<ItemConflictChoice>> ConflictResolver { get; set; } = ItemConflictDialog.AskAsync;

    /// <summary>Which stores are registered, guarded by <see cref="s_allGate"/>.</summary>
    private static readonly List<ItemStore> s_all = new();
    private static readonly object s_allGate = new();

    /// <summary>How often a library's items are rescanned. Static rather than
    /// per store, because it is one setting for the app.</summary>
    public static TimeSpan RescanInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long an editing session counts as still alive, judged from
    /// the time written beside it rather than from the file existing.</summary>
    public static TimeSpan LockTimeout { get; set; } = TimeSpan.FromMinutes(3);
}
