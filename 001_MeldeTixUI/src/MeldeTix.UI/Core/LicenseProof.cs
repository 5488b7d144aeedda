namespace MeldeTix.UI.Core;

/// <summary>
/// The signed licence token of the active, valid licence, for calls that must prove
/// the app is licensed. The provider is set by the licensing package.
/// </summary>
public static class LicenseProof
{
    /// <summary>Returns the signed token while a valid licence is active, otherwise null.</summary>
    public static Func<string?>? Provider { get; set; }
}
