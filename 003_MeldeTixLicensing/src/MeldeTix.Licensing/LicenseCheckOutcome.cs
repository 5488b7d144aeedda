/*
 * Declares two enums: an internal set of offline-access states and a public set of license-check
 * results.
 */
namespace MeldeTix.Licensing;

internal enum OfflineAccess
{
    Ok,
    Unverified,
    ClockBehind,
    OfflinePeriodOver,
    Expired,
    Demo,
}

public enum LicenseCheckOutcome
{
    NoLicense,
    UpToDate,
    Updated,
    NotReachable,
    TooSoon,
    Failed,
    Rejected,
}
