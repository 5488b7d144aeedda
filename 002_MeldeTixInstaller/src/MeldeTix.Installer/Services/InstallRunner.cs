/*
 * Runs one product's install from start to finish and turns every outcome into an InstallResult
 * instead of throwing. The caller supplies a status callback, a prompt asked whether to keep
 * waiting while the old copy runs, and a cancellation token. A run gets a signed link, verifies
 * the manifest, downloads into a shared temp folder, checks the file against the manifest, waits
 * for the running copy to close, and installs into the existing or a new folder. Failures are
 * logged, and all but cancellations and refused downloads are also sent as diagnostic reports.
 */
using MeldeTix.Installer.Models;
using MeldeTix.Licensing;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Services;

/// <summary>
/// BaseFolder may be null; a new install then goes under the platform's default install root.
/// </summary>
public sealed record InstallRequest(string BaseFolder, bool CreateDesktopShortcut, bool LaunchAfterInstall);

/// <summary>
/// Percent is null for steps with no measurable progress, leaving only Label to show.
/// </summary>
public sealed record InstallStatus(double? Percent, string Label);

/// <summary>
/// Reported is set true only on paths that have already sent a failure report to CrashReporter.
/// </summary>
public sealed record InstallResult(InstallOutcome Outcome, string Error = null, bool Reported = false);

