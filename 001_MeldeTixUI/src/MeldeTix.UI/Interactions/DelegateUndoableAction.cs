/*
 * Wraps a pair of delegates as an undoable action, so Undo and Redo simply run the callbacks given
 * to the constructor.
 */
using System;

namespace MeldeTix.UI.Interactions;

public sealed class DelegateUndoableAction : IUndoableAction
{
    public string? Label { get; }

    private readonly Action _undo;
    private readonly Action _redo;

    public DelegateUndoableAction(string label, Action undo, Action redo)
    {
        Label = label;
        // Both callbacks are checked here, so Undo and Redo can call them without any null check;
        // the label may still be null.
        _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        _redo = redo ?? throw new ArgumentNullException(nameof(redo));
    }

    public void Undo() => _undo();
    public void Redo() => _redo();
}
