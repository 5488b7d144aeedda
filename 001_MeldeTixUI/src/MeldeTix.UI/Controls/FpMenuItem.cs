using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls;

public class FpMenuItem : MenuItem
{
    /// <summary>
    /// Styles and the control template are looked up by StyleKey, so this makes the stock MenuItem
    /// theme apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(MenuItem);

    public static readonly StyledProperty<Geometry?> IconDataProperty =
        AvaloniaProperty.Register<FpMenuItem, Geometry?>(nameof(IconData));

    public Geometry? IconData
    {
        get => GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }

    public static readonly StyledProperty<bool> ShowToastProperty =
        AvaloniaProperty.Register<FpMenuItem, bool>(nameof(ShowToast), defaultValue: true);

    public bool ShowToast
    {
        get => GetValue(ShowToastProperty);
        set => SetValue(ShowToastProperty, value);
    }

    public static readonly StyledProperty<string?> ToastTitleProperty =
        AvaloniaProperty.Register<FpMenuItem, string?>(nameof(ToastTitle));

    public string? ToastTitle
    {
        get => GetValue(ToastTitleProperty);
        set => SetValue(ToastTitleProperty, value);
    }

    public static readonly StyledProperty<string?> ToastContentProperty =
        AvaloniaProperty.Register<FpMenuItem, string?>(nameof(ToastContent));

    public string? ToastContent
    {
        get => GetValue(ToastContentProperty);
        set => SetValue(ToastContentProperty, value);
    }

    public static readonly StyledProperty<Notification?> ToastVariantProperty =
        AvaloniaProperty.Register<FpMenuItem, Notification?>(nameof(ToastVariant));

    public Notification? ToastVariant
    {
        get => GetValue(ToastVariantProperty);
        set => SetValue(ToastVariantProperty, value);
    }

    public event Action<ShortcutToastConfig>? ToastConfiguring;

    // ── GestureHint AVP ───────────────────────────────────────────────────────

    /// <summary>
    /// Keyboard shortcut hint displayed right-aligned in the menu item header,
    /// e.g. "Ctrl+E" or "F2". Setting it parses the text and assigns the
    /// resulting gesture to InputGesture.
    /// </summary>
    public static readonly StyledProperty<string?> GestureHintProperty =
        AvaloniaProperty.Register<FpMenuItem, string?>(nameof(GestureHint));

    public string? GestureHint
    {
        get => GetValue(GestureHintProperty);
        set => SetValue(GestureHintProperty, value);
    }

    static FpMenuItem()
    {
        IconDataProperty.Changed.AddClassHandler<FpMenuItem>(OnIconDataChanged);
        ShowToastProperty.Changed.AddClassHandler<FpMenuItem>(OnShowToastChanged);
        IsCheckedProperty.Changed.AddClassHandler<FpMenuItem>(OnIsCheckedChanged);
        GestureHintProperty.Changed.AddClassHandler<FpMenuItem>(OnGestureHintChanged);
        HeaderProperty.Changed.AddClassHandler<FpMenuItem>(OnShortcutChanged);
        InputGestureProperty.Changed.AddClassHandler<FpMenuItem>(OnShortcutChanged);
    }

    // XAML sets Header and InputGesture after the item has joined the tree: register them when they
    // arrive, dropping the gesture they replace.
    private static void OnShortcutChanged(FpMenuItem item, AvaloniaPropertyChangedEventArgs e)
    {
        // Before attachment, OnAttachedToLogicalTree does the registering. Returning here keeps
        // the item from being registered twice.
        if (!((ILogical)item).IsAttachedToLogicalTree)
        {
            return;
        }

        // Only an InputGesture change carries a KeyGesture as OldValue. A Header change skips the
        // unregister and re-registers under the current gesture.
        if (e.OldValue is KeyGesture old)
        {
            ShortcutService.Instance.Unregister(GestureToString(old), item);
        }
        item.RegisterShortcut();
    }

