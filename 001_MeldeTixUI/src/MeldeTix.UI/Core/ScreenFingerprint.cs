using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace MeldeTix.UI.Core;

// The monitor arrangement behind a window position (one setup record per
// arrangement, so docking at work does not overwrite your zoom-meeting
// layout) and the off-screen guard every restore runs first.
internal static class ScreenFingerprint
{
    // One cell per screen, "1920x1080@-1920,0", joined with "|".
    // Sorted so the same arrangement is one key even after the OS re-enumerates.
    internal static string Compute(Window window)
    {
        IReadOnlyList<Screen> screens = window.Screens.All;
        if (screens.Count == 0)
            return "default";
        IEnumerable<string> cells = screens
            .Select(s => $"{s.Bounds.Width}x{s.Bounds.Height}@{s.Bounds.X},{s.Bounds.Y}")
            .OrderBy(s => s);
        return string.Join("|", cells);
    }

    internal static bool IsAccessible(Window window, int x, int y, int width, int height)
    {
        IReadOnlyList<Screen> screens = window.Screens.All;
        // With no screens reported, the saved position is applied unchecked.
        if (screens.Count == 0)
            return true;
        // Only a 40-pixel strip at the window's top must overlap a screen. For example, y=1070 on
        // a 1920x1080 screen at 0,0 passes, since 1070<1080 and 1110>0.
        return screens.Any(s =>
            x < s.Bounds.X + s.Bounds.Width &&
            x + width > s.Bounds.X &&
            y < s.Bounds.Y + s.Bounds.Height &&
            y + 40 > s.Bounds.Y);
    }

    internal static void Apply(Window window, WindowSettings settings)
    {
        if (settings.IsMaximized)
        {
            window.Width = (int)window.MinWidth;
            window.Height = (int)window.MinHeight;
            // Position is set before WindowState so maximizing lands on the screen holding the
            // saved point.
            window.Position = new PixelPoint(settings.X, settings.Y);
            window.WindowState = WindowState.Maximized;
            return;
        }
        if (!IsAccessible(window, settings.X, settings.Y, settings.Width, settings.Height))
        {
            // The saved size is dropped too, so the window opens centred.
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }
        window.Position = new PixelPoint(settings.X, settings.Y);
        window.Width = settings.Width;
        window.Height = settings.Height;
    }
}
