namespace MeldeTix.UI.Interactions;

/// <summary>A change that can be taken back and done again.</summary>
public interface IUndoableAction
{
    /// <summary>
    /// UndoRedoManager calls Undo only on a pushed change, and Redo only after that change was
    /// undone.
    /// </summary>
    void Undo();
    void Redo();
}
