using MeldeTix.Installer.Models;
using MeldeTix.UI.Tracking;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MeldeTix.Installer.Services;

/// <summary>
/// Talks to the MeldeTix Installer API. Endpoints are POST-only; readiness
/// for a given product/platform/channel is signalled by its HasDownload flag.
/// </summary>
public static class ProductService
{
    // One client for the whole app: its connection pool and DNS cache are reused across requests.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Matches property names regardless of case, on top of the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The channel the catalogue was last requested for, so downloads use the matching channel.</summary>
    public static string CurrentChannel { get; private set; } = "release";

    /// <summary>
    /// All products for the given channel from getProducts, together with the current terms of
    /// service and this installer's own catalogue entry.
    /// </summary>
    public static async Task<ProductCatalog> GetCatalogAsync(
        string[] productIds, string channel = "release", CancellationToken ct = default)
    {
        var platform = PlatformHelper.GetPlatformKey();
        var url = AppConfig.InstallerApiBaseUrl + "/getProducts";

        // Set before the request, so it changes even when the request fails. Later download links
        // use this channel.
        CurrentChannel = channel;

        // Always include this installer itself, otherwise it would appear blank in its own update pane.
        var ids = productIds.Append(AppConfig.ProductId).Distinct().ToArray();
        var body = JsonSerializer.Serialize(new { productIds = ids, platform, channel, includeTerms = true });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await Http.PostAsync(url, content, ct);
        // A non-success status throws HttpRequestException, and no catalogue is returned.
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        // Malformed JSON throws JsonException. A literal null body yields null, which the
        // fallbacks below absorb.
        var parsed = JsonSerializer.Deserialize<GetProductsResponse>(json, JsonOptions);

        // Only a complete version and content; anything partial disables the gate.
        TermsDocument? terms = parsed?.Terms is { Version.Length: > 0, Content.Length: > 0 } t
            ? new TermsDocument(string.IsNullOrWhiteSpace(t.Title) ? "Terms of Service" : t.Title.Trim(), t.Version.Trim(), t.Content)
            : null;

        var products = parsed?.Products ?? new List<ProductInfo>();

        // This is an exact, case-sensitive match on the id, and only the first match is removed.
        var self = products.FirstOrDefault(p => p.ProductId == AppConfig.ProductId);
        if (self != null)
            products.Remove(self);   // it is the app itself, never shown in its own selection list

        return new ProductCatalog(products, terms, self);
    }

    /// <summary>Marks each product installed and up to date according to what is on disk.</summary>
    public static void ApplyLocalState(IEnumerable<ProductInfo> products)
    {
        // Read once per call, not once per product.
        var installed = InstallService.GetInstalledProducts();
        foreach (var product in products)
        {
            var local = installed.Find(i => string.Equals(i.ProductId, product.ProductId, StringComparison.OrdinalIgnoreCase));
            if (local != null && InstallService.IsPresent(local))
            {
                product.IsInstalled = true;
                product.InstalledVersion = local.Version;
            }
            else
            {
                product.IsInstalled = false;   // uninstalled since the last look
                product.InstalledVersion = null;
            }

            // Newest version is listed first.
            if (product.Versions is { Count: > 0 })
                product.SelectedVersion = product.Versions[0];
        }
    }

    /// <summary>
    /// The signed download link for a product's build on this machine's platform and channel.
    /// On a refusal this throws <see cref="DownloadRefusedException"/> carrying the reason code
    /// (PRODUCT_NOT_LICENSED, LICENSE_EXPIRED, ...) so the dialog can say what is wrong.
    /// </summary>
    public static async Task<DownloadLink> GetDownloadLinkAsync(
        ProductInfo product, string licenseCode, CancellationToken ct = default)
    {
        var platform = PlatformHelper.GetPlatformKey();
        var url = AppConfig.InstallerApiBaseUrl + "/getDownloadUrl";

        var body = JsonSerializer.Serialize(new
        {
            licenseCode,
            productId = product.ProductId,
            platform,
            channel = CurrentChannel,
            // The selected version's own build when downloading an older one.
            version = product.EffectiveVersion,
        });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await Http.PostAsync(url, content, ct);
        // The body is read before the status check so a refusal's error code is still available.
        var json = await response.Content.ReadAsStringAsync(ct);

        // Forbidden / NotFound carry a readable error code, which is worth surfacing.
        if (response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound)
        {
            // A missing or non-string "error" becomes "REFUSED", which maps to the generic
            // message.
            var code = TryReadString(json, "error") ?? "REFUSED";
            throw new DownloadRefusedException(code, RefusalMessage(code));
        }

        // Any other failing status throws HttpRequestException instead of
        // DownloadRefusedException.
        response.EnsureSuccessStatusCode();
        return new DownloadLink(
            TryReadString(json, "url") ?? throw new InvalidOperationException("The server returned no download link."),
            TryReadString(json, "fileName"),
            TryReadString(json, "signedManifest"));
    }

    /// <summary>Plain-English explanation of a getDownloadUrl refusal code.</summary>
    private static string RefusalMessage(string code) => code switch
    {
        "PRODUCT_NOT_LICENSED" => "Your license does not include this product.",
        "LICENSE_EXPIRED" => "Your license has expired.",
        "LICENSE_INACTIVE" or "USER_INACTIVE" => "Your license is not active.",
        "BUILD_TYPE_MISMATCH" => "This version needs a different license (beta or release).",
        "NO_BUILD" => "This version is not available for download right now.",
        _ => "Your license could not be verified for this download."
    };

    /// <summary>
    /// Returns null for malformed JSON, a missing property or a non-string value. It only looks at
    /// top-level properties and parses the JSON again on each call.
    /// </summary>
    private static string? TryReadString(string json, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
