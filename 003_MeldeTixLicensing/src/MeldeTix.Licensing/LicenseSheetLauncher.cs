/*
 * Creates a LicenseSheet with an optional initial status, code and URL overrides, and sets its
 * title, subtitle and close button. It then shows the sheet through SheetService with matching
 * dismissibility and returns the handle.
 */
using MeldeTix.UI.Controls;
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace MeldeTix.Licensing;

/// <summary>
/// Shortcut around SheetService that assigns Title/Subtitle before Show.
/// </summary>
internal static class LicenseSheetLauncher
{
    public static SheetHandle Show(
        string name,
        bool dismissible,
        LicenseStatus? initialStatus = null,
        string? buyLicenseUrlOverride = null,
        string? catalogUrlOverride = null,
        Action? onClosed = null,
        string? initialCode = null)
    {
        var content = new LicenseSheet
        {
            InitialStatus = initialStatus,
            InitialCode = initialCode,
            BuyLicenseUrlOverride = buyLicenseUrlOverride,
            CatalogUrlOverride = catalogUrlOverride,
        };
        Sheet.SetTitle(content, name);
        // For a name "Foo", the subtitle reads "Enter a license code for Foo".
        Sheet.SetSubtitle(content, "Enter a license code for " + name);
        Sheet.SetShowCloseButton(content, dismissible);

        var builder = SheetService.Instance.ShowSheet(content);
        // The close button above and the dismiss mode here both follow the same flag.
        builder = dismissible ? builder.Dismissible() : builder.CannotBeDismissed();

        if (onClosed is not null)
            builder.OnClosed(onClosed);

        // The handle is returned so the caller can close the sheet later.
        return builder.Show();
    }
}
