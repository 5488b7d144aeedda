using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// The app-level menu, one place for every app.
///
/// <para>On macOS the menu belongs to the native application bar at the top of the
/// screen (it follows the focused Avalonia window - this app has one window).
/// The Avalonia-rendered in-window menu is an alternative, but it collides with
/// window drag and the title-bar buttons, so it is not worth the fight.</para>
/// </summary>
public static class AppMenu
{
    public const string File = "File";
    public const string Edit = "Edit";
    public const string Tools = "Tools";
    public const string Help = "Help";

    /// <param name="Group"> items with a higher Group get a separator line above
    /// them, a menu bar usually splits its groups with lines.</param>
    public sealed record Item(
        string Menu,
        string Header,
        Action Execute,
        string? Gesture = null,
        Func<bool>? IsEnabled = null,
        int Group = 0);

    private static Window? _window;
    private static Action? _showSettings;
    private static Action? _showAbout;
    private static readonly List<Item> _items = new();
    private static readonly string[] MenuOrder = { File, Edit, Tools, Help };

    /// <summary>
    /// The app's one prepared application menu. Kept as a side object rather than
    /// as the Application.PlatformMenu: on macOS, Avalonia's own window-menu fallback
    /// also writes to Application.PlatformMenu, which silently replaces anything a
    /// hosting app set on it and makes the menu drop to its own tiny File / Edit stub.
    /// </summary>
    private static NativeMenu? _appMenu;

    /// Handler behind the "Settings..." item.
    public static Action? ShowSettings
    {
        get => _showSettings;
        set { _showSettings = value; Rebuild(); }
    }

    /// Handler behind "About ..." (falls back to <see cref="ShowSettings"/> when unset).
    public static Action? ShowAbout
    {
        get => _showAbout;
        set { _showAbout = value; Rebuild(); }
    }

    /// Adds (or replaces, matched by menu and header) a menu entry.
    public static void Add(
        string menu,
        string header,
        Action execute,
        string? gesture = null,
        Func<bool>? isEnabled = null,
        int group = 0)
    {
        // An entry is replaced when both Menu and Header match, so the same header may exist in
        // two menus. Remove, by contrast, matches on Header alone and drops it from every menu.
        _items.RemoveAll(i => i.Menu == menu && i.Header == header);
        _items.Add(new Item(menu, header, execute, gesture, isEnabled, group));
        Rebuild();
    }

    public static void Remove(string header)
    {
        if (_items.RemoveAll(i => i.Header == header) > 0) Rebuild();
    }

    public static IReadOnlyList<Item> Items => _items;

    /// <summary>
    /// Builds the application menu before anything is attached, and installs it
    /// on the app. Call once from App.Initialize, before AppBootstrap.ConfigureDesktopLifetime.
    /// </summary>
    public static void Prepare(Avalonia.Application app)
    {
        // Off macOS nothing is built and _appMenu stays null. Rebuild then never touches the app
        // menu.
        if (!OperatingSystem.IsMacOS() || app is null) return;

        // The macOS application menu shows the app's name.
        if (!string.IsNullOrWhiteSpace(AppInfo.AppName)) app.Name = AppInfo.AppName;

        _appMenu = new NativeMenu();
        FillAppMenu(_appMenu);
        NativeMenu.SetMenu(app, _appMenu);

        // Do not also assign app.PlatformMenu: on macOS, Avalonia's own
        // "an application menu was not provided" fallback writes to that same
        // property and replaces the menu built here with its tiny File / Edit stub.
    }

    /// <summary>
    /// Attaches the menu bar to the main window on macOS.
    /// Called from AppBootstrap.ConfigureDesktopLifetime once the main window is created.
    /// </summary>
    public static void Attach(Window mainWindow)
    {
        // Only macOS has an application menu bar.
        if (!OperatingSystem.IsMacOS()) return;
        _window = mainWindow;
        if (_appMenu is null)
            AppLogger.Log("[AppMenu] Prepare(app) niet aangeroepen in App.Initialize: het app-menu blijft dat van Avalonia.");
        Rebuild();
    }

