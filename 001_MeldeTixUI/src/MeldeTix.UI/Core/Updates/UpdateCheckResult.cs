namespace MeldeTix.UI.Core.Updates;

/// <summary>Where the last update check stands.</summary>
public enum UpdateCheckResult
{
    /// <summary>
    /// First member, so a default or zero value of this enum means no check has run yet.
    /// </summary>
    NotChecked,
    Checking,
    UpToDate,
    UpdateAvailable,
    Error
}

/// <summary>What came of handing over to the installer (update, reinstall, switch).</summary>
public enum UpdateInstallOutcome
{
    /// <summary>The installer started and the app closes.</summary>
    Launched,
    /// <summary>The user kept the app open (unsaved changes).</summary>
    Cancelled,
    NoUpdate,
    InstallerDownloadFailed,
    /// <summary>The installer's signed manifest or download did not verify.</summary>
    VerificationFailed,
    InstallerMissing,
    Failed
}
