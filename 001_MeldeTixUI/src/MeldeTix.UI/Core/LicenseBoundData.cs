namespace MeldeTix.UI.Core;

/// <summary>
/// Where licence-bound data lives; set by the licensing package (null without it).
/// </summary>
public static class LicenseBoundData
{
    /// <summary>
    /// Null until the licensing package sets it, so callers must check.
    /// </summary>
    public static ILicenseBoundData? Current { get; set; }
}
