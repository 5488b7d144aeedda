namespace MeldeTix.UI.Core;

/// <summary>
/// Resource limits applied when extracting untrusted archives. A hostile
/// archive is not always pretty: it can be a "zip bomb" whose compressed
/// size is negligible but whose contents run to petabytes, or one that
/// simply carries far more entries than any real release. These bounds are
/// enforced by <see cref="SafeArchive"/> — we cap what we are willing to
/// unpack, independently of what the archive claims about itself.
/// </summary>
public sealed record ArchiveLimits(
    long MaxTotalBytes,
    long MaxEntryBytes,
    int MaxEntries,
    double MaxCompressionRatio)
{
    /// <summary>Entries smaller than this are not checked for their compression ratio.</summary>
    public const long RatioCheckMinBytes = 1024L * 1024;

    /// <summary>Ordinary interface or firmware packages.</summary>
    public static ArchiveLimits Default { get; } = new(
        MaxTotalBytes: 1 * 1024L * 1024 * 1024,
        MaxEntryBytes: 512L * 1024 * 1024,
        MaxEntries: 10_000,
        MaxCompressionRatio: 250);

    /// <summary>
    /// A full operator's backup (decks, preferences, imported devices): many
    /// files, often already compressed, so the compression ratio is not
    /// checked. The total budget, the per-entry maximum and the entry count
    /// still apply.
    /// </summary>
    public static ArchiveLimits Backup { get; } = new(
        MaxTotalBytes: 8L * 1024 * 1024 * 1024,
        MaxEntryBytes: 2L * 1024 * 1024 * 1024,
        MaxEntries: 200_000,
        MaxCompressionRatio: double.PositiveInfinity);
}
