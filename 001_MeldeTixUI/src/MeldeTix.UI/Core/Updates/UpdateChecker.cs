using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core.Updates;

public class UpdateInfo
{
    public string    Version      { get; init; } = "";
    public string    DownloadUrl  { get; init; }
    public string    ReleaseNotes { get; init; }
    public DateTime? PublishedAt  { get; init; }

    // Server-signed attestation of the exact build download.
    public string SignedManifest { get; init; }

    // The version with the 'v' prefix shown in the UI.
    [JsonIgnore]
    public string DisplayVersion => Display(Version);

    public static string Display(string version)
    {
        var v = (version ?? "").Trim();
        if (v.StartsWith('v') || v.StartsWith('V')) v = v[1..];
        // Empty or whitespace input gives "" rather than a bare "v". For example, " V2.0 " gives
        // "v2.0".
        return v.Length > 0 ? "v" + v : "";
    }
}

// Result of one update check, for the app and for the installer.
internal sealed class UpdateCheckCache
{
    public DateTime   CheckedAtUtc { get; set; }
    public string     ProductId    { get; set; } = "";
    public string     Channel      { get; set; } = "";
    public UpdateInfo App          { get; set; }
    public UpdateInfo Installer    { get; set; }
}

// A server-signed attestation of one concrete build download (app binary or
// installer). The downloaded file's size and SHA-256 are pinned to it.
public sealed record BuildManifest(
    string   ProductId,
    string   Version,
    string   Platform,
    string   FileName,
    string   Sha256,
    long     Size,
    DateTime IssuedAtUtc);

// Raised when the update's signed manifest cannot be trusted: missing or
// invalid, signed for another product/version/platform, or a download that
// does not match.
public sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string reason) : base(reason) { }
}

// Verifies an update's server-signed manifest and checks downloaded files
// against it.
public static class UpdateManifest
{
    public const string FailedMessage = "Update could not be verified. Please try again later.";

    // The download key of the platform this app runs on.
    public static string CurrentPlatform { get; } = PlatformInfo.DownloadKey;

    // Verify the attestation's signature, then bind it to exactly this
    // product/version/platform. Returns the manifest when the sha256 is safe to
    // pin.
    public static BuildManifest Verify(string signedManifest, string productId, string version, string platform = null)
    {
        if (string.IsNullOrWhiteSpace(signedManifest))
            throw new UpdateVerificationException("No signed manifest for this download");

        var claims = SignedToken.Verify(signedManifest, "build");
        if (claims == null)
            throw new UpdateVerificationException("Signed manifest is invalid");

        BuildManifest build;
        try
        {
            // GetProperty throws KeyNotFoundException for a missing size or iat, and the Get calls
            // throw InvalidOperationException or FormatException for a wrong kind or format. The
            // catch below turns each into a verification failure.
            build = new BuildManifest(
                Required(claims.Value, "productId"),
                Required(claims.Value, "version"),
                Required(claims.Value, "platform"),
                claims.Value.TryGetProperty("fileName", out var fileEl) && fileEl.ValueKind == JsonValueKind.String ? fileEl.GetString() : null,
                Required(claims.Value, "sha256"),
                claims.Value.GetProperty("size").GetInt64(),
                claims.Value.GetProperty("iat").GetDateTimeOffset().UtcDateTime);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        { throw new UpdateVerificationException("Signed manifest is incomplete: " + ex.Message); }

        if (!string.Equals(build.ProductId, productId, StringComparison.OrdinalIgnoreCase))
            throw new UpdateVerificationException("Signed manifest is for another product");
        // A null expected version always fails. Case and one leading 'v' are ignored, so "V1.4"
        // matches "1.4".
        if (version == null || !string.Equals(StripV(build.Version), StripV(version), StringComparison.OrdinalIgnoreCase))
            throw new UpdateVerificationException($"Signed manifest is for version {build.Version}, expected {version}");
        // Unlike product and version, the platform must match exactly, case included. A null
        // platform means this machine's own.
        if (!string.Equals(build.Platform, platform ?? CurrentPlatform, StringComparison.Ordinal))
            throw new UpdateVerificationException($"Signed manifest is for platform {build.Platform}, expected {platform ?? CurrentPlatform}");
        // 64 is the hex length of a 32-byte SHA-256 digest. A size of zero is accepted.
        if (build.Size < 0 || build.Sha256.Length != 64)
            throw new UpdateVerificationException("Signed manifest has an invalid size or hash");

        return build;
    }

    // Check a downloaded file against the signed manifest. Anything wrong and
    // the file is deleted, so a bad download can't linger in the cache.
    public static void VerifyFile(BuildManifest manifest, string filePath)
    {
        string problem;
        try
        {
            var file = new FileInfo(filePath);
            // Checking the size first skips hashing any file of the wrong length.
            if (!file.Exists) problem = "Downloaded file is missing";
            else if (file.Length != manifest.Size)
                problem = $"Downloaded file is {file.Length} bytes, expected {manifest.Size}";
            else
            {
                // The stream is scoped to this else block, so the file is closed before TryDelete
                // runs on a failed hash.
                using var stream = File.OpenRead(filePath);
                // The computed hash is lowercase hex, so this compare also accepts an uppercase
                // hash in the manifest.
                problem = string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream)),
                                        manifest.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : "Downloaded file does not match the signed SHA-256";
            }
        }
        catch (IOException ex) { problem = "Downloaded file could not be read: " + ex.Message; }
        if (problem == null) return;
        // A failed delete is only logged, and the verification error is still thrown.
        TryDelete(filePath);
        throw new UpdateVerificationException(problem);
    }

    /// <summary>
    /// An empty string counts as missing, the same as an absent or non-string property.
    /// </summary>
    private static string Required(JsonElement el, string name)
        => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            && p.GetString() is { Length: > 0 } s
            ? s
            : throw new KeyNotFoundException($"'{name}' is missing");

    private static string StripV(string version)
    {
        var v = version.Trim();
        return v.StartsWith('v') || v.StartsWith('V') ? v[1..] : v;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { PackageLog.Warn(nameof(UpdateManifest), "Could not remove the unverified download: " + ex.Message); }
    }
}
