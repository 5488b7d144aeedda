using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldeTix.Installer.Models;
using MeldeTix.Licensing;
using MeldeTix.UI.Core;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Services;

/// <summary>
/// "Switch to this application" from an installed app's context menu: finds installed
/// products the current licence doesn't include, copies their data to the apps that
/// replace them, then removes the old app. Data the old app wrote elsewhere is left alone.
/// </summary>
public static class AppSwitch
{
    /// <summary>
    /// Installed MeldeTix products the given licence doesn't include. A wildcard
    /// licence includes everything; an uninitialised store (test runs) sees no stored
    /// licence, so the offline check finds nothing.
    /// </summary>
    public static List<InstalledProduct> FindNotOnLicense(IReadOnlyCollection<string> licenseProducts)
    {
        // With no licence products known there is nothing to compare against, so nothing is
        // reported rather than every installed app; a "*" entry includes everything.
        if (licenseProducts.Count == 0 || licenseProducts.Contains("*"))
            return new List<InstalledProduct>();

        // Read once for the whole query. When the store isn't initialised this is null, the last
        // filter clause then compares null with true and passes, so no product is excused by
        // another stored licence.
        var otherLicense = LicenseService.IsInitialized ? LicenseService.Instance : null;
        return InstallService
            .GetInstalledProducts()
            // The installer itself is never a switch target.
            .Where(p => !string.IsNullOrEmpty(p.ProductId)
                && !string.Equals(p.ProductId, AppConfig.ProductId, System.StringComparison.OrdinalIgnoreCase)
                && InstallService.IsPresent(p)
                && !licenseProducts.Contains(p.ProductId, System.StringComparer.OrdinalIgnoreCase)
                // An app that already has another licence stored for it needs no removal.
                && otherLicense?.HasOtherStoredLicenseFor(p.ProductId) != true)
            .ToList();
    }

    private static readonly System.TimeSpan CloseWait = System.TimeSpan.FromSeconds(10);

    /// <summary>
    /// Copies the app's data to each new app, then removes the old app itself,
    /// leaving its data alone.
    ///
    /// Stops if the old app is (or stays) running: its files must not be removed
    /// while it is live, and the menu can offer a retry once the user closes it.
    /// </summary>
    public static async Task<SwitchOutcome> CompleteAsync(InstalledProduct old,
        IReadOnlyList<string> newAppNames, CancellationToken ct)
    {
        // Data is copied before the running check, so a StillRunning result still leaves the data
        // copied, and a retry copies it again.
        foreach (string appName in newAppNames)
        {
            var copied = AppDataTransfer.Copy(old.ProductName, appName);
            AppLogger.Log($"[Installer] Switch: data moved to the new app - copied {copied.Copied}, already there {copied.AlreadyThere}, failed {copied.Failed}");
        }

        bool closed;
        // A cancelled wait counts as not closed: the old app is kept and StillRunning is returned
        // instead of the cancellation propagating.
        try { closed = await InstallService.WaitUntilClosedAsync(old.InstallPath, CloseWait, ct); }
        catch (System.OperationCanceledException) { closed = false; }

        if (!closed)
        {
            AppLogger.Log("[Installer] Switch: the old app is still running - not removed yet");
            return SwitchOutcome.StillRunning;
        }

        try
        {
            // Any failure during removal becomes Failed rather than an exception; the data already
            // copied stays with the new apps.
            await InstallService.UninstallAsync(old.ProductId, false);
            AppLogger.Log("[Installer] Switch: old app removed, its data stays");
            return SwitchOutcome.Done;
        }
        catch (System.Exception ex)
        {
            AppLogger.Log("[Installer] Switch: removing the old app failed: " + ex.Message);
            return SwitchOutcome.Failed;
        }
    }
}
