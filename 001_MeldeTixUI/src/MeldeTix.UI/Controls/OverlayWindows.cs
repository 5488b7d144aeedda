using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Tracks every <see cref="Window"/> by subscription so overlays can resolve
/// "the window this overlay belongs to" reliably.
///
/// Active windows from the lifetime (or the tracked set) are consulted first, walking up the
/// owner chain. The last activated window is kept as fallback so overlay lookup still succeeds
/// when no suitable active window is found.
/// </summary>
internal static class OverlayWindows
{
    private static readonly HashSet<Window> s_tracked = new();
    private static Window? s_last;

    public static void Track(Visual layer)
    {
        var window = TopLevel.GetTopLevel(layer) as Window;
        // Add returns false for a window already tracked, so handlers attach once per window.
        if (window is null || !s_tracked.Add(window)) return;

        window.Activated += OnActivated;
        window.Closed += OnClosed;
        // An inactive window becomes the fallback only when none exists yet.
        if (window.IsActive || s_last is null)
            s_last = window;
    }

    private static void OnActivated(object? sender, EventArgs e)
    {
        if (sender is Window window)
            MarkActive(window);
    }

    internal static void MarkActive(Window? window)
    {
        // Untracked windows are ignored, so the fallback always refers to a tracked window.
        if (window is not null && s_tracked.Contains(window))
            s_last = window;
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window)
            return;

        window.Activated -= OnActivated;
        window.Closed -= OnClosed;
        s_tracked.Remove(window);

        if (s_last == window)
            s_last = s_tracked.FirstOrDefault(t => t.IsActive) ?? s_tracked.LastOrDefault();
    }

    public static TopLevel? Current(Func<TopLevel, bool> has)
    {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // Uses the tracked set when there is no desktop lifetime. Only active windows can start
        // the search.
        var open = ((IEnumerable<Window>?)desktop?.Windows ?? s_tracked).Where(w => w.IsActive).ToList();
        var start = s_last is { } last && open.Contains(last) ? last : open.FirstOrDefault();
        // Walks up the Owner chain, so an owned dialog without the requested layer resolves to its
        // owner.
        for (var window = start; window is not null; window = window.Owner as Window)
            if (has(window))
                return window;

        // When no active window qualifies, the last activated one is tried.
        return s_last is { } fallback && has(fallback) ? fallback : null;
    }
}
