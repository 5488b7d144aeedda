// Stand-in for the MeldeTix installer API (not the real service): getProducts, getDownloadUrl and the
// downloads, from a small catalogue with build files of its own. Build manifests are signed with this
// stand-in's own key (KeyId/PublicKey), which only tests register; the programs trust the product key only.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeldeTix.Stubs;

public static class InstallerApi
{
    public const string KeyId = "stub-installer";

    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The public half of the signing key (SPKI, base64), for SignedToken.AddKeyForTests.</summary>
    public static string PublicKey { get; } = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>Where the build files lie; a download serves what is there now.</summary>
    public static string BuildsFolder { get; } =
        Path.Combine(Path.GetTempPath(), $"meldetix-stub-builds-{Environment.ProcessId}");

    private sealed record Build(string Version, bool Beta, string Notes, DateTime Published);

    private sealed record Product(string Id, string Name, string Type, string Description, string[] IncludedWith, Build[] Builds);

    // Newest first. A feature without builds comes with the apps it is included with.
    private static readonly Product[] Catalog =
    [
        new("Designer", "MeldeTix Designer", "app", "Draws and documents a rig.", [],
        [
            new("v2.2.0-beta.1", true, "Beta: faster plots.", new(2025, 6, 10)),
            new("v2.1.0", false, "- Labels follow the house style\n- Faster start", new(2025, 5, 20)),
            new("v2.0.0", false, "First release of the new Designer.", new(2025, 3, 1)),
        ]),
        new("Planner", "MeldeTix Planner", "app", "Plans crews and trucks.", [],
        [
            new("v1.4.0", false, "Crew lists per day.", new(2025, 5, 2)),
            new("v1.3.0", false, "Truck packing.", new(2025, 2, 14)),
        ]),
        new("MeldeTixExample", "MeldeTix Example", "app", "The library example.", [],
        [
            new("v1.1.0", false, "The example checks for updates.", new(2025, 6, 5)),
        ]),
        new("PowerTools", "Power Tools", "feature", "Power calculation per phase.", ["Designer"], []),
        new("Installer", "MeldeTix Installer", "installer", "", [],
        [
            new("v1.1.0", false, "The installer keeps itself up to date.", new(2025, 6, 1)),
        ]),
    ];

    // Builds exist for these platforms; macOS would need a disk image.
    private static readonly string[] Platforms = ["linux", "windows", "windowsArm64"];

    private static readonly object TermsContent = new
    {
        version = "2025-06-01",
        title = "Terms of Service",
        content = "# Terms of Service\n\nThese are the terms of the MeldeTix stand-in.\n\n## Use\n\nUse the products on the devices your license allows.",
    };

    /// <summary>sha256 and size of each build file, computed once when the builds are published.</summary>
    private static readonly Dictionary<string, (string Sha256, long Size)> Published = Publish();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/installer");
        api.MapPost("/getProducts", (ProductsRequest request, HttpRequest http) => Results.Json(new
        {
            products = Catalog
                .Where(p => request.ProductIds is null || request.ProductIds.Contains("*")
                            || request.ProductIds.Contains(p.Id, StringComparer.OrdinalIgnoreCase))
                .Select(p => ProductEntry(p, request.Platform ?? "", IsBeta(request.Channel), http)),
            terms = request.IncludeTerms ? TermsContent : null,
        }, Json));

        api.MapPost("/getDownloadUrl", (DownloadRequest request, HttpRequest http) =>
        {
            if (string.IsNullOrWhiteSpace(request.LicenseCode))
                return Refuse(StatusCodes.Status403Forbidden, "LICENSE_INACTIVE");
            var product = Catalog.FirstOrDefault(p => string.Equals(p.Id, request.ProductId, StringComparison.OrdinalIgnoreCase));
            if (product is null)
                return Refuse(StatusCodes.Status403Forbidden, "PRODUCT_NOT_LICENSED");
            var build = request.Version is { Length: > 0 } version
                ? product.Builds.FirstOrDefault(b => SameVersion(b.Version, version))
                : product.Builds.FirstOrDefault(b => IsBeta(request.Channel) || !b.Beta);
            if (build is null || !Platforms.Contains(request.Platform))
                return Refuse(StatusCodes.Status404NotFound, "NO_BUILD");
            if (build.Beta && !IsBeta(request.Channel))
                return Refuse(StatusCodes.Status403Forbidden, "BUILD_TYPE_MISMATCH");
            return Results.Json(new
            {
                url = DownloadUrl(product, build, request.Platform!, http),
                fileName = FileName(product, build, request.Platform!),
                signedManifest = Manifest(product, build, request.Platform!),
            }, Json);
        });