/// <summary>
///     Download (and resume) one product's installer, verify it, stop the running copy, then install.
///     The UI owns all progress/status helpers; this class only does the work and reports back.
/// </summary>
public static class InstallRunner
{
    /// <summary>
    /// One folder under the system temp path, shared by every run and every product.
    /// </summary>
    private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "MeldeTix", "Downloads");

    public static async Task<InstallResult> RunAsync(ProductInfo product,
        InstallRequest request,
        Action<InstallStatus> report,
        Func<Task<bool>> askRetryWhileRunning,
        CancellationToken ct)
    {
        if (!product.IsDownloadable)
            return new InstallResult(InstallOutcome.Failed, "Not available for this platform");

        // An uninitialized license service counts as having no code, and no code means no link is
        // requested.
        var code = LicenseService.IsInitialized ? LicenseService.Instance.CurrentLicense?.Code : null;
        if (string.IsNullOrWhiteSpace(code))
            return new InstallResult(InstallOutcome.Failed, "Activate your license first.");

        // The previous install's path is treated as a file path, and its directory becomes the
        // target: C:\Apps\Foo\Foo.exe gives C:\Apps\Foo. With no record or an empty path,
        // GetDirectoryName(null) returns null, and the target becomes BaseFolder, or the default
        // root, combined with the product name.
        var existing = product.IsInstalled
            ? InstallService.GetInstalledProduct(product.ProductId)
            : null;

        // Same folder on update so the executable and data are replaced in place.
        var installPath = Path.GetDirectoryName(existing is { InstallPath.Length: > 0 }
                ? existing.InstallPath
                : null) ?? Path.Combine(request.BaseFolder ?? PlatformHelper.GetDefaultInstallRoot(),
                product.ProductName);

        // step records the phase reached and feeds both the report and the error prefix.
        var step = "link";
        string downloadUrl = null;

        try
        {
            report(new InstallStatus(null, "Preparing"));
            var link = await ProductService.GetDownloadLinkAsync(product, code, ct);
            // Kept outside the inner flow so failure reports can include the URL, cut at '?' to
            // drop its query string.
            downloadUrl = link.Url;

            // Verify the manifest BEFORE downloading so nothing tampered-with ever lands on
            // disk under its real name. The signature covers the manifest, then the file.
            var manifest = UpdateManifest.Verify(link.SignedManifest,
                product.ProductId, product.EffectiveVersion);

            step = "download";
            report(new InstallStatus(0, "Downloading"));
            // Progress<T> captures the current synchronization context on creation, so report is
            // invoked on the caller's context when one exists.
            var progress = new Progress<int>(percent =>
                report(new InstallStatus(percent, $"Downloading {percent}%")));
            var downloaded = await InstallService.DownloadAsync(link.Url, TempFolder, progress, ct,
                link.FileName);

            // Hash-check the file BEFORE we close the running app or touch the install.
            UpdateManifest.VerifyFile(manifest, downloaded);

            // Waits up to 10 seconds first; if the copy is still running after that, the prompt
            // repeats until the copy closes or the user declines, and declining ends the run as
            // Skipped with nothing installed.
            if (InstallService.IsRunning(existing?.InstallPath))
            {
                report(new InstallStatus(null, "Waiting"));
                if (!await InstallService.WaitUntilClosedAsync(existing?.InstallPath,
                        TimeSpan.FromSeconds(10), ct))
                    while (InstallService.IsRunning(existing?.InstallPath))
                    {
                        if (!await askRetryWhileRunning())
                            return new InstallResult(InstallOutcome.Skipped, "Skipped: still running");
                    }
            }

            step = "install";
            report(new InstallStatus(null, "Installing"));
            await InstallService.InstallAsync(product, downloaded, new InstallOptions
            {
                InstallPath = installPath,
                CreateDesktopShortcut = request.CreateDesktopShortcut,
                LaunchAfterInstall = request.LaunchAfterInstall
            });

            // The product object changes only after InstallAsync returns, so a failed install
            // leaves its state as it was.
            product.IsInstalled = true;
            product.InstalledVersion = product.EffectiveVersion;
            return new InstallResult(InstallOutcome.Installed, null);
        }
        catch (OperationCanceledException)
        {
            // A cancellation at any await ends the run with no log entry and no report.
            return new InstallResult(InstallOutcome.Cancelled);
        }
        catch (DownloadRefusedException ex)
        {
            AppLogger.Log("[Installer] Download refused for " + product.ProductName + ": " + ex.Code);
            return new InstallResult(InstallOutcome.Failed, ex.UserMessage);
        }
        catch (UpdateVerificationException ex)
        {
            AppLogger.Log("[Installer] Download of " + product.ProductName + " not verified: " + ex.Message);
            // Fire-and-forget; this report always tags the step as verify, whatever step holds.
            _ = CrashReporter.SendOperationFailureAsync("install", ex,
                new Dictionary<string, object>
                {
                    ["platform"] = UpdateManifest.CurrentPlatform,
                    ["step"] = "verify",
                    ["productId"] = product.ProductId,
                    ["productName"] = product.ProductName,
                    ["productVersion"] = product.EffectiveVersion,
                    ["downloadUrl"] = downloadUrl?.Split('?')[0]
                });
            return new InstallResult(InstallOutcome.Failed,
                "Update could not be verified. Please try again later.", true);
        }
        catch (Exception ex)
        {
            var platform = PlatformHelper.GetPlatformKey();
            AppLogger.Log($"[Installer] Install failed for {product.ProductName} on {platform} " +
                          $"at step '{step}': {ex}");
            // Automatic diagnostics, same as a crash: what we can already see from this
            // user's machine, without asking them to describe anything.
            _ = CrashReporter.SendOperationFailureAsync("install", ex,
                new Dictionary<string, object>
                {
                    ["platform"] = platform,
                    ["step"] = step,
                    ["productId"] = product.ProductId,
                    ["productName"] = product.ProductName,
                    ["productVersion"] = product.EffectiveVersion,
                    ["downloadUrl"] = downloadUrl?.Split('?')[0],
                    ["installPath"] = installPath
                });
            // step "link" or "download" gives "Download failed.", and "install" gives
            // "Installation failed.", followed by the hint derived from the exception.
            var prefix = step == "install" ? "Installation failed." : "Download failed.";
            return new InstallResult(InstallOutcome.Failed, prefix + " " + ErrorText.Hint(ex), true);
        }
    }
}
