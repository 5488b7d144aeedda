/*
 * Closes popups when the user clicks or scrolls elsewhere in the owning window, or when that
 * window is deactivated. Setting the attached flag to true on a Popup hooks its Opened event. On
 * any other control, the hook waits until the control is attached, then finds the open Popup that
 * hosts it. Either path ends in AttachWindowHandlers, which adds per-opening handlers to the owner
 * window. ClosePopup then closes through the owning control's own open state where one is
 * recognised, and the popup's Closed event removes the window handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Interactions;

public static class LightDismiss
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>(
            "IsEnabled", typeof(LightDismiss), false);

    static LightDismiss()
    {
        IsEnabledProperty.Changed.AddClassHandler<Control>(OnIsEnabledChanged);
    }

    public static bool GetIsEnabled(Control element) =>
        element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(Control element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(Control control, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change to true hooks anything; a change to false returns here without removing
        // earlier subscriptions.
        if (e.NewValue is not true)
            return;

        if (control is Popup popup)
        {
            popup.Opened += OnPopupOpened;
            return;
        }

        // For a control hosted inside a popup (MenuFlyoutPresenter, ContextMenu,
        // ComboBox dropdown, …) the popup is found once the control has attached
        // to the visual tree, by walking up to its popup root.
        control.AttachedToVisualTree += OnHostedControlAttached;
    }

    private static void OnHostedControlAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Visual visual)
            return;
        // The lookup is posted at Loaded priority, so the visual root and the popup parent are
        // read after the attach event has returned. A control whose root is not a PopupRoot, or
        // whose popup is closed, is skipped.
        Dispatcher.UIThread.Post(() =>
        {
            var root = visual.GetVisualRoot();
            if (root is not PopupRoot popupRoot)
                return;
            if (popupRoot.Parent is not Popup popup)
                return;
            if (!popup.IsOpen)
                return;
            AttachWindowHandlers(popup);
        }, DispatcherPriority.Loaded);
    }

    private static void OnPopupOpened(object? sender, EventArgs e)
    {
        if (sender is not Popup popup)
            return;

        AttachWindowHandlers(popup);
    }

    private static void AttachWindowHandlers(Popup popup)
    {
        // The owner window comes from the placement target's root, or else the templated parent's
        // root. If neither resolves to a Window, no dismiss handlers are added.
        var ownerWindow = (popup.PlacementTarget?.GetVisualRoot()
                           ?? (popup.TemplatedParent as Visual)?.GetVisualRoot())
                          as Window;
        if (ownerWindow is null)
            return;

        // Each handler is declared as null first, so the lambda can refer to itself and remove
        // itself from the window.
        EventHandler<PointerPressedEventArgs>? pointerHandler = null;
        pointerHandler = (_, args) =>
        {
            // If the popup is already closed when input arrives, the handler only detaches itself.
            if (!popup.IsOpen)
            {
                ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent, pointerHandler);
                return;
            }
            // A press inside the popup's content keeps it open. A source that is not a Visual, or
            // a popup with no Child, falls through and closes the popup.
            if (args.Source is Visual sourceVisual && IsDescendantOf(sourceVisual, popup.Child))
                return;
            ClosePopup(popup);
            ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent, pointerHandler);
        };
        // Tunnel routing lets the window see the press before the control under the pointer
        // handles it.
        ownerWindow.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, pointerHandler, RoutingStrategies.Tunnel);

        EventHandler<PointerWheelEventArgs>? scrollHandler = null;
        scrollHandler = (_, args) =>
        {
            if (!popup.IsOpen)
            {
                ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, scrollHandler);
                return;
            }
            if (args.Source is Visual sourceVisual && IsDescendantOf(sourceVisual, popup.Child))
                return;
            ClosePopup(popup);
            ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, scrollHandler);
        };
        ownerWindow.AddHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, scrollHandler, RoutingStrategies.Tunnel);

        EventHandler? deactivatedHandler = null;
        // Losing focus to another window closes the popup, and this handler detaches itself after
        // the first time it runs.
        deactivatedHandler = (_, _) =>
        {
            if (popup.IsOpen)
                ClosePopup(popup);
            ownerWindow.Deactivated -= deactivatedHandler;
        };
        ownerWindow.Deactivated += deactivatedHandler;

        // Removes all three window handlers when the popup closes, whichever of them had already
        // detached themselves.
        popup.Closed += (_, _) =>
        {
            ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerPressedEvent, pointerHandler);
            ownerWindow.RemoveHandler(Avalonia.Input.InputElement.PointerWheelChangedEvent, scrollHandler);
            ownerWindow.Deactivated -= deactivatedHandler;
        };
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, a popup whose
    /// TemplatedParent is a ComboBox is closed by setting IsDropDownOpen to false, not IsOpen.
    /// </summary>
    private static void ClosePopup(Popup popup)
    {
        // For popups inside a MenuFlyout, dismiss the whole menu via the flyout's Hide().
        if (popup.Child is MenuFlyoutPresenter flyoutPresenter &&
            flyoutPresenter.TemplatedParent is MenuFlyout flyout)
        {
            flyout.Hide();
            return;
        }

        // Controls that own their popup are closed through their own open state so it
        // stays in sync with the popup.
        if (popup.TemplatedParent is ComboBox comboBox)
        {
            comboBox.IsDropDownOpen = false;
            return;
        }

        if (popup.TemplatedParent is MenuItem menuItem)
        {
            menuItem.IsSubMenuOpen = false;
            return;
        }

        if (popup.TemplatedParent is CalendarDatePicker datePicker)
        {
            datePicker.IsDropDownOpen = false;
            return;
        }

        if (popup.TemplatedParent is AutoCompleteBox autoCompleteBox)
        {
            autoCompleteBox.IsDropDownOpen = false;
            return;
        }

        if (popup.TemplatedParent is SimpleDropdown dropdown)
        {
            dropdown.IsDropDownOpen = false;
            return;
        }

        if (popup.TemplatedParent is EditableComboBox editableCombo)
        {
            editableCombo.IsDropDownOpen = false;
            return;
        }

        // Any popup that no case above recognises is closed directly.
        popup.IsOpen = false;
    }

    private static bool IsDescendantOf(Visual descendant, Visual? ancestor)
    {
        if (ancestor is null)
            return false;

        // The walk starts at the descendant itself, so a source equal to the ancestor also counts
        // as inside.
        Visual? c = descendant;
        while (c is not null)
        {
            if (ReferenceEquals(c, ancestor))
                return true;
            c = c.GetVisualParent();
        }
        return false;
    }
}
