using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Helpers;

/// <summary>
/// Attached properties that wire up "this control has a keyboard shortcut" metadata
/// declaratively in AXAML — no code-behind, no central registry to keep in sync.
///
/// Bind <see cref="GestureProperty"/> to the shortcut text (e.g. "Ctrl+Shift+H" or "Alt+Shift+H"); the
/// visual uses <see cref="ShortcutService.GetDisplayText"/> (e.g. "Ctrl+Shift+H", "⌥ ⇧ H") so users see one modifier
/// vocabulary across images, menus, tooltips, and the keyboard-shortcuts dialog:
/// <code>
/// &lt;Button helpers:ShortcutAssist.Gesture="Ctrl+1"
///         ToolTip.Tip="Image group"/&gt;
/// &lt;MenuItem helpers:ShortcutAssist.Gesture="Ctrl+G"
///           Header="_Generate Label Reports..."&gt;
/// </code>
/// The first time the control is loaded, we ensure the tooltip embeds the display text (preserving any existing
/// description), and — when the control is a Button — auto-register a global
/// keyboard shortcut via <see cref="ShortcutService"/>.
/// <see cref="HintProperty"/> only adds the display text to the tooltip.
///
/// Why auto-register on load and not on attach: AXAML attaches properties before the
/// control is placed in the visual tree, so at attach time there's no owner to bind to yet.
/// By Loaded time the control knows which window owns it.
/// </summary>
public static class ShortcutAssist
{
    public static readonly AttachedProperty<string?> GestureProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Gesture", typeof(ShortcutAssist));

    public static readonly AttachedProperty<string?> HintProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Hint", typeof(ShortcutAssist));

    // Registration happens on each Loaded, so the global service gets a real
    // Visual owner. Unloaded unregisters to avoid leaks.
    static ShortcutAssist()
    {
        // Runs on first access to the class, so the change handlers are in place before any
        // Gesture or Hint value is set through it.
        GestureProperty.Changed.AddClassHandler<Control>(OnGestureChanged);
        HintProperty.Changed.AddClassHandler<Control>(OnHintChanged);
    }

    public static string? GetGesture(Control control) => control.GetValue(GestureProperty);
    public static void SetGesture(Control control, string? value) => control.SetValue(GestureProperty, value);

    public static string? GetHint(Control control) => control.GetValue(HintProperty);
    public static void SetHint(Control control, string? value) => control.SetValue(HintProperty, value);

    private static void OnGestureChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // A cleared or blank gesture attaches no handlers.
        if (e.NewValue is not string gesture || string.IsNullOrWhiteSpace(gesture))
        {
            return;
        }

        // The tooltip is added only on the first Loaded, so reloading does not append "(Ctrl+1)"
        // twice. Registration repeats on every Loaded and pairs with the unregister in Unloaded.
        var tooltipApplied = false;
        void OnLoaded(object? sender, RoutedEventArgs args)
        {
            if (!tooltipApplied)
            {
                tooltipApplied = true;
                ApplyTooltip(control, gesture);
            }
            TryAutoRegister(control, gesture);
        }

        void OnUnloaded(object? sender, RoutedEventArgs args)
        {
            // Unregisters by gesture and owner, the same pair that TryAutoRegister registers.
            ShortcutService.Instance.Unregister(gesture, control);
        }

