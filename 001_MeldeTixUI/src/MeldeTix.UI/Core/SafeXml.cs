using System.Xml;
using System.Xml.Linq;

namespace MeldeTix.UI.Core;

/// <summary>
/// The one place this app reads XML from a file, a stream or a string.
/// <para>
/// No external resolver is ever set, so a document cannot make this app
/// open another path or URI. A DTD is refused, or skipped on request, and
/// entity expansion is capped.
/// </para>
/// </summary>
public static class SafeXml
{
    /// <summary>
    /// Whitespace-only text is dropped unless PreserveWhitespace is passed, so the reader and
    /// XDocument.Load agree on whitespace.
    /// </summary>
    public static XmlReaderSettings ReaderSettings(bool ignoreDtd = false, LoadOptions options = LoadOptions.None)
    {
        // CloseInput is false, so the reader leaves the given stream or TextReader open. The
        // overloads that open their own source dispose it themselves.
        return new XmlReaderSettings
        {
            // `Prohibit` rejects a document that declares a DTD at all;
            // `Ignore` skips the declaration without processing it.
            DtdProcessing = ignoreDtd ? DtdProcessing.Ignore : DtdProcessing.Prohibit,
            XmlResolver = null,
            // Caps the text any entity reference may expand to, which still
            // refuses the classic "billion laughs" expansion.
            MaxCharactersFromEntities = 1024,
            IgnoreWhitespace = (options & LoadOptions.PreserveWhitespace) == 0,
            CloseInput = false
        };
    }

    /// <summary>Load an XDocument from a stream with the protections above.</summary>
    /// <param name="ignoreDtd">
    /// True → <see cref="DtdProcessing.Ignore"/> (for GDTF profiles): the
    /// document may declare a DTD, which is skipped rather than refused.
    /// Does NOT weaken anything else: the external resolver stays null and
    /// entity expansion is bounded.
    /// </param>
    public static XDocument Load(Stream stream, LoadOptions options = LoadOptions.None, bool ignoreDtd = false)
    {
        using var reader = XmlReader.Create(stream, ReaderSettings(ignoreDtd, options));
        return XDocument.Load(reader, options);
    }

    /// <summary>Load an XDocument from a file path with the same protections.</summary>
    public static XDocument Load(string path, LoadOptions options = LoadOptions.None, bool ignoreDtd = false)
    {
        // XDocument.Load reads the whole document before returning, so the file closes as soon as
        // Load returns.
        using var stream = File.OpenRead(path);
        return Load(stream, options, ignoreDtd);
    }

    /// <summary>Parse an in-memory document (same protections as Load).</summary>
    public static XDocument Parse(string text, LoadOptions options = LoadOptions.None, bool ignoreDtd = false)
    {
        using var sr = new StringReader(text);
        using var reader = XmlReader.Create(sr, ReaderSettings(ignoreDtd, options));
        return XDocument.Load(reader, options);
    }
}
