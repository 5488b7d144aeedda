using System.Threading.Tasks;
using MeldeTix.UI.Controls;

namespace MeldeTix.UI.Core;

/// <summary>Asks what to do about a conflict, on the UI thread: keep mine,
/// save mine as a copy, or cancel and keep theirs.</summary>
public static class ItemConflictDialog
{
    public static Task<ItemConflictChoice> AskAsync(ItemConflict conflict) =>
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowAsync(conflict));

    private static Task<ItemConflictChoice> ShowAsync(ItemConflict conflict)
    {
        // A record saved by something that did not say who it was says so, rather
        // than saying nothing.
        var who = string.IsNullOrWhiteSpace(conflict.SavedBy) ? "Someone else" : conflict.SavedBy;
        // Only the time of day is shown, with no date.
        var when = conflict.SavedAtUtc.ToLocalTime().ToString("HH:mm");

        var message = $"{who} saved \"{conflict.DisplayName}\" at {when}, after you opened it. " +
                      (conflict.CanKeepBoth
                          ? "Keep yours over theirs, or save yours as a copy next to it."
                          : "Keep yours over theirs, or cancel and keep theirs.");

        // Only the first result counts. A button press followed by the dismissal it causes
        // resolves to the button's choice.
        var tcs = new TaskCompletionSource<ItemConflictChoice>();
        var builder = DialogService.Instance.ShowDialog("Changed by someone else", message)
            .WithPrimaryButton("Keep mine", () => tcs.TrySetResult(ItemConflictChoice.KeepMine), DialogStyle.Primary);

        // "Save as copy" is offered only where the conflict allows both versions to be kept.
        if (conflict.CanKeepBoth)
            builder = builder.WithSecondaryButton("Save as copy", () => tcs.TrySetResult(ItemConflictChoice.KeepBoth), DialogStyle.Outline);

        builder.WithCancelButton("Cancel", () => tcs.TrySetResult(ItemConflictChoice.Cancel), DialogStyle.Outline)
            // However the dialog goes away, it must not leave the save waiting forever
            .OnDismissed(() => tcs.TrySetResult(ItemConflictChoice.Cancel))
            .Show();

        return tcs.Task;
    }
}