        control.Loaded += OnLoaded;
        control.Unloaded += OnUnloaded;
    }

    private static void OnHintChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is not string gesture || string.IsNullOrWhiteSpace(gesture))
        {
            return;
        }

        void OnLoaded(object? sender, RoutedEventArgs args)
        {
            // The handler removes itself, so the hint is added to the tooltip only once.
            control.Loaded -= OnLoaded;
            ApplyTooltip(control, gesture);
        }

        control.Loaded += OnLoaded;
    }

    private static void ApplyTooltip(Control control, string gesture)
    {
        var display = ShortcutService.GetDisplayText(gesture);
        var existing = ToolTip.GetTip(control)?.ToString();
        // For example, "Image group" with "Ctrl+1" becomes "Image group (Ctrl+1)", using the
        // display text. An empty tip becomes just the display text.
        var tip = string.IsNullOrWhiteSpace(existing) ? display : $"{existing} ({display})";
        ToolTip.SetTip(control, tip);
    }

    /// <summary>
    /// For Buttons (including toggle buttons), register a global Avalonia shortcut that
    /// replicates the click gesture (raises <see cref="Button.ClickEvent"/> and/or invokes the
    /// bound command). Menu items are intentionally NOT auto-registered — their InputGesture is
    /// rendered by Avalonia natively in the menu visual, and re-registering would invoke the
    /// handler twice.
    /// </summary>
    private static void TryAutoRegister(Control control, string gesture)
    {
        // ToggleButton derives from Button, so toggles pass this check. Other controls only get
        // the tooltip.
        if (control is not Button button)
        {
            return;
        }

        // Fallback order: tooltip text without its trailing "(…)", then the button content, then
        // the raw gesture.
        var rawDescription = ExtractTooltipDescription(control)
                          ?? button.Content?.ToString()
                          ?? gesture;
        ShortcutService.Instance.RegisterMenuShortcut(
            gesture: gesture,
            description: rawDescription,
            action: () =>
            {
                // Invoke the same click semantics Avalonia would give a keyboard command.
                if (button is ToggleButton toggle)
                {
                    // Flips before Click is raised, so handlers see the new state. A null
                    // IsChecked counts as unchecked and becomes true.
                    toggle.SetCurrentValue(ToggleButton.IsCheckedProperty, toggle.IsChecked != true);
                }
                var args = new RoutedEventArgs(Button.ClickEvent, button);
                button.RaiseEvent(args);
                // If nothing handled the event but there is a bound command, fire it directly.
                if (!args.Handled && button.Command is { } cmd && cmd.CanExecute(button.CommandParameter))
                {
                    cmd.Execute(button.CommandParameter);
                }
            },
            owner: control);
    }

    /// <summary>
    /// Buttons usually already have a tooltip describing the action. We strip a
    /// trailing " (…)" chunk if present so the description shown in the dialog stays tidy.
    /// </summary>
    private static string? ExtractTooltipDescription(Control control)
    {
        var existing = ToolTip.GetTip(control)?.ToString();
        if (string.IsNullOrWhiteSpace(existing)) return null;
        // The last " (" is used, so "Zoom (fit) (Ctrl+0)" becomes "Zoom (fit)". A tip that starts
        // with " (" is returned whole.
        var openParen = existing.LastIndexOf(" (");
        return openParen > 0 ? existing[..openParen] : existing;
    }
}

/// <summary>
/// Strongly-typed description of a keyboard shortcut, as listed in the in-app dialog.
/// </summary>
public sealed record ShortcutDefinition(
    string GestureText,
    string Description,
    Func<Task> Execute,
    bool ShowInList = true,
    Avalonia.Visual? Owner = null,
    bool AlwaysActive = false,
    Func<bool>? CanExecute = null,
    string? Category = null)
{
    public string DisplayText => ShortcutService.GetDisplayText(GestureText);

    /// <summary>
    /// Section the shortcut's control lives in (Tools / Edit / Selection / View / ...),
    /// or <see cref="ShortcutCategories.Other"/> when no category was given.
    /// </summary>
    public string CategoryOrOther => string.IsNullOrWhiteSpace(Category)
        ? ShortcutCategories.Other
        : Category;
}

/// <summary>
/// Section labels — used to group shortcuts in the in-app dialog.
/// <see cref="ShortcutCategories.Order"/> lists the canonical names in dialog order and
/// <see cref="ShortcutCategories.RankOf(string)"/> gives the sort key derived from it.
/// </summary>
public static class ShortcutCategories
{
    // Ordered the way the user reads the toolbox rail,
    // which is also the order we want the dialog's grouping to come out in.
    public const string Tools = "Tools";

    /// <summary>
    /// Each constant must also appear in Order, or RankOf sorts it last.
    /// </summary>
    public const string Selection = "Selection";
    public const string Edit = "Edit";
    public const string View = "View";
    public const string Navigation = "Navigation";
    public const string Project = "Project";
    public const string Mouse = "Mouse";
    public const string Other = "Other";

    /// <summary>
    /// Canonical section names, in the order they should appear in the dialog.
    /// </summary>
    public static IReadOnlyList<string> Order { get; } = new[]
    {
        Tools, Selection, Edit, View, Navigation, Project, Mouse, Other,
    };

    /// <summary>
    /// Sort key for <paramref name="category"/>: index in <see cref="Order"/> for
    /// canonical categories, otherwise <c>Order.Count</c> (non-canonical sorts
    /// last). Because this is derived from <see cref="Order"/>, it can never
    /// drift out of sync with the list above.
    /// </summary>
    public static int RankOf(string? category)
    {
        // Null and unknown names both rank 8 (Order.Count), after Other at 7. Matching ignores
        // case, so "edit" ranks 2.
        if (category is null) return Order.Count;
        for (var i = 0; i < Order.Count; i++)
        {
            if (string.Equals(Order[i], category, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return Order.Count;
    }
}
