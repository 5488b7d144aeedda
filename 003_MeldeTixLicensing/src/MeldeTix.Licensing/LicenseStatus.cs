/*
 * Declares one public enum of license status values.
 */
namespace MeldeTix.Licensing;

/// <summary>Status codes reported by the license server.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Explicitly zero, so default(LicenseStatus) is Unknown; Valid is 1 and each later member
    /// counts up by one.
    /// </summary>
    Unknown = 0,
    Valid,
    Expired,
    Inactive,
    ProductNotLicensed,
    MaxDevices,
    NotFound,
    InvalidFormat,
    UserInactive,
    BuildTypeMismatch,
    NetworkError,
    Error,
    DeviceCooldown,
    DeviceRevoked,
    DeviceMismatch,
    DemoOffline,
    DemoEnded,
    AppUpdateRequired,
    VerificationRequired,
    ValidationFailed,
}
