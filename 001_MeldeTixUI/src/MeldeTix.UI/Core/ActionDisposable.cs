/*
 * Runs the supplied callback on the first Dispose call only; later calls do nothing.
 */
using System;

namespace MeldeTix.UI.Core;

public sealed class ActionDisposable : IDisposable
{
    private Action? _end;

    public ActionDisposable(Action end)
    {
        _end = end;
    }

    public void Dispose()
    {
        var end = _end;
        if (end is null) return;
        // Cleared before the call, so a throwing or re-entrant callback never runs twice.
        _end = null;
        end();
    }
}