        api.MapGet("/download/{productId}/{version}/{platform}/{fileName}", (string productId, string version, string platform) =>
        {
            var path = BuildPath(productId, version);
            return Platforms.Contains(platform) && File.Exists(path)
                ? Results.File(File.ReadAllBytes(path), "application/octet-stream")
                : Results.NotFound();
        });
    }

    /// <summary>The build file of a product version (the same file for every platform).</summary>
    public static string BuildPath(string productId, string version) =>
        Path.Combine(BuildsFolder, $"{productId}-{version.TrimStart('v', 'V')}".ToLowerInvariant());

    private sealed record ProductsRequest(string[]? ProductIds, string? Platform, string? Channel, bool IncludeTerms);

    private sealed record DownloadRequest(string? LicenseCode, string? ProductId, string? Platform, string? Channel, string? Version);

    private static object ProductEntry(Product product, string platform, bool beta, HttpRequest http)
    {
        var builds = product.Builds.Where(b => beta || !b.Beta).ToList();
        var latest = builds.FirstOrDefault();
        var hasDownload = latest != null && Platforms.Contains(platform);
        // Only the installer downloads without a license check (it updates itself and the apps fetch it).
        var direct = hasDownload && product.Type == "installer";
        return new
        {
            productId = product.Id,
            productName = product.Name,
            productType = product.Type,
            description = product.Description,
            includedWith = product.IncludedWith,
            catalogUrl = $"https://product-site.example/products/{product.Id.ToLowerInvariant()}",
            learnUrl = product.Builds.Length > 0 ? $"https://product-site.example/learn/{product.Id.ToLowerInvariant()}" : null,
            latestVersion = latest?.Version,
            hasDownload,
            downloadUrl = direct ? DownloadUrl(product, latest!, platform, http) : null,
            fileName = hasDownload ? FileName(product, latest!, platform) : null,
            signedManifest = direct ? Manifest(product, latest!, platform) : null,
            releaseNotes = latest?.Notes,
            publishedAt = latest?.Published,
            versions = builds.Select(b => new
            {
                version = b.Version,
                hasDownload = Platforms.Contains(platform),
                fileName = Platforms.Contains(platform) ? FileName(product, b, platform) : null,
                releaseNotes = b.Notes,
                publishedAt = b.Published,
            }),
        };
    }

    private static IResult Refuse(int status, string code) => Results.Json(new { error = code }, Json, statusCode: status);

    private static bool IsBeta(string? channel) => string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase);

    private static bool SameVersion(string a, string b) =>
        string.Equals(a.TrimStart('v', 'V'), b.TrimStart('v', 'V'), StringComparison.OrdinalIgnoreCase);

    private static string FileName(Product product, Build build, string platform) =>
        product.Name.Replace(" ", "") + "-" + build.Version.TrimStart('v') + (platform.StartsWith("windows") ? ".exe" : "");

    private static string DownloadUrl(Product product, Build build, string platform, HttpRequest http) =>
        $"{http.Scheme}://{http.Host}/installer/download/{product.Id}/{build.Version}/{platform}/{FileName(product, build, platform)}";

    /// <summary>A build token: base64url(payload) "." base64url(r||s), signed with this stand-in's key.</summary>
    private static string Manifest(Product product, Build build, string platform)
    {
        var (sha256, size) = Published[BuildPath(product.Id, build.Version)];
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1,
            typ = "build",
            kid = KeyId,
            productId = product.Id,
            version = build.Version,
            platform,
            fileName = FileName(product, build, platform),
            sha256,
            size,
            iat = DateTimeOffset.UtcNow,
        });
        var encoded = Base64Url.EncodeToString(payload);
        var signature = Key.SignData(Encoding.ASCII.GetBytes(encoded), HashAlgorithmName.SHA256);
        return encoded + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>Writes a small runnable file for every build and records its hash.</summary>
    private static Dictionary<string, (string, long)> Publish()
    {
        Directory.CreateDirectory(BuildsFolder);
        var published = new Dictionary<string, (string, long)>();
        foreach (var product in Catalog)
        foreach (var build in product.Builds)
        {
            var path = BuildPath(product.Id, build.Version);
            File.WriteAllText(path, $"#!/bin/sh\necho \"{product.Name} {build.Version} (stand-in build)\"\n");
            var bytes = File.ReadAllBytes(path);
            published[path] = (Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
        }
        return published;
    }
}
