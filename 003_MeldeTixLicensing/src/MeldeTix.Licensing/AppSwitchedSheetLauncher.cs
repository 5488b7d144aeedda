/*
 * Builds an AppSwitchedSheet and shows it through SheetService. The installer callback opens the
 * installer for the given product id, and the use-another-license button runs the caller's action
 * and then closes the sheet.
 */
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core.Updates;
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace MeldeTix.Licensing;

/// <summary>
/// Shortcut that shows the app-switched sheet.
/// </summary>
internal static class AppSwitchedSheetLauncher
{
    public static SheetHandle Show(
        string appName,
        string productId,
        IReadOnlyList<LicensedApp> apps,
        string? manageLicenseUrl,
        Action onUseAnotherLicense,
        Action? onClosed = null,
        bool dismissible = false)
    {
        // Declared before the content so the lambda captures the variable. It is assigned from
        // Show below, and the null check covers a click that comes before that.
        SheetHandle? handle = null;

        var content = new AppSwitchedSheet
        {
            AppName = appName,
            LicensedApps = apps,
            ManageLicenseUrl = manageLicenseUrl,
            OpenInstallerAsync = () => UpdateService.OpenInstallerForSwitchAsync(productId),
            UseAnotherLicense = () =>
            {
                onUseAnotherLicense();
                handle?.Close();
            },
        };

        Sheet.SetShowCloseButton(content, dismissible);

        var builder = SheetService.Instance.ShowSheet(content);
        // When not dismissible, the sheet has no close button and cannot be dismissed, so it
        // leaves only through its own buttons.
        builder = dismissible ? builder.Dismissible() : builder.CannotBeDismissed();

        if (onClosed is not null)
            builder.OnClosed(onClosed);

        handle = builder.Show();
        return handle;
    }
}
