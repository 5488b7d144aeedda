namespace MeldeTix.Licensing;

/// <summary>Answer of a licence validation.</summary>
public class LicenseResult
{
    public bool HasLicense { get; set; }
    public LicenseStatus Status { get; set; }
    public LicenseInfo? License { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>With <see cref="LicenseStatus.ProductNotLicensed"/>: the apps the licence is for now.</summary>
    public IReadOnlyList<LicensedApp> LicensedApps { get; set; } = [];
}
