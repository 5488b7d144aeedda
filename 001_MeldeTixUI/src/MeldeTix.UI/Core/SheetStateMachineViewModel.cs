namespace MeldeTix.UI.Core;

/// <summary>
/// Base for view models that drive a single Fluent sheet through a small
/// state machine. State changes raise PropertyChanged for the state
/// itself plus any descendants that depend on it (via
/// <see cref="RaiseStateDependentProperties"/>), so the consumer's XAML
/// bindings keep up without hand-wiring.
/// </summary>
/// <typeparam name="TState">An enum representing the sheet's states.</typeparam>
public abstract class SheetStateMachineViewModel<TState> : ObservableBase
    where TState : struct, Enum
{
    private TState _state;

    /// <summary>
    /// Stack of prior states, captured on every transition. The toolbar's
    /// Back button pops one off and re-emits PropertyChanged for State.
    /// </summary>
    private readonly Stack<TState> _stateHistory = new();

    /// <summary>
    /// The sheet starts at RootState with an empty history.
    /// </summary>
    protected SheetStateMachineViewModel(TState rootState = default)
    {
        RootState = rootState;
        _state = rootState;
    }

    public TState RootState { get; }

    public TState State
    {
        get => _state;
        set
        {
            // Assigning the current state is a no-op: nothing is pushed and no change is raised.
            if (EqualityComparer<TState>.Default.Equals(_state, value))
            {
                return;
            }

            var previous = _state;
            _stateHistory.Push(previous);
            // The field is set before notifications so handlers reading State see the new value.
            // OnStateChanged runs only after bindings have been told.
            _state = value;
            RaiseStateChanged();
            OnStateChanged(previous, value);
        }
    }

    /// <summary>
    /// Pops the most recent prior state. Callers go through
    /// <see cref="CanGoBack"/> to guard the button; if there's no prior
    /// state the call is a silent no-op rather than a thrown exception,
    /// since the view binds this directly to a command.
    /// </summary>
    public void Back()
    {
        if (_stateHistory.Count == 0)
        {
            return;
        }
        var previous = _state;
        // Back pops without pushing, so stepping back never grows the history.
        _state = _stateHistory.Pop();
        RaiseStateChanged();
        OnStateChanged(previous, _state);
    }

    /// <summary>
    /// True when there's at least one prior state to go back to. Drives
    /// the toolbar's Back button's IsEnabled binding.
    /// </summary>
    public bool CanGoBack => _stateHistory.Count > 0
                              && !EqualityComparer<TState>.Default.Equals(_state, RootState);

    /// <summary>
    /// Whether the sheet may be closed (by Cancel or a swipe-down) in its
    /// current state and what has been typed. Most sheets need no
    /// ceremony; an editor holding unsaved text overrides this to refuse
    /// while a save is running and to ask before discarding.
    /// </summary>
    public virtual Task<bool> CanDismissAsync() => Task.FromResult(true);

    /// <summary>
    /// Override to raise additional property-changed events when the
    /// state moves; consumers bind to those properties directly (e.g.
    /// <c>IsReplaceState</c>) and we need to tell Avalonia they have
    /// changed.
    /// </summary>
    protected virtual void RaiseStateDependentProperties()
    {
    }

    /// <summary>
    /// Subclass hook fired after every state transition. Default no-op,
    /// so consumers that don't need per-state side effects can ignore it.
    /// </summary>
    protected virtual void OnStateChanged(TState previous, TState current)
    {
    }

    /// <summary>
    /// A label for the current state; raised together with <c>State</c>
    /// so labels bound to it refresh. Subclasses MUST override to return
    /// their state mapping.
    /// </summary>
    public abstract string StateLabel { get; }

    private void RaiseStateChanged()
    {
        // Tell bindings that the state and everything derived from it
        // has changed.
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(StateLabel));
        // CanGoBack depends on both the history and the current state, so it is re-raised on every
        // transition. It is false at RootState even with history left, e.g. after Root → A → Root.
        OnPropertyChanged(nameof(CanGoBack));
        RaiseStateDependentProperties();
    }
}