    private static void Rebuild()
    {
        if (!OperatingSystem.IsMacOS()) return;

        try
        {
            // Update the object the application menu reads from (set in Prepare).
            if (_appMenu is { } appMenu)
            {
                // The same NativeMenu object installed in Prepare is cleared and refilled. Later
                // changes to ShowSettings or ShowAbout therefore appear without reinstalling the
                // menu.
                appMenu.Items.Clear();
                FillAppMenu(appMenu);
            }

            // The window menu is built anew on every change. Before Attach sets _window, only the
            // application menu is updated.
            if (_window is { } window)
                NativeMenu.SetMenu(window, BuildMenuBar());
        }
        catch (Exception ex)
        {
            AppLogger.Log("[AppMenu] menu bouwen mislukt: " + ex.Message);
        }
    }

    /// <summary>
    /// The macOS application menu (app-name menu, first in the bar). Holds the
    /// global entries and leads with the "About" item, platform convention.
    /// </summary>
    private static void FillAppMenu(NativeMenu menu)
    {
        // With neither handler set there is no About item, and the menu starts with the separator.
        var about = ShowAbout ?? ShowSettings;
        if (about is not null)
            menu.Items.Add(MenuItem($"About {AppInfo.AppName}", about));
        menu.Items.Add(new NativeMenuItemSeparator());
        if (ShowSettings is { } settings)
            menu.Items.Add(MenuItem("Settings...", settings, "Ctrl+OemComma"));
        // This entry is always present. The returned task is not awaited here.
        menu.Items.Add(MenuItem("Check for updates...", () => UpdateFlow.CheckNowAsync()));
    }

    private static NativeMenu BuildMenuBar()
    {
        var bar = new NativeMenu();
        // The standard menus come first in File, Edit, Tools, Help order, and only when they have
        // items. Custom menu names follow in the order they were first added.
        foreach (var name in MenuOrder.Where(n => _items.Any(i => i.Menu == n))
                     .Concat(_items.Select(i => i.Menu).Distinct()
                         .Where(n => !MenuOrder.Contains(n))))
        {
            var sub = new NativeMenu();
            int? lastGroup = null;
            var entries = new List<(Item Item, NativeMenuItem Avalonia)>();
            // OrderBy is stable, so items keep their insertion order within a group. For example,
            // groups 0, 0, 1 give one separator, placed before the third item.
            foreach (var item in _items.Where(i => i.Menu == name)
                                       .OrderBy(i => i.Group))
            {
                if (lastGroup is { } g && g != item.Group)
                    sub.Items.Add(new NativeMenuItemSeparator());
                lastGroup = item.Group;
                var avaloniaItem = MenuItem(item.Header, item.Execute, item.Gesture);
                entries.Add((item, avaloniaItem));
                sub.Items.Add(avaloniaItem);
            }
            // Enablement is evaluated each time the submenu is about to open. An item without
            // IsEnabled is always enabled.
            sub.NeedsUpdate += (_, _) =>
            {
                foreach (var (item, avaloniaItem) in entries)
                    avaloniaItem.IsEnabled = item.IsEnabled?.Invoke() ?? true;
            };
            bar.Items.Add(new NativeMenuItem(name) { Menu = sub });
        }
        return bar;
    }

    private static NativeMenuItem MenuItem(string header, Action execute, string? gesture = null)
    {
        var item = new NativeMenuItem(header);
        if (gesture is not null && ParseGesture(gesture) is { } keyGesture)
            item.Gesture = keyGesture; // right-aligned shortcut hint, like a real menu
        item.Click += (_, _) =>
        {
            // A failing handler must not surface as an unhandled UI-thread
            // exception: it is logged and the app stays open.
            try { execute(); }
            catch (Exception ex) { AppLogger.Log($"[AppMenu] '{header}' mislukt: {ex.Message}"); }
        };
        return item;
    }

    /// <summary>Parses a gesture such as "Ctrl+OemComma", with Ctrl mapped to Cmd.</summary>
    private static KeyGesture? ParseGesture(string gesture)
    {
        try
        {
            // For example, "Ctrl+OemComma" becomes "Cmd+OemComma". A string that fails to parse
            // gives null, and the item shows no shortcut hint.
            return KeyGesture.Parse(gesture.Replace("Ctrl+", "Cmd+", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }
}
