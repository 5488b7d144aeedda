using System.Collections.Generic;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// The undo and redo stacks of one editor. A change is pushed once it is done; undoing moves it to
/// the redo stack, and a new change empties that stack.
/// </summary>
public class UndoRedoManager
{
    private readonly Stack<IUndoableAction> _undo = new();
    private readonly Stack<IUndoableAction> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records a change that has just been made.</summary>
    public void Push(IUndoableAction action)
    {
        _undo.Push(action);
        // A new change makes earlier undone changes unreachable, so they are dropped.
        _redo.Clear();
    }

    public void Undo()
    {
        // Undo on an empty stack does nothing.
        if (!_undo.TryPop(out var action)) return;
        // The action is popped before its Undo runs; if Undo throws, it is on neither stack.
        action.Undo();
        _redo.Push(action);
    }

    public void Redo()
    {
        if (!_redo.TryPop(out var action)) return;
        action.Redo();
        _undo.Push(action);
    }
}
