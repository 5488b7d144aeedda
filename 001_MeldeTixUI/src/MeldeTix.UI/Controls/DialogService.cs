using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using MeldeTix.UI.Theme;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Centralized dialog service. Manages dialog overlays and provides
/// a fluent API for creating confirmation, form, and custom dialogs.
/// Supports nested (stacked) dialogs.
///
/// Usage:
///   DialogService.Instance
///       .ShowDialog("Title", "Message")
///       .WithPrimaryButton("OK", () => { })
///       .WithCancelButton()
///       .Show();
/// </summary>
public sealed class DialogService
{
    private static DialogService? _instance;
    /// <summary>
    /// Created on first access. The constructor is private, so this is the only instance.
    /// </summary>
    public static DialogService Instance => _instance ??= new DialogService();

    /// <summary>
    /// Used as MinWidth for the text prompt's TextBox and the picker's ComboBox.
    /// </summary>
    private const double PromptWidth = 260;

    // Window scoping: dialogs opened inside an OnWindow scope belong to
    // that scope's window; otherwise OverlayWindows.Current is used.
    private static readonly AsyncLocal<TopLevel?> s_owner = new();

    /// <summary>
    /// Pins dialogs opened within the returned disposable scope to
    /// the window owning the given visual. Use when opening a
    /// sub-dialog from a click inside a non-main window.
    /// </summary>
    public IDisposable OnWindow(Visual? window)
    {
        // Captured before any change so disposing the scope restores it, letting OnWindow scopes
        // nest.
        var previous = s_owner.Value;
        if (window is not null)
        {
            var top = TopLevel.GetTopLevel(window);
            // A visual with no TopLevel leaves the owner unchanged, but a scope is still returned
            // so callers can always dispose it.
            if (top is not null) s_owner.Value = top;
        }
        return new OwnerScope(previous);
    }

    private sealed class OwnerScope(TopLevel? previous) : IDisposable
    {
        /// <summary>
        /// Restores the captured owner instead of clearing it, so an inner scope's disposal hands
        /// control back to the outer scope.
        /// </summary>
        public void Dispose() => s_owner.Value = previous;
    }

    private readonly OverlayStack<DialogState> _dialogStack;

    /// <summary>
    /// Whether any dialog is currently open.
    /// </summary>
    public bool HasOpenDialog => _dialogStack.HasOpen;

    internal event EventHandler<DialogState>? DialogRequested;
    internal event EventHandler<DialogState>? DialogClosed;

    private DialogService()
    {
        // Stack notifications are re-raised as events with this service as sender.
        _dialogStack = new OverlayStack<DialogState>
        {
            Requested = state => DialogRequested?.Invoke(this, state),
            Closed = state => DialogClosed?.Invoke(this, state)
        };
    }

    // --- Public API ---

    /// <summary>
    /// Shows a simple dialog with title, message, and optional action buttons.
    /// </summary>
    public SimpleDialogBuilder ShowDialog(string title, string message)
        => new(this, title, message);

    /// <summary>
    /// Shows a custom dialog with the specified content control.
    /// Returns a builder that lets you configure the dialog before showing it.
    /// </summary>
    public CustomDialogBuilder<T> ShowDialog<T>(T content) where T : Control
        => new(this, content);

