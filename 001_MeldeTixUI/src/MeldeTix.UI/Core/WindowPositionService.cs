/*
 * Stores window position and size per monitor arrangement and per window name, so each arrangement
 * keeps its own layout. Saving fills AppDataStore's nested dictionary and persists at once;
 * loading applies a stored record through ScreenFingerprint.Apply or centers the window.
 */
using Avalonia;
using Avalonia.Controls;

namespace MeldeTix.UI.Core;

public static class WindowPositionService
{
    public static void SaveWindowPosition(Window window, string? windowName = null)
    {
        string name = windowName ?? window.GetType().Name;
        WindowSettings settings = new()
        {
            X = window.Position.X,
            Y = window.Position.Y,
            Width = (int)window.Width,
            Height = (int)window.Height,
            IsMaximized = window.WindowState == WindowState.Maximized
        };
        // The arrangement is read at save time, so a window closed after a monitor change is
        // stored under the new arrangement.
        string key = ScreenFingerprint.Compute(window);
        Dictionary<string, Dictionary<string, WindowSettings>> setups = AppDataStore.Data.WindowSetups;
        if (!setups.TryGetValue(key, out Dictionary<string, WindowSettings>? windowSetups))
        {
            windowSetups = new Dictionary<string, WindowSettings>();
            setups[key] = windowSetups;
        }
        windowSetups[name] = settings;
        AppDataStore.Save();
    }

    public static void LoadWindowPosition(Window window, string? windowName = null)
    {
        string name = windowName ?? window.GetType().Name;
        string key = ScreenFingerprint.Compute(window);

        if (AppDataStore.Data.WindowSetups.TryGetValue(key, out Dictionary<string, WindowSettings>? stored)
            && stored.TryGetValue(name, out WindowSettings? settings))
        {
            ScreenFingerprint.Apply(window, settings);
            return;
        }
        // No record for this arrangement and name, such as on a new monitor setup.
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    public static void AttachPositionTracking(Window window)
    {
        // The type name is the key, so two windows of one type share one record.
        string key = window.GetType().Name;
        LoadWindowPosition(window, key);
        window.Closing += (_, _) => SaveWindowPosition(window, key);
    }
}
