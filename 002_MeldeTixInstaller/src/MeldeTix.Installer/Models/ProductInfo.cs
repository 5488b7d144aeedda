using System.Text.Json.Serialization;

namespace MeldeTix.Installer.Models;

/// <summary>
/// A catalogue entry as served by getProducts. The JsonIgnore members are local state that is
/// filled in after deserialisation and never read from the server.
/// </summary>
public class ProductInfo
{
    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = "";

    [JsonPropertyName("productName")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("catalogUrl")]
    public string? CatalogUrl { get; set; }

    /// <summary>The page that explains what the product does and how to use it.</summary>
    [JsonPropertyName("learnUrl")]
    public string? LearnUrl { get; set; }

    /// <summary>True for a "feature" product, one that augments another product.</summary>
    [JsonIgnore]
    public bool IsFeatureProduct => string.Equals(ProductType, "feature", StringComparison.OrdinalIgnoreCase);

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// Defaults to "app" when the field is absent. Only "feature", in any case, makes
    /// IsFeatureProduct true.
    /// </summary>
    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = "app";

    [JsonPropertyName("includedWith")]
    public List<string> IncludedWith { get; set; } = new();

    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("hasDownload")]
    public bool HasDownload { get; set; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }

    /// <summary>Signed manifest from the download-URL response; the download is verified against it.</summary>
    [JsonPropertyName("signedManifest")]
    public string? SignedManifest { get; set; }

    [JsonPropertyName("versions")]
    public List<VersionInfo>? Versions { get; set; }

    /// <summary>
    /// Set by ApplyLocalState, or by SelfUpdateService for the installer itself.
    /// </summary>
    [JsonIgnore]
    public bool IsInstalled { get; set; }

    [JsonIgnore]
    public string? InstalledVersion { get; set; }

    [JsonIgnore]
    public bool HasUpdate => IsInstalled && IsNewer(LatestVersion, InstalledVersion);

    /// <summary>Same numeric version in any of its spellings (v2.1, 2.1, v2.1.0 are all one version).</summary>
    internal static bool IsSameVersion(string? a, string? b) => a != null && b != null && !IsNewer(a, b) && !IsNewer(b, a);

    /// <summary>
    /// A null on either side never counts as an update. Example: "v2.1" against "2.1.0" both
    /// normalise to 2.1.0, so this returns false.
    /// </summary>
    internal static bool IsNewer(string? latest, string? installed)
    {
        if (latest == null || installed == null)
            return false;

        // The catalogue names versions like "v2.1" while the app knows itself as "2.1.0": strip the
        // leading v and any "-beta.N" suffix (which would otherwise make "2.1.0-beta.7" look older
        // than "2.1.0"), and pad "2.1" out to "2.1.0".
        if (Version.TryParse(Normalized(latest), out var latestVersion) &&
            Version.TryParse(Normalized(installed), out var installedVersion))
        {
            return latestVersion > installedVersion;
        }

        // Not semver at all (e.g. a build id): treat any difference as an update.
        return !string.Equals(latest.Trim(), installed.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reduces a version label to a bare major.minor[.patch] for comparison.</summary>
    internal static string Normalized(string v)
    {
        v = v.Trim();
        if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            v = v[1..];

        // Only a dash after the first character cuts the string. Example: "2.1.0-beta.7" becomes
        // "2.1.0".
        var dash = v.IndexOf('-');   // drop prerelease / build metadata
        v = dash > 0 ? v[..dash] : v;
        // Only a single dot is padded. A bare "2" has no dot, fails Version.TryParse, and so goes
        // to the string comparison in IsNewer.
        return v.Count(c => c == '.') == 1 ? v + ".0" : v;
    }

    /// <summary>
    /// The version the next download will take: a chosen older version when one is picked,
    /// otherwise the latest. LatestVersion stays the latest so comparisons against the
    /// installed build keep working while a non-latest version is selected.
    /// </summary>
    [JsonIgnore]
    public VersionInfo? SelectedVersion { get; set; }

    /// <summary>download link of the version that will be used</summary>
    [JsonIgnore]
    public string? EffectiveDownloadUrl => SelectedVersion?.DownloadUrl ?? DownloadUrl;

    /// <summary>
    /// A selected version's HasDownload replaces the product's flag. A link from either level still
    /// makes the product downloadable.
    /// </summary>
    [JsonIgnore]
    public bool IsDownloadable => (SelectedVersion?.HasDownload ?? HasDownload) || EffectiveDownloadUrl != null;

    /// <summary>
    /// Sent as "version" to getDownloadUrl.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveVersion => SelectedVersion?.Version ?? LatestVersion;
}

public class VersionInfo
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("hasDownload")]
    public bool HasDownload { get; set; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("publishedAt")]
    public string? PublishedAt { get; set; }

    /// <summary>
    /// A null Version shows as "v?".
    /// </summary>
    public override string ToString()
        => Version is { } v && v.StartsWith('v') ? v : "v" + (Version ?? "?");
}

public class GetProductsResponse
{
    [JsonPropertyName("products")]
    public List<ProductInfo> Products { get; set; } = new();

    [JsonPropertyName("terms")]
    public TermsPayload? Terms { get; set; }
}

public class TermsPayload
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }
}
