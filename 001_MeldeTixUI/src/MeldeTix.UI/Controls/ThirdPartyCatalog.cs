/*
 * Builds the list of third-party packages with display name, version, licence and link for an
 * about view. Package id and version pairs come from the first source that yields a list: an
 * embedded text resource, then the app's deps.json, then the assemblies loaded in the process.
 * Fold drops runtime and own-app entries, groups the rest under the longest matching known family
 * prefix, and emits one component per group. Any failure while reading or folding is logged and
 * leaves no package rows. The static Additional list is appended in every case.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>
/// De pakketten die MeldeTix gebruikt, met licentievelden. Komen uit de
/// ingebedde pakketlijst, anders uit het deps.json, anders uit wat op de
/// machine geladen is.
/// </summary>
public static class ThirdPartyCatalog
{
    /// <summary>
    /// Licence text shown for packages that match no known family.
    /// </summary>
    public const string UnknownLicense = "See package page";

    public static IReadOnlyList<ThirdPartyComponent> Load()
    {
        var components = new List<ThirdPartyComponent>();
        try
        {
            // Only null moves on to the next source. ReadDepsJson returns an empty list when the
            // file has no package entries, and that empty list ends the chain with no packages.
            var packages = ReadEmbeddedList() ?? ReadDepsJson() ?? ReadLoadedAssemblies();
            // Fold is a lazy iterator. AddRange runs it here, inside the try, so exceptions from
            // folding are caught as well.
            components.AddRange(Fold(packages));
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[About] third-party lijst lezen faalde: {ex.GetType().Name}: {ex.Message}");
        }

        // Appended even after a failure, so these rows always come last.
        components.AddRange(Additional);
        return components;
    }

    /// <summary>
    /// Maps a package id prefix to the name, licence and link that are shown. Matching goes by
    /// prefix length, not by order here. Prefixes that share a display name, such as Svg and
    /// ShimSkiaSharp, still form separate groups and so separate rows.
    /// </summary>
    static readonly (string Prefix, string Name, string License, string Link)[] Families =
    [
        ("Avalonia.Fonts.Inter", "Inter (font)", "SIL OFL 1.1", "https://rsms.me/inter/"),
        ("Avalonia", "Avalonia UI", "MIT", "https://avaloniaui.net"),
        ("MicroCom.Runtime", "MicroCom", "MIT", "https://github.com/kekekeks/MicroCom"),
        ("Tmds.DBus", "Tmds.DBus", "MIT", "https://github.com/tmds/Tmds.DBus"),
        ("Tmds.LibC", "Tmds.LibC", "MIT", "https://github.com/tmds/Tmds.LibC"),
        ("SkiaSharp", "SkiaSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        ("HarfBuzzSharp", "HarfBuzzSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        ("Svg.Custom", "SVG (Svg.Custom)", "MS-PL", "https://github.com/wieslawsoltes/Svg.Skia"),
        ("Svg", "Svg.Skia", "MIT", "https://github.com/wieslawsoltes/Svg.Skia"),
        ("ShimSkiaSharp", "Svg.Skia", "MIT", "https://github.com/wieslawsoltes/Svg.Skia"),
        ("ExCSS", "ExCSS", "MIT", "https://github.com/TylerBrinks/ExCSS"),
        ("QuestPDF", "QuestPDF", "QuestPDF Community", "https://www.questpdf.com/license/"),
        ("Microsoft.ML.OnnxRuntime", "ONNX Runtime", "MIT", "https://onnxruntime.ai"),
        ("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite", "MIT", "https://github.com/dotnet/efcore"),
        ("SQLitePCLRaw", "SQLitePCLRaw + SQLite", "Apache 2.0", "https://github.com/ericsink/SQLitePCL.raw"),
        ("PdfPig", "PdfPig", "Apache 2.0", "https://github.com/UglyToad/PdfPig"),
        ("PDFtoImage", "PDFtoImage", "MIT", "https://github.com/sungaila/PDFtoImage"),
        ("bblanchon.PDFium", "PDFium", "BSD 3-Clause", "https://pdfium.googlesource.com/pdfium/"),
        ("ClosedXML.Parser", "ClosedXML.Parser", "MIT", "https://github.com/ClosedXML/ClosedXML.Parser"),
        ("ClosedXML", "ClosedXML", "MIT", "https://github.com/ClosedXML/ClosedXML"),
        ("DocumentFormat.OpenXml", "Open XML SDK", "MIT", "https://github.com/dotnet/Open-XML-SDK"),
        ("ExcelNumberFormat", "ExcelNumberFormat", "MIT", "https://github.com/andersnm/ExcelNumberFormat"),
        ("RBush", "RBush", "MIT", "https://github.com/viceroypenguin/RBush"),
        ("SixLabors.Fonts", "SixLabors.Fonts", "Six Labors Split", "https://github.com/SixLabors/Fonts"),
        ("SharpGLTF", "SharpGLTF", "MIT", "https://github.com/vpenades/SharpGLTF"),
        ("Makaretu.Dns", "Makaretu.Dns (net-mdns)", "MIT", "https://github.com/richardschneider/net-mdns"),
        ("Common.Logging", "Common.Logging", "Apache 2.0", "https://github.com/net-commons/common-logging"),
        ("IPNetwork2", "IPNetwork2", "BSD 2-Clause", "https://github.com/lduchosal/ipnetwork"),
        ("SimpleBase", "SimpleBase", "Apache 2.0", "https://github.com/ssg/SimpleBase"),
        ("Microsoft.Diagnostics", "ClrMD", "MIT", "https://github.com/microsoft/clrmd"),
        ("Microsoft.Extensions", ".NET Extensions", "MIT", "https://github.com/dotnet/runtime"),
        ("Microsoft.Bcl.AsyncInterfaces", "Microsoft.Bcl.AsyncInterfaces", "MIT", "https://github.com/dotnet/runtime"),
    ];

    /// <summary>
    /// Any id starting with one of these, ignoring case, is skipped entirely. Entries without a
    /// trailing dot also match longer names, e.g. "Microsoft.CSharpX".
    /// </summary>
    static readonly string[] NoisePrefixes =
    [
        "System.", "Microsoft.NETCore.", "Microsoft.Win32.", "Microsoft.CSharp",
        "NETStandard.Library", "runtime.", "Avalonia.BuildServices", "MeldeTix.",
    ];

    /// <summary>Extra rows appended to the end of the list.</summary>
    public static List<ThirdPartyComponent> Additional { get; } = new();

    static IEnumerable<ThirdPartyComponent> Fold(IEnumerable<(string Id, string Version)> packages)
    {
        var byKnownName = new Dictionary<string, List<(string Id, string Version)>>(StringComparer.OrdinalIgnoreCase);
        // Longest prefix first, so "Avalonia.Fonts.Inter" wins over "Avalonia" for the font
        // package.
        var ordered = Families.OrderByDescending(f => f.Prefix.Length).ToArray();
        foreach (var (id, version) in packages)
        {
            if (NoisePrefixes.Any(p => id.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
            // A match needs the exact id or the prefix followed by a dot. "Avalonia.Controls"
            // matches Avalonia, but "AvaloniaEdit" does not.
            var match = ordered.FirstOrDefault(f =>
                id.Equals(f.Prefix, StringComparison.OrdinalIgnoreCase)
                || id.StartsWith(f.Prefix + ".", StringComparison.OrdinalIgnoreCase));
            // With no match, FirstOrDefault returns a default tuple whose Prefix is null, so the
            // package forms its own group under its id.
            var key = match.Prefix ?? id;
            if (!byKnownName.TryGetValue(key, out var list))
                byKnownName[key] = list = new List<(string, string)>();
            list.Add((id, version));
        }

        foreach (var (key, list) in byKnownName)
        {
            // Prefers the version of the package whose id equals the key. A group of Avalonia.Skia
            // then Avalonia takes Avalonia's version, and a group holding only Avalonia.Skia takes
            // Avalonia.Skia's version.
            var version = list.FirstOrDefault(l => l.Id.Equals(key, StringComparison.OrdinalIgnoreCase)).Id != null
                ? list.First(l => l.Id.Equals(key, StringComparison.OrdinalIgnoreCase)).Version
                : list[0].Version;

            // An unknown id gets the placeholder licence and a link built from its NuGet package
            // page.
            var family = Families.FirstOrDefault(f => f.Prefix.Equals(key, StringComparison.OrdinalIgnoreCase));
            yield return family.Prefix != null
                ? new ThirdPartyComponent(family.Name, version, family.License, family.Link)
                : new ThirdPartyComponent(key, version, UnknownLicense, "https://www.nuget.org/packages/" + key);
        }
    }

    /// <summary>id|versie, een per regel.</summary>
    static List<(string, string)>? ReadEmbeddedList()
    {
        // The resource is read from the entry assembly. With no entry assembly or no such
        // resource, this source is skipped.
        using var stream = Assembly.GetEntryAssembly()?.GetManifestResourceStream("MeldeTix.ThirdParty.txt");
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        var list = new List<(string, string)>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Requires a non-empty id before the first pipe. "Foo | x" becomes ("Foo","x"), and
            // lines without a pipe or starting with one are ignored.
            var sep = line.IndexOf('|');
            if (sep > 0) list.Add((line[..sep].Trim(), line[(sep + 1)..].Trim()));
        }
        // An empty result becomes null, so Load falls through to deps.json.
        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Leest de pakketten uit het deps.json naast de app.
    /// </summary>
    static List<(string, string)>? ReadDepsJson()
    {
        var app = Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.IsNullOrEmpty(app)) return null;
        // Expects the file named after the entry assembly in the app's base directory.
        var path = Path.Combine(AppContext.BaseDirectory, app + ".deps.json");
        if (!File.Exists(path)) return null;

        // Malformed JSON throws here, and Load's catch logs it.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("libraries", out var libraries)) return null;

        var list = new List<(string, string)>();
        foreach (var lib in libraries.EnumerateObject())
        {
            // Only library entries of type "package" count; project and other entries are skipped.
            if (!lib.Value.TryGetProperty("type", out var kind) || kind.GetString() != "package") continue;
            // Library keys have the form id/version and are split at the first slash.
            var slash = lib.Name.IndexOf('/');
            if (slash > 0) list.Add((lib.Name[..slash], lib.Name[(slash + 1)..]));
        }
        return list;
    }

    /// <summary>Terugval: wat de CLR per assembly kan opgeven.</summary>
    static List<(string, string)> ReadLoadedAssemblies()
    {
        var list = new List<(string, string)>();
        // The app's own assembly is excluded by name.
        var self = Assembly.GetEntryAssembly()?.GetName().Name;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (asm.IsDynamic) continue;
            var name = asm.GetName().Name;
            if (string.IsNullOrEmpty(name) || name == self || name.Equals("netstandard", StringComparison.OrdinalIgnoreCase)) continue;
            /*
             * De informatieve versie kan een suffix na + dragen.
             * Daarom pakken we het deel voor de + als versie.
             */
            var informational = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            // Falls back to the assembly version, and to an empty string when even that is
            // missing.
            var version = !string.IsNullOrEmpty(informational)
                ? informational.Split('+')[0]
                : asm.GetName().Version?.ToString() ?? "";
            // These are assembly names, not package ids, but Fold groups them the same way.
            list.Add((name, version));
        }
        return list;
    }
}
