using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// Shared popup-toggle plumbing for chip-style buttons that open a small dropdown.
///
/// What it sets up:
///   - optionally, click on the owning button toggles <c>popup.IsOpen</c>
///   - on open, runs the caller's <c>onOpening</c> callback, then attaches
///     tunnel-phase handlers on the button's <c>TopLevel</c>: a pointer press
///     outside both the button and the popup closes the popup, and any wheel
///     event closes it
///   - on close, detaches those handlers
///   - forwards the new open state to the caller's <c>onIsOpenChanged</c> listener
/// </summary>
internal static class PopupToggle
{
    /// <summary>
    /// Wire up toggle + dismiss for a chip + flyout pair.
    /// </summary>
    /// <param name="button">The chip / info-button that anchors the popup.</param>
    /// <param name="popup">The popup to toggle.</param>
    /// <param name="onIsOpenChanged">Invoked with the new <c>IsOpen</c> value after the
    /// popup opens or closes.</param>
    /// <param name="onOpening">Run when the popup opens, before the dismiss handlers are
    /// attached and before <paramref name="onIsOpenChanged"/>.</param>
    /// <param name="toggleOnClick">When true, subscribes to <c>Button.Click</c> and
    /// toggles <c>popup.IsOpen</c> on plain clicks.</param>
    internal static void Attach(
        Button button,
        Popup popup,
        System.Action<bool>? onIsOpenChanged = null,
        System.Action? onOpening = null,
        bool toggleOnClick = false)
    {
        // Handlers are null when not attached.
        EventHandler<PointerPressedEventArgs>? dismissHandler = null;
        // Both handlers are set together on open and cleared together on close; null means nothing
        // is attached to the TopLevel.
        EventHandler<PointerWheelEventArgs>? wheelDismissHandler = null;

        if (toggleOnClick)
        {
            // The dismiss handler ignores presses on the button, so a click while the popup is
            // open reaches this toggle and closes the popup instead of closing and reopening it.
            button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        }

        popup.Opened += (_, _) =>
        {
            // Runs on every Opened, even when the dismiss handlers are already attached.
            onOpening?.Invoke();

            // Attach the dismiss handlers only once; the closed handler clears them.
            if (dismissHandler is not null) return;

            var topLevel = TopLevel.GetTopLevel(button);
            // With no TopLevel, no dismiss handlers are attached, and the popup closes only
            // through the toggle or code.
            if (topLevel is null) return;

            dismissHandler = (_, e) =>
            {
                // Walk the event's source visual up the chain. If we reach the button
                // or its popup content, this is "inside" — don't dismiss.
                var v = e.Source as Visual;
                while (v is not null)
                {
                    if (ReferenceEquals(v, button)) return;
                    var popupChild = popup.Child;
                    if (popupChild is not null && ReferenceEquals(v, popupChild)) return;
                    // A press anywhere inside the popup content counts as inside, even when its
                    // source sits deep in that content.
                    if (popupChild is not null &&
                        popupChild.GetVisualDescendants().Any(d => ReferenceEquals(d, e.Source)))
                    {
                        return;
                    }
                    v = v.GetVisualParent();
                }
                // The walk reached the root without meeting the button or the popup content, so
                // the press was outside.
                popup.IsOpen = false;
            };
            // Any mouse-wheel event closes the popup.
            wheelDismissHandler = (_, _) =>
            {
                popup.IsOpen = false;
            };

            // Tunnel routing lets these run before the pressed element, so they fire even when
            // that element marks the event handled.
            topLevel.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, dismissHandler,
                routes: RoutingStrategies.Tunnel);
            topLevel.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, wheelDismissHandler,
                routes: RoutingStrategies.Tunnel);
        };

        popup.Closed += (_, _) =>
        {
            // Nothing to detach if the open step found no TopLevel.
            if (dismissHandler is null) return;
            var topLevel = TopLevel.GetTopLevel(button);
            topLevel?.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent, dismissHandler);
            if (wheelDismissHandler is not null)
                topLevel?.RemoveHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, wheelDismissHandler);
            // Clearing both lets the next Opened attach fresh handlers.
            dismissHandler = null;
            wheelDismissHandler = null;
        };

        // Forward the open state to the consumer's listener whenever the popup opens or
        // closes — including via the tunnel-phase dismiss path above.
        popup.Closed += (_, _) => onIsOpenChanged?.Invoke(false);
        // Subscribed after the handlers above, so listeners get true once dismissal is wired and
        // false once it is removed.
        popup.Opened += (_, _) => onIsOpenChanged?.Invoke(true);
    }
}
