using System.Threading.Tasks;

namespace MeldeTix.UI.Core;

/// <summary>
/// Re-entrancy guard for async UI actions: while one runs, later clicks
/// are dropped instead of starting a concurrent second run.
/// </summary>
public sealed class BusyGate
{
    public bool IsBusy { get; private set; }

    public async Task RunAsync(Func<Task> work)
    {
        // The check and the set are not atomic, so the gate holds only for callers on one thread.
        if (IsBusy) return;
        IsBusy = true;
        try { await work(); }
        finally { IsBusy = false; }
    }
}
