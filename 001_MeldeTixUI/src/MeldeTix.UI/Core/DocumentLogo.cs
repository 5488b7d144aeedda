using System;
using System.Linq;
using System.Text.Json.Serialization;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Where one of a company's extra document logos sits on the page: in the
/// spare column of the footer's right-hand area (top, middle or bottom) or
/// as a fixed mark in its top-right corner, outside the properties table —
/// see <see cref="CompanyDocumentStyle.ExtraLogos"/>.
/// </summary>
public enum DocumentLogoPlacement
{
    /// <summary>The spare footer column's upper mark.</summary>
    Top,

    /// <summary>The spare footer column's middle mark.</summary>
    Middle,

    /// <summary>The spare footer column's lower mark.</summary>
    Bottom,

    /// <summary>The page's top-right corner mark, above the properties table.</summary>
    TopRight,

    /// <summary>Next to the company logo in the title block.</summary>
    BesideCompanyLogo,
}

/// <summary>
/// One picked extra logo of a company style and where it is placed — see
/// <see cref="CompanyDocumentStyle.ExtraLogos"/>.
/// </summary>
public sealed class DocumentLogo
{
    /// <summary>A <see cref="DocumentLogos"/> token naming what to show.</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Stored as the enum name rather than its number.
    /// </summary>
    [JsonPropertyName("placement")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DocumentLogoPlacement Placement { get; set; }

    public DocumentLogo Clone() => new() { Source = Source, Placement = Placement };
}

/// <summary>
/// One logo the generate flow can offer: its fixed id, the name on its
/// button, and the absolute path of what it shows.
/// </summary>
public sealed record NamedLogo(string Id, string Name, string Path);

/// <summary>
/// The tokens a company document stores where a path would otherwise go, and
/// the resolution every reader and exporter shares: extra logos can show the
/// user's Your logo or a workgroup profile's logo.
/// </summary>
public static class DocumentLogos
{
    /// <summary>
    /// The literal token stored for Your logo.
    /// </summary>
    public const string YourLogo = "you";
    private const string WorkgroupPrefix = "workgroup:";

    /// <summary>
    /// For example, ForWorkgroup("a1") gives "workgroup:a1".
    /// </summary>
    public static string ForWorkgroup(string id) => WorkgroupPrefix + id;

    /// <summary>The logo to draw for a stored token: Your logo or a
    /// workgroup's; null when the token resolves to nothing usable.</summary>
    public static string? Resolve(string? source)
    {
        if (string.IsNullOrEmpty(source)) return null;
        if (source == YourLogo) return YourProfile.LogoPath;
        // The prefix match is ordinal and case-sensitive. Any other token resolves to no logo.
        if (!source.StartsWith(WorkgroupPrefix, StringComparison.Ordinal)) return null;
        return WorkgroupLogos.PathOf(source[WorkgroupPrefix.Length..]);
    }

    /// <summary>
    /// When several entries share a placement, only the first one is drawn. A null style resolves
    /// to null.
    /// </summary>
    public static string? At(CompanyDocumentStyle? style, DocumentLogoPlacement placement) =>
        Resolve(style?.ExtraLogos.FirstOrDefault(l => l.Placement == placement)?.Source);
}
