using System;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Core;

/// <summary>
/// Keeps a person marked as editing one item for as long as what they have
/// open is that item, and warns them when somebody else is already editing
/// it, rather than letting them find out only when they save.
/// </summary>
public sealed class ItemEditTracker
{
    private readonly Func<ItemStore?> _store;
    private readonly string _what;

    private ItemStore? _editingStore;
    private string? _id;

    /// <param name="store">Whatever library store is open right now, or null.</param>
    /// <param name="what">"fixture" or similar, for the toast.</param>
    public ItemEditTracker(Func<ItemStore?> store, string what)
    {
        _store = store;
        _what = what;
    }

    /// <summary>The item an editor currently has open, or empty for a new one that
    /// cannot have been saved to yet.</summary>
    public void Begin(string? id)
    {
        // Reselecting the same item keeps the existing mark instead of releasing it and taking it
        // again.
        if (id == _id) return;
        End();
        // An empty id still releases the previous item.
        if (string.IsNullOrEmpty(id)) return;

        // The store is captured now, so End releases the mark in this store even if another store
        // is open by then.
        var store = _store();
        if (store is null) return;

        var held = store.TryBeginEdit(id);
        // The mark is recorded even when somebody else holds one, so End always undoes what
        // TryBeginEdit did.
        _editingStore = store;
        _id = id;

        if (held is not null)
            MeldeTixApp.ToastManager
                .CreateToast($"{held.User} is editing this {_what}")
                .WithContent($"In {held.App} since {held.SinceUtc.ToLocalTime():HH:mm}. If you both save, you're asked which version to keep.")
                .ShowWarning();
    }

    public void End()
    {
        if (_editingStore is not null && _id is not null)
            _editingStore.EndEdit(_id);
        _editingStore = null;
        _id = null;
    }
}