    private static void OnGestureHintChanged(FpMenuItem item, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is string hint && !string.IsNullOrWhiteSpace(hint))
        {
            try
            {
                var gesture = KeyGesture.Parse(hint);
                // Mark the item before assigning InputGesture so the gesture set from the hint
                // is not registered with the ShortcutService on attach.
                item._suppressShortcutRegistration = true;
                // This raises OnShortcutChanged, which unregisters the previous gesture.
                // RegisterShortcut then returns early because the flag is already set.
                item.SetCurrentValue(InputGestureProperty, gesture);
            }
            catch (Exception) { /* malformed hint string — silently ignore */ }
        }
        else if (item._suppressShortcutRegistration)
        {
            // Hint just went away — give ownership back and drop the gesture it set.
            item._suppressShortcutRegistration = false;
            item.ClearValue(InputGestureProperty);
        }
    }

    /// <summary>
    /// Raise the Click event on this item. Used by the ShortcutService gesture handler.
    /// </summary>
    internal void InvokeClick()
    {
        _invokedViaShortcut = true;
        try
        {
            var args = new RoutedEventArgs(ClickEvent, this);
            RaiseEvent(args);

            // Also execute the Command if bound.
            if (!args.Handled && Command is { } cmd && cmd.CanExecute(CommandParameter))
            {
                cmd.Execute(CommandParameter);
            }

            // The toast is shown even when the Command did not run.
            ShowShortcutToastIfEnabled();
        }
        finally
        {
            _invokedViaShortcut = false;
        }
    }

    protected override void OnClick(RoutedEventArgs e)
    {
        base.OnClick(e);
    }

    private void ShowShortcutToastIfEnabled()
    {
        if (!ShowToast)
        {
            return;
        }

        if (IsToastSuppressedByParent())
        {
            return;
        }

        var header = Header;
        if (header == null)
        {
            return;
        }

        if (!PreferencesService.Preferences.ShowShortcutToast)
        {
            return;
        }

        var headerText = header.ToString() ?? string.Empty;
        // Items with the "Destructive" class default to an error toast. All others default to
        // success.
        var defaultVariant = Classes.Contains("Destructive")
            ? Notification.Error
            : Notification.Success;

        // Missing values fall back to the header text. For example, header "Export" gives title
        // "Export" and content "Export action triggered". A non-string header uses its ToString().
        var config = new ShortcutToastConfig
        {
            Title = ToastTitle ?? headerText,
            Content = ToastContent ?? $"{headerText} action triggered",
            Variant = ToastVariant ?? defaultVariant
        };

        // Handlers run synchronously and may change Title, Content or Variant before the toast is
        // built.
        ToastConfiguring?.Invoke(config);

        var toast = MeldeTixApp.ToastManager
            .CreateToast(config.Title)
            .WithContent(config.Content);

        switch (config.Variant)
        {
            case Notification.Info:
                toast.ShowInfo();
                break;

            case Notification.Warning:
                toast.ShowWarning();
                break;

            case Notification.Error:
                toast.ShowError();
                break;

            // This covers Success and any other variant value.
            default:
                toast.ShowSuccess();
                break;
        }

    }

    // ── Shortcut toast ───────────────────────────────────────────────────────

    // Walks up to the nearest owning menu container and checks its MenuItemAssist.ShowToast value,
    // so a parent MenuItem / Menu / ContextMenu that turns the toast off also suppresses it for
    // this item. Stops at the nearest Menu / ContextMenu.
    private bool IsToastSuppressedByParent()
    {
        for (Control? c = Parent as Control; c != null; c = c.Parent as Control)
        {
            // The check comes before the break, so the Menu or ContextMenu's own ShowToast setting
            // also counts.
            if ((c is MenuItem || c is Menu || c is ContextMenu)
                && !MenuItemAssist.GetShowToast(c))
            {
                return true;
            }

            if (c is Menu || c is ContextMenu)
            {
                break; // reached the actual menu level this item lives under
            }
        }
        return false;
    }

    // ── ShortcutService integration ───────────────────────────────────────────

    private bool _suppressShortcutRegistration;

    private bool _invokedViaShortcut;

    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        RegisterShortcut();
        // Resource lookup for the check mark needs the item to be in the tree, so the icon is
        // refreshed here as well as on IsChecked changes.
        UpdateCheckIcon();
    }

    protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromLogicalTree(e);
        UnregisterShortcut();
    }

    private void RegisterShortcut()
    {
        // Items whose gesture came from GestureHint are not registered here.
        if (_suppressShortcutRegistration)
        {
            return;
        }

        // Only a non-blank string Header is registered, because the header text is passed on as
        // the shortcut's label.
        if (InputGesture is null || Header is not string header || string.IsNullOrWhiteSpace(header))
        {
            return;
        }

        var gestureString = GestureToString(InputGesture);
        // The callback captures this item, which is also passed as the owner used when
        // unregistering.
        ShortcutService.Instance.RegisterMenuShortcut(
            gestureString,
            header,
            () => InvokeClick(),
            this);
    }

    private void UnregisterShortcut()
    {
        // Nothing to unregister — this item was never registered in RegisterShortcut.
        if (_suppressShortcutRegistration)
        {
            return;
        }

        if (InputGesture is null)
        {
            return;
        }

        ShortcutService.Instance.Unregister(GestureToString(InputGesture), this);
    }

    /// <summary>
    /// Converts a KeyGesture to a canonical string like "Ctrl+E" or "F2".
    /// </summary>
    private static string GestureToString(KeyGesture gesture)
    {
        var parts = new System.Collections.Generic.List<string>();

        // Modifiers are always emitted in the order Ctrl, Shift, Alt, Meta, whatever order the
        // gesture was written in. So "Shift+Ctrl+S" and "Ctrl+Shift+S" both give "Ctrl+Shift+S",
        // and registration and unregistration agree on the key.
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            parts.Add("Ctrl");
        }
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            parts.Add("Shift");
        }
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            parts.Add("Alt");
        }
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            parts.Add("Meta");
        }

        // The key is its enum name, e.g. Key.F2 gives "F2".
        parts.Add(gesture.Key.ToString());

        return string.Join("+", parts);
    }

    private static void OnIconDataChanged(FpMenuItem item, AvaloniaPropertyChangedEventArgs e)
    {
        // A null or non-Geometry value clears the assisted icon.
        MenuItemAssist.SetIcon(item, e.NewValue as Avalonia.Media.Geometry);
    }

    private static void OnShowToastChanged(FpMenuItem item, AvaloniaPropertyChangedEventArgs e)
    {
        // This mirrors the value into the attached property so that child items walking up in
        // IsToastSuppressedByParent can see it.
        MenuItemAssist.SetShowToast(item, (bool)e.NewValue!);
    }

    private static void OnIsCheckedChanged(FpMenuItem item, AvaloniaPropertyChangedEventArgs e)
    {
        item.UpdateCheckIcon();
    }

    private void UpdateCheckIcon()
    {
        if (IsChecked)
        {
            if (this.TryFindResource("CheckMarkIcon", null, out var icon)
                && icon is Avalonia.Media.Geometry geo)
            {
                // Setting IconData goes through OnIconDataChanged and so reaches
                // MenuItemAssist.SetIcon.
                IconData = geo;
            }
        }
        else
        {
            // Only clear if the current icon is the check mark (don't clear user icons)
            var currentIcon = IconData;
            if (currentIcon != null
                && this.TryFindResource("CheckMarkIcon", null, out var checkIcon)
                && checkIcon is Avalonia.Media.Geometry checkGeo
                && currentIcon == checkGeo)
            {
                IconData = null;
            }
        }
    }
}
