using System.Text.Json;

namespace MeldeTix.UI.Core;

/// <summary>
/// A most-recent-first, fixed-cap list persisted through <see cref="JsonStore{T}"/>.
/// The sameKey function collapses repeat activity on the same underlying
/// thing (Add moves an existing match to the top rather than duplicating it);
/// maxItems is a hard cap, not a page size.
/// </summary>
public sealed class RecentList<T> where T : class
{
    private readonly JsonStore<List<T>> _store;
    private readonly Func<T, T, bool> _sameKey;
    private readonly int _maxItems;
    /// <summary>
    /// The list starts empty, so a failing Load still leaves a usable list.
    /// </summary>
    private List<T> _items = [];

    public RecentList(string filePath, Func<T, T, bool> sameKey, int maxItems)
        : this(new JsonStore<List<T>>(filePath), sameKey, maxItems)
    {
    }

    public RecentList(JsonStore<List<T>> store, Func<T, T, bool> sameKey, int maxItems)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sameKey = sameKey ?? throw new ArgumentNullException(nameof(sameKey));
        _maxItems = maxItems;
        // Loading in the constructor means Items reflects the file right away.
        Load();
    }

    public string FilePath => _store.FilePath;

    public IReadOnlyList<T> Items => _items.AsReadOnly();

    /// <summary>Inserts/moves <paramref name="item"/> to the top, replacing
    /// any existing sameKey match, then enforces the cap.</summary>
    public void Add(T item)
    {
        if (item is null)
            return;

        // Example with cap 3: [A,B,C], then Add B' matching B gives [B',A,C]. Add D then gives
        // [D,B',A], and C is dropped.
        _items.RemoveAll(e => _sameKey(e, item));
        _items.Insert(0, item);
        if (_items.Count > _maxItems)
            _items = _items.Take(_maxItems).ToList();
        Save();
    }

    /// <summary>Replaces <paramref name="old"/> (matched by reference or
    /// <c>sameKey</c>) with <paramref name="replacement"/> at its existing
    /// position, rather than removing/re-inserting at the top. Falls back to
    /// <see cref="Add"/> when <paramref name="old"/> isn't present at all.</summary>
    public void Replace(T old, T replacement)
    {
        if (old is null || replacement is null)
            return;

        // The reference check finds old even when sameKey does not match it against itself.
        var idx = _items.FindIndex(e => ReferenceEquals(e, old) || _sameKey(e, old));
        if (idx < 0)
        {
            // The fallback puts the replacement at the top, not at any old position.
            Add(replacement);
            return;
        }

        _items[idx] = replacement;
        Save();
    }

    public void Remove(T item)
    {
        if (item is null)
            return;

        // This removes every match and saves even when nothing matched, unlike RemoveWhere.
        _items.RemoveAll(e => ReferenceEquals(e, item) || _sameKey(e, item));
        Save();
    }

    public int RemoveWhere(Predicate<T> match)
    {
        var removed = _items.RemoveAll(match);
        if (removed > 0)
            Save();
        return removed;
    }

    public void Clear()
    {
        _items.Clear();
        Save();
    }

    private void Load()
    {
#pragma warning disable CA1031 // defensive backstop: an unreadable store starts empty
        try
        {
            _items = _store.Load();
            // A file holding more than the cap is trimmed in memory. The file itself is only
            // rewritten on the next change.
            if (_items.Count > _maxItems)
                _items = _items.Take(_maxItems).ToList();
        }
        catch
        {
            // Any failure while loading yields an empty list, and the next Save then overwrites
            // the file.
            _items = [];
        }
#pragma warning restore CA1031
    }

    private void Save()
        => _store.Save(_items);
}
