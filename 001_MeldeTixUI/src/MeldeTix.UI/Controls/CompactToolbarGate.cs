namespace MeldeTix.UI.Controls;

/// <summary>
/// Hysteresis-gated compact-toolbar decision, reusable for any toolbar whose buttons must
/// collapse when there is not enough room.
///
/// The toolbar switches to compact when its natural width exceeds the available width. Once
/// compact, it only re-expands when the available width reaches the remembered full width
/// PLUS a margin, so it cannot flip back and forth at the breakpoint.
/// </summary>
internal sealed class CompactToolbarGate
{
    /// <summary>Px of headroom above the remembered full width required to re-expand.</summary>
    private const double HysteresisPx = 16.0;

    /// <summary>Current compact state.</summary>
    public bool IsCompact { get; private set; }

    /// <param name="natural">The toolbar's natural width. NaN/non-positive when unavailable.</param>
    /// <param name="available">The width available to the toolbar.</param>
    /// <returns>Whether <see cref="IsCompact"/> changed.</returns>
    public bool Evaluate(double natural, double available)
    {
        // An unmeasured natural width or an unusable available width leaves the state as it is and
        // reports no change, so a layout pass before measurement cannot flip the toolbar.
        if (double.IsNaN(natural) || natural <= 0) return false;
        if (double.IsNaN(available) || double.IsInfinity(available)) return false;
        if (available <= 0) return false;

        if (!IsCompact)
        {
            // Remember the full width while expanded; it is not recomputed once compact so
            // re-expansion holds steady.
            _fullNaturalWidth = natural;
            // Example: natural 300.4 against available 300 stays expanded, while natural 301
            // compacts.
            if (natural > available + 0.5)   // +0.5: sub-pixel rounding headroom only
            {
                IsCompact = true;
                return true;
            }
            return false;
        }

        // Example: with a remembered full width of 300, re-expansion needs an available width of
        // at least 316. Anything from 300 to 315 holds compact.
        if (!double.IsNaN(_fullNaturalWidth)
            && available >= _fullNaturalWidth + HysteresisPx)
        {
            IsCompact = false;
            return true;
        }

        return false; // already compact, no sufficient parent growth -> hold
    }

    /// <summary>Clears state so the next evaluation re-measures the full width.</summary>
    public void Reset()
    {
        IsCompact = false;
        _fullNaturalWidth = double.NaN;
    }

    /// <summary>
    /// NaN means no full width has been remembered yet. Every evaluation while expanded overwrites
    /// it.
    /// </summary>
    private double _fullNaturalWidth = double.NaN;
}
