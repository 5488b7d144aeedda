using MeldeTix.Installer.Services;

namespace MeldeTix.Installer.Models;

/// <summary>What getProducts returned: the licensed products, the current terms and the installer's own entry.</summary>
public sealed record ProductCatalog(List<ProductInfo> Products, TermsDocument? Terms, ProductInfo? Installer);

/// <summary>A signed download link from getDownloadUrl; the download is verified against <see cref="SignedManifest"/>.</summary>
public sealed record DownloadLink(string Url, string? FileName, string? SignedManifest);
