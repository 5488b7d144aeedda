/*
 * Groups undoable actions into one step: Undo runs the added actions newest first and Redo runs
 * them in the order they were added.
 */
using System.Collections.Generic;

namespace MeldeTix.UI.Interactions;

public sealed class CompositeUndoableAction : IUndoableAction
{
    public string? Label { get; }

    private readonly List<IUndoableAction> _actions = [];

    public CompositeUndoableAction(string? label = null)
    {
        Label = label;
    }

    public void Add(IUndoableAction action) => _actions.Add(action);

    public int Count => _actions.Count;

    /// <summary>
    /// Undoing in reverse keeps later actions that depend on earlier ones valid; with A then B
    /// added, Undo runs B then A.
    /// </summary>
    public void Undo()
    {
        for (int i = _actions.Count - 1; i >= 0; i--)
            _actions[i].Undo();
    }

    public void Redo()
    {
        foreach (var action in _actions)
            action.Redo();
    }
}