    /// <summary>
    /// Simple confirm/cancel dialog. Returns true if confirmed.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message,
        string confirmText = "OK", string cancelText = "Cancel")
    {
        // TrySetResult lets whichever of a button or the dismiss callback fires first decide the
        // result. Later calls are no-ops.
        var tcs = new TaskCompletionSource<bool>();

        ShowDialog(title, message)
            .WithPrimaryButton(confirmText, () => tcs.TrySetResult(true), style: DialogStyle.Primary)
            .WithCancelButton(cancelText, () => tcs.TrySetResult(false), style: DialogStyle.Outline)
            .OnDismissed(() => tcs.TrySetResult(false))
            .Show();

        return tcs.Task;
    }

    /// <summary>
    /// Confirm dialog with a destructive (red) confirm button.
    /// </summary>
    public Task<bool> ConfirmDestructiveAsync(string title, string message,
        string confirmText = "Delete", string cancelText = "Cancel")
    {
        var tcs = new TaskCompletionSource<bool>();

        ShowDialog(title, message)
            .WithPrimaryButton(confirmText, () => tcs.TrySetResult(true), style: DialogStyle.Destructive)
            .WithCancelButton(cancelText, () => tcs.TrySetResult(false), style: DialogStyle.Outline)
            .OnDismissed(() => tcs.TrySetResult(false))
            .Show();

        return tcs.Task;
    }

    /// <summary>
    /// Three-way save dialog: Save / Don't Save / Cancel.
    /// Used for unsaved-changes prompts ("Save changes before closing?").
    /// </summary>
    public Task<SaveChangesResult> SaveChangesAsync(string title, string message,
        string saveText = "Save", string discardText = "Don't Save", string cancelText = "Cancel")
    {
        var tcs = new TaskCompletionSource<SaveChangesResult>();

        ShowDialog(title, message)
            .WithPrimaryButton(saveText, () => tcs.TrySetResult(SaveChangesResult.Save), style: DialogStyle.Primary)
            .WithSecondaryButton(discardText, () => tcs.TrySetResult(SaveChangesResult.Discard), style: DialogStyle.Outline)
            .WithCancelButton(cancelText, () => tcs.TrySetResult(SaveChangesResult.Cancel), style: DialogStyle.Outline)
            .OnDismissed(() => tcs.TrySetResult(SaveChangesResult.Cancel))
            .Show();

        return tcs.Task;
    }

    /// <summary>
    /// Prompts for username and password.
    /// Returns a result with Cancelled set if the user dismissed the dialog.
    /// </summary>
    public Task<LoginResult> LoginAsync(
        string title,
        string? description = null,
        string? signupUrl = null,
        Geometry? icon = null,
        bool rememberMeOption = false,
        Func<string, string, Task<string?>>? onValidate = null)
    {
        var tcs = new TaskCompletionSource<LoginResult>();

        var content = new LoginDialogContent();
        content.Configure(title, description, signupUrl, icon, rememberMeOption);

        // The task is resolved only here: a null content.Result means the dialog was dismissed,
        // and maps to Cancelled.
        var dialog = ShowDialog(content)
            .Dismissible(true)
            .OnDismissed(() =>
            {
                if (content.Result is null)
                    tcs.TrySetResult(new LoginResult(false, string.Empty, string.Empty, false, Cancelled: true));
                else
                    tcs.TrySetResult(content.Result!);
            });

        // This closes the top-most dialog. The task itself is completed by the OnDismissed handler
        // above, not here.
        content.CloseRequested = async () =>
        {
            // If onValidate is set, run credential validation before closing
            if (onValidate is not null && content.Result is { Success: true } result)
            {
                content.SetLoading(true);
                // A null error accepts the credentials. Any other string is shown and keeps the
                // dialog open.
                string? error = await onValidate(result.Username, result.Password);
                content.SetLoading(false);

                if (error is not null)
                {
                    content.ShowError(error);
                    content.Result = null; // clear stale result so TCS can tell dismiss from success
                    return; // keep the dialog open
                }
            }

            CloseCurrent();
        };

        dialog.Show();
        return tcs.Task;
    }

    /// <summary>
    /// Prompts for a single text value. Returns null if the user cancelled.
    /// </summary>
    public Task<string?> PromptTextAsync(string title, string current = "",
        string confirmText = "Rename", string cancelText = "Cancel",
        string watermark = "Name", bool allowEmpty = false, string? hint = null)
    {
        var input = new TextBox { Text = current, Watermark = watermark, MinWidth = PromptWidth };
        if (!string.IsNullOrWhiteSpace(hint))
            ControlAssist.SetHint(input, hint);

        // Focus + select-all once the input is attached inside the dialog overlay.
        input.AttachedToVisualTree += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        var tcs = new TaskCompletionSource<string?>();

        void Confirm()
        {
            string? val = input.Text?.Trim();
            // Input is trimmed: "  Bob " gives "Bob". Blank input like "   " gives null, or ""
            // when allowEmpty is true.
            tcs.TrySetResult(string.IsNullOrEmpty(val) ? (allowEmpty ? "" : null) : val);
            CloseCurrent();
        }

        input.KeyDown += (_, e) =>
        {
            // Only Return confirms. Marking it handled stops the key from routing further.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            Confirm();
        };

        // Cancel and backdrop or Esc all end in onDismissed. After a confirm, the null from that
        // path is ignored by TrySetResult.
        ShowChoiceDialog(title, input, confirmText, cancelText, Confirm, onDismissed: () => tcs.TrySetResult(null));
        return tcs.Task;
    }

    /// <summary>
    /// Picks one item from a list. Returns default if the user cancelled.
    /// </summary>
    public Task<T?> PickAsync<T>(string title, IReadOnlyList<T> options, Func<T, string> label,
        string confirmText = "OK", string cancelText = "Cancel", T? selected = default)
    {
        // An empty list returns default at once without showing a dialog.
        if (options.Count == 0) return Task.FromResult<T?>(default);

        // A selected value that is missing from options gives IndexOf -1, which Math.Max clamps to
        // 0. For example, selected "x" in ["a","b"] preselects "a".
        var picker = new ComboBox
        {
            MinWidth = PromptWidth,
            ItemsSource = options.Select(label).ToList(),
            SelectedIndex = Math.Max(0, selected is null ? 0 : options.ToList().IndexOf(selected))
        };
        ItemsSort.SetRule(picker, "");

        var tcs = new TaskCompletionSource<T?>();
        ShowChoiceDialog(title, picker, confirmText, cancelText, onConfirm: () =>
        {
            int i = picker.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. The range check turns that into
            // default.
            tcs.TrySetResult(i >= 0 && i < options.Count ? options[i] : default);
            CloseCurrent();
        }, onDismissed: () => tcs.TrySetResult(default));
        return tcs.Task;
    }

    /// <summary>
    /// The confirm button only calls onConfirm, so onConfirm must close the dialog itself. Cancel
    /// closes without setting any result.
    /// </summary>
    private void ShowChoiceDialog(string title, Control body, string confirmText, string cancelText,
        Action onConfirm, Action onDismissed)
    {
        var cancel = new Button { Content = cancelText, Classes = { "Outline" } };
        var confirm = new Button { Content = confirmText, Classes = { "Primary" } };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, confirm }
        };
        // Spacing follows the "SpacingGap" resource and updates if that resource changes.
        actions.Bind(StackPanel.SpacingProperty, actions.GetResourceObservable("SpacingGap"));
        cancel.Click += (_, _) => CloseCurrent();
        confirm.Click += (_, _) => onConfirm();

        var panel = new DialogPanel
        {
            Title = title,
            Content = body,
            Footer = actions
        };

        ShowDialog(panel)
            .Dismissible(true)
            .OnDismissed(onDismissed)
            .Show();
    }

    /// <summary>
    /// Alert dialog with just an OK button. User must acknowledge.
    /// </summary>
    public Task AlertAsync(string title, string message, string buttonText = "OK")
    {
        // OK and dismiss both resolve true, so the task only signals that the alert was
        // acknowledged.
        var tcs = new TaskCompletionSource<bool>();

        ShowDialog(title, message)
            .WithPrimaryButton(buttonText, () => tcs.TrySetResult(true), style: DialogStyle.Primary)
            .Dismissible(true)
            .OnDismissed(() => tcs.TrySetResult(true))
            .Show();

        return tcs.Task;
    }

    // --- Dismiss ---

    /// <summary>
    /// Closes ALL open dialogs.
    /// </summary>
    public void CloseAll() => _dialogStack.CloseAll(true);

    /// <summary>
    /// Closes the top-most dialog.
    /// </summary>
    public void CloseCurrent() => _dialogStack.CloseCurrent();

    /// <summary>
    /// Whether any dialog is currently open.
    /// </summary>
    public bool IsOpen => _dialogStack.HasOpen;

    // --- Internal (called by DialogHandle / Builder) ---

    internal void ShowInternal(DialogState state)
    {
        // The owner is resolved at push time, so an OnWindow scope must be active when Show is
        // called, not when the builder is created.
        state.Owner = s_owner.Value ?? OverlayWindows.Current(DialogOverlay.HasLayer);
        // Resolve the active sheet container of the owning window,
        // or the app-shell container when there is no owner.
        state.ScopeTarget = state.Owner is { } owner
            ? SheetService.Instance.GetActiveSheetContainer(owner)
            : SheetService.Instance.GetActiveSheetContainer((string?)null);

        // Trace a stable tag per dialog kind. SimpleDialogContent dialogs use their Title.
        string tag = state.Content is SimpleDialogContent sdc && !string.IsNullOrWhiteSpace(sdc.Title)
            ? sdc.Title!
            : state.Content.GetType().Name;
        // Simple dialogs are tagged by their non-blank Title; all others by content type name.
        MeldeTix.UI.Tracking.AppLogger.Log($"[DIALOG] {tag}");

        // Pushed last so Owner and ScopeTarget are already set when Requested handlers receive the
        // state.
        _dialogStack.Push(state);
    }

    internal void CloseInternal(DialogState state, bool invokeCallback = true)
    {
        // Builder buttons pass false here, so a button close does not also run the OnClosed
        // callback.
        _dialogStack.Close(state, invokeCallback);
    }
}

/// <summary>State for a single dialog on the stack.</summary>
internal sealed class DialogState : OverlayStackState
{
    /// <summary>
    /// Keyboard accelerator that triggers the primary action, e.g. Enter.
    /// </summary>
    public Key? ConfirmKey { get; init; }

    /// <summary>
    /// The top-level window this dialog belongs to, resolved when
    /// the dialog is pushed.
    /// </summary>
    public TopLevel? Owner { get; set; }

    /// <summary>
    /// These defaults match SimpleDialogBuilder's _maxWidth and _minWidth.
    /// </summary>
    public double MaxWidth { get; init; } = 450;
    public double MinWidth { get; init; } = 300;
}
