namespace MeldeTix.Licensing;

/// <summary>
/// A licence as the server validated it and as it is stored on this device.
/// Products, expiry, type and demo come from the signed token (<see cref="Signed"/>).
/// </summary>
public class LicenseInfo
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? CompanyName { get; set; }
    public string Type { get; set; } = "";
    public string? Role { get; set; }
    public string? Channel { get; set; }
    public string[] Products { get; set; } = [];
    public DateTime? ExpiresAt { get; set; }
    public DateTime ValidatedAt { get; set; }
    /// <summary>Latest clock time seen with this licence; a clock before it is wound back.</summary>
    public DateTime? LastSeenUtc { get; set; }
    public bool IsDemo { get; set; }
    public string? DeviceId { get; set; }
    /// <summary>The server-signed token: base64url(payload) "." base64url(signature).</summary>
    public string Signed { get; set; } = "";
    /// <summary>The token as verified on this device; null until verified (never stored).</summary>
    internal SignedLicense? Verified { get; set; }
    /// <summary>The server's rejection while the licence is held; null when not held.</summary>
    public LicenseStatus? HeldStatus { get; set; }
    /// <summary>Licence-bound data (key → JSON), see <see cref="LicenseStorage.TrySaveBound"/>.</summary>
    public Dictionary<string, string>? BoundData { get; set; }
    public int? CurrentUsers { get; set; }
    public int? MaxUsers { get; set; }
    public int? CurrentDevices { get; set; }
    public int? MaxDevices { get; set; }

    /// <summary>True when the licence includes the product (or all products, "*").</summary>
    public bool HasProduct(string productId) =>
        Products?.Any(p => p == "*" || IdComparer.EqualsOrdinal(p, productId)) == true;

    /// <summary>The code for display: every group but the last hidden ("••••-••••-••••-WXYZ").</summary>
    public static string MaskCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        code = code.Trim();
        int keepFrom = code.LastIndexOf('-') + 1;
        if (keepFrom == 0) keepFrom = Math.Max(0, code.Length - 4);
        return string.Concat(code.Select((c, i) => i >= keepFrom || c == '-' ? c : '•'));
    }
}
