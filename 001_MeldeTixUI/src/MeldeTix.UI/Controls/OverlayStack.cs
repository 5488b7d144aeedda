using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Generic LIFO overlay stack manager. Parameterised on the state record so the same class
/// can drive different overlays.
///
/// Behaviour:
///  * <see cref="Push"/> adds a state to the top and fires <see cref="Requested"/>.
///  * <see cref="CloseCurrent"/> pops the top state, fires its <c>OnClosed</c> delegate,
///    then fires <see cref="Closed"/> on the popped state followed by <see cref="Requested"/>
///    for the next, if any.
///  * <see cref="Close(TState,bool)"/> removes a specific state from the stack at any position.
///  * <see cref="CloseAll"/> drains the stack in LIFO order.
/// </summary>
internal sealed class OverlayStack<TState> where TState : OverlayStackState
{
    private readonly Stack<TState> _stack = new();

    public Action<TState>? Requested { get; init; }
    public Action<TState>? Closed { get; init; }

    public int Count => _stack.Count;
    /// <summary>
    /// Returns default, which is null for reference states, on an empty stack instead of throwing
    /// as Stack.Peek does.
    /// </summary>
    public TState Peek() => _stack.Count > 0 ? _stack.Peek() : default!;
    public bool HasOpen => _stack.Count > 0;
    public bool ContainsContent<T>() where T : Control =>
        _stack.Any(s => s.Content is T);

    public void Push(TState state)
    {
        _stack.Push(state);
        // Requested fires after the push, so a handler calling Peek sees the new state.
        Requested?.Invoke(state);
    }

    public void CloseCurrent()
    {
        if (_stack.Count == 0) return;
        // The order is pop, the state's own OnClosed, Closed, then Requested for the new top.
        // Closed handlers therefore see a stack that no longer holds the state.
        var state = _stack.Pop();
        state.OnClosed?.Invoke();
        Closed?.Invoke(state);
        RequestNext();
    }

    public void Close(TState state, bool invokeCallback = true)
    {
        // A state that was not on the stack still gets its callbacks and Closed. The current top
        // is requested again even if it was already showing.
        RemoveFromStack(state);
        if (invokeCallback)
            state.OnClosed?.Invoke();
        Closed?.Invoke(state);
        RequestNext();
    }

    /// <summary>
    /// Removes a state from stack WITHOUT reinvoking <see cref="Requested"/>. Does nothing when
    /// the state is currently on top.
    /// </summary>
    public void RemoveBelowTop(TState state)
    {
        if (_stack.Count == 0 || ReferenceEquals(_stack.Peek(), state)) return;  // only remove if not currently on top
        RemoveFromStack(state);
        state.OnClosed?.Invoke();
        Closed?.Invoke(state);
    }

    /// <summary>
    /// Requested never fires here. OnClosed always runs, while Closed runs only with
    /// notifyEachClosed.
    /// </summary>
    public void CloseAll(bool notifyEachClosed)
    {
        while (_stack.Count > 0)
        {
            var state = _stack.Pop();
            state.OnClosed?.Invoke();
            if (notifyEachClosed)
                Closed?.Invoke(state);
        }
    }

    private void RequestNext()
    {
        if (_stack.Count > 0)
            Requested?.Invoke(_stack.Peek());
    }

    private void RemoveFromStack(TState state)
    {
        // Rebuild the stack without the target. The order of remaining items is preserved because
        // we walk from bottom-up (via the list) — LIFO order is enforced by Clear + re-push.
        var items = _stack.ToList();
        items.Remove(state);
        _stack.Clear();
        foreach (var item in items.AsEnumerable().Reverse())
            _stack.Push(item);
    }
}
