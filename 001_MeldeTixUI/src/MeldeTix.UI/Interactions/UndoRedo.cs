using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// Attached property that exposes an <see cref="UndoRedoManager"/> to descendant XAML so
/// any text box / row editor can wire keyboard undo/redo without holding a direct
/// reference to a view-model. While a control with a manager is loaded, Ctrl+Z,
/// Ctrl+Y and Ctrl+Shift+Z are registered for it; the static <see cref="FindManager"/>
/// helper walks up the visual tree to resolve the nearest manager.
/// </summary>
public static class UndoRedo
{
    public static readonly AttachedProperty<UndoRedoManager?> ManagerProperty =
        AvaloniaProperty.RegisterAttached<Control, UndoRedoManager?>(
            "Manager", typeof(UndoRedo));

    public static UndoRedoManager? GetManager(Avalonia.Controls.Control element) =>
        element.GetValue(ManagerProperty);

    public static void SetManager(Avalonia.Controls.Control element, UndoRedoManager? value) =>
        element.SetValue(ManagerProperty, value);

    /// <summary>
    /// Walks up the visual tree from <paramref name="from"/> and returns the first
    /// <see cref="ManagerProperty"/> value found on the way.
    /// </summary>
    public static UndoRedoManager? FindManager(Visual? from)
    {
        // The walk starts at the control itself, so its own manager wins over any ancestor's. A
        // null start returns null.
        for (Visual? v = from; v is not null; v = v.GetVisualParent())
        {
            if (v is Avalonia.Controls.Control c && GetManager(c) is { } m)
                return m;
        }
        return null;
    }

    static UndoRedo()
    {
        ManagerProperty.Changed.AddClassHandler<Control>(OnManagerChanged);
    }

    private static void OnManagerChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Subscription lifecycle:
        //   - Manager assigned after control already loaded → wire immediately.
        //   - Loaded → subscribe.
        //   - Unloaded → unsubscribe.
        control.Loaded   -= OnLoaded;
        control.Unloaded -= OnUnloaded;
        // Both handlers were just removed, so reassigning a manager never subscribes twice.
        // Removing an absent handler does nothing.
        if (e.NewValue is UndoRedoManager)
        {
            control.Loaded   += OnLoaded;
            control.Unloaded += OnUnloaded;
            // Loaded has already fired for a loaded control and will not fire again, so it
            // registers now.
            if (control.IsLoaded) Register(control);
        }
        else
        {
            // Manager cleared entirely.
            Unregister(control);
        }
    }

    private static void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c) Register(c);
    }

    private static void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c) Unregister(c);
    }

    private static void Register(Control control)
    {
        // All three shortcuts use the control as owner, so one UnregisterOwner call removes them
        // together. Each does nothing when there is no manager or nothing to undo or redo.
        var svc = ShortcutService.Instance;
        // Read the manager at event-fire time rather than capturing it at registration,
        // so a control whose manager changes always uses its current one.
        //
        // Ctrl+Y and Ctrl+Shift+Z both map to Redo.
        svc.RegisterMenuShortcut("Ctrl+Z",       "Undo", () => { if (GetManager(control) is { CanUndo: true } a) a.Undo(); }, control);
        svc.RegisterMenuShortcut("Ctrl+Y",       "Redo", () => { if (GetManager(control) is { CanRedo: true } a) a.Redo(); }, control);
        svc.RegisterMenuShortcut("Ctrl+Shift+Z", "Redo", () => { if (GetManager(control) is { CanRedo: true } a) a.Redo(); }, control);
    }

    private static void Unregister(Control control)
    {
        // Also reached when the manager is cleared while the control is not loaded. Unregistering
        // then is assumed harmless.
        ShortcutService.Instance.UnregisterOwner(control);
    }
}
