using System.Buffers;
using System.IO.Compression;

namespace MeldeTix.UI.Core;

/// <summary>
/// Extracting an archive writes files at paths the archive chose, with sizes
/// it claimed. Both claims are attacker-controllable, so a package can pass
/// every hash check and still write outside its folder, burn memory
/// pretending to be smaller than it is, or simply extract for a very long
/// time.
///
/// Three rules, applied everywhere this app unpacks archives:
/// <list type="number">
///   <item><b>Resource limits</b>: total size, per-entry size, entry count,
///         and the compression ratio — a zip bomb detector. A bomb is not
///         necessarily large on disk, which is exactly why "the file is only
///         200 MB" tells us nothing.</item>
///   <item><b>Bounded decompression</b>: the size recorded in an entry's
///         header is a claim, not a measurement (a header can say 5 bytes and
///         unpack to 5 GB). Every byte read out of an entry is counted, so
///         the limits hold against the archive as it is <i>extracted</i>,
///         not as it was advertised.</item>
///   <item><b>Paths contained in where they are going</b>: an entry path
///         that does not resolve inside the destination is refused.</item>
/// </list>
/// </summary>
public static class SafeArchive
{
    // ---- opening ------------------------------------------------------------

    /// <summary>Open a file as a zip archive, with its structure checked.</summary>
    public static ZipArchive OpenRead(string path, ArchiveLimits? limits = null)
    {
        // If Validate throws, the archive is disposed before rethrowing so the file handle is
        // released. Callers only ever receive an archive that passed validation.
        var zip = ZipFile.OpenRead(path);
        try
        {
            Validate(zip, limits);
            return zip;
        }
        catch
        {
            zip.Dispose();
            throw;
        }
    }

    /// <summary>Open a stream as a zip archive, with its structure checked.</summary>
    public static ZipArchive Open(Stream stream, ArchiveLimits? limits = null)
    {
        var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        try
        {
            Validate(zip, limits);
            return zip;
        }
        catch
        {
            // Disposing a ZipArchive opened this way also closes the caller's stream, so a stream
            // that fails validation cannot be used afterwards.
            zip.Dispose();
            throw;
        }
    }

    // ---- validation ---------------------------------------------------------

    /// <summary>
    /// Check an archive's <i>claims</i> — entry count, sizes, ratios — before
    /// a single entry is opened: a bad package fails instantly instead of
    /// after spending minutes inflating.
    /// </summary>
    public static void Validate(ZipArchive zip, ArchiveLimits? limits = null)
    {
        limits ??= ArchiveLimits.Default;
        var entries = zip.Entries;

        // The entry count is checked before any per-entry work, so an archive listing millions of
        // entries is refused without iterating them.
        if (entries.Count > limits.MaxEntries)
        {
            throw new InvalidDataException($"The archive has {entries.Count:N0} entries; the maximum is {limits.MaxEntries:N0}.");
        }

        long total = 0;
        foreach (var entry in entries)
        {
            if (entry.Length > limits.MaxEntryBytes)
            {
                throw new InvalidDataException(
                    $"'{entry.FullName}' unpacks to {entry.Length:N0} bytes; the maximum per file is {limits.MaxEntryBytes:N0}.");
            }

            // Each entry is at most MaxEntryBytes, and the loop throws as soon as the sum passes
            // MaxTotalBytes. The running total therefore stays far below long overflow.
            total += entry.Length;
            if (total > limits.MaxTotalBytes)
            {
                throw new InvalidDataException($"The archive unpacks to more than {limits.MaxTotalBytes:N0} bytes.");
            }

            // Only meaningful for entries with enough content: a tiny file is
            // all header and a high ratio is normal for it.
            if (entry.Length >= ArchiveLimits.RatioCheckMinBytes)
            {
                // A zero or negative compressed size counts as an infinite ratio. Example: 300 MiB
                // from 1 MiB is 300:1, refused under Default's 250. Backup's limit is itself
                // infinite, and infinity > infinity is false, so Backup never refuses an entry on
                // ratio.
                var ratio = entry.CompressedLength <= 0
                    ? double.PositiveInfinity
                    : (double)entry.Length / entry.CompressedLength;
                if (ratio > limits.MaxCompressionRatio)
                {
                    throw new InvalidDataException(
                        $"'{entry.FullName}' has a compression ratio of {ratio:N0}:1; the maximum is {limits.MaxCompressionRatio:N0}:1.");
                }
            }
        }
    }

    // ---- entry access -------------------------------------------------------

    /// <summary>
    /// Open an entry for reading, capped at the named limits as the bytes are
    /// produced. The count is what comes out of the decompressor.
    /// </summary>
    public static Stream OpenEntry(ZipArchiveEntry entry, ArchiveLimits? limits = null)
    {
        limits ??= ArchiveLimits.Default;
        // The cap is the smaller of the header's claimed size and the per-entry limit. An entry
        // that inflates past its own header is refused even when it stays under MaxEntryBytes.
        return LimitStream(entry.Open(), Math.Min(entry.Length, limits.MaxEntryBytes), entry.FullName);
    }

    /// <summary>Read a (small) entry fully into memory, under the limits.</summary>
    public static byte[] ReadAllBytes(ZipArchiveEntry entry, ArchiveLimits? limits = null)
    {
        using var stream = OpenEntry(entry, limits);
        // The header length only presizes the buffer, and the cast is clamped to int. The copy
        // itself is still bounded by OpenEntry's cap.
        using var buffer = new MemoryStream((int)Math.Min(entry.Length, int.MaxValue));
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Extract an entry to <paramref name="destinationPath"/>.
    /// <para>The caller must have decided where <paramref name="destinationPath"/>
    /// is allowed to be: this is the per-entry primitive, and its callers own
    /// the containment check.</para>
    /// </summary>
    public static void ExtractToFile(ZipArchiveEntry entry, string destinationPath, ArchiveLimits? limits = null)
    {
        var parent = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(parent))
        {
            // This creates folders that have no entry of their own in the archive before the file
            // is opened.
            Directory.CreateDirectory(parent);
        }

        try
        {
            // The using block closes the output before the timestamp is set, so the final write
            // cannot replace the stamp.
            using (var source = OpenEntry(entry, limits))
            using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(output);
            }

            // A filesystem without timestamps, or a foreign path style that
            // the OS refuses, leaves the default stamp; the extraction itself
            // has already succeeded and must not fail over a timestamp.
            try { File.SetLastWriteTime(destinationPath, entry.LastWriteTime.DateTime); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }
        catch
        {
            // The size or bound on an entry can only be checked once it is
            // decompressed. Do not leave that partial file behind.
            try { File.Delete(destinationPath); } catch (Exception del) when (del is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// The single place archive paths are allowed to become real paths.
    /// Anything that does not resolve strictly inside <paramref name="root"/>
    /// is refused: an absolute path, a drive-qualified one, or one assembled
    /// from enough ".." to climb out.
    ///
    /// <para><b>Containment is decided lexically</b> — by where the path
    /// <i>says</i> it is — and never by resolving symlinks, so a destination
    /// whose files are symlinks elsewhere is not condemned for it.</para>
    /// </summary>
    public static string? ResolveEntryPath(string root, string? entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            return null;
        }

        // Both sides of the prefix test below are normalised full paths, so a relative root is
        // compared in the same form as the entry.
        var rootFull = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(rootFull))
        {
            // The trailing separator makes the prefix test whole-segment: root "/data/pkg" must
            // not accept "/data/pkg2/x".
            rootFull += Path.DirectorySeparatorChar;
        }

        // If entryName is rooted, Path.Combine returns it unchanged. It then lands outside
        // rootFull and is refused below.
        string full;
        try
        {
            // Path.GetFullPath normalises ".." (including multi-segment runs),
            // "." and redundant separators, so no string pre-filter is needed:
            // the verdict below is decided on the resolved path.
            full = Path.GetFullPath(Path.Combine(rootFull, entryName));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed or over-long: refused.
            return null;
        }

        // Off Linux, a prefix that differs only in letter case is treated as the same folder.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The path must be strictly longer than the root, so an entry resolving to the root
        // itself, such as "." or "a/..", is refused.
        return full.Length > rootFull.Length && full.StartsWith(rootFull, comparison) ? full : null;
    }

    // ---- bounded streams ----------------------------------------------------

    /// <summary>
    /// Wrap a stream so that every byte read from <paramref name="inner"/>
    /// counts against <paramref name="maxBytes"/>.
    /// </summary>
    public static Stream LimitStream(Stream inner, long maxBytes, string? name = null)
        => new BoundedReadStream(inner, maxBytes, name);

    /// <summary>
    /// Throws once more than the cap has been pulled from the source, and
    /// never before: a tail under the cap must read cleanly.
    /// </summary>
    private sealed class BoundedReadStream(Stream inner, long maxBytes, string? name) : Stream
    {
        private long _read;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }

        /// <summary>
        /// Both Read overloads route through Count, so bytes are counted whichever overload the
        /// copy uses.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));

        private int Count(int n)
        {
            // The check follows the read, so a read ending exactly at the cap passes. Example:
            // with a cap of 100, reads of 60 and 40 succeed, while 60 then 41 throws. End of
            // stream reads 0 and adds nothing.
            _read += n;
            if (_read > maxBytes)
            {
                throw new InvalidDataException(name is null
                    ? $"The data unpacks to more than {maxBytes:N0} bytes."
                    : $"'{name}' unpacks to more than {maxBytes:N0} bytes.");
            }

            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The wrapper owns the entry stream; disposing one disposes both.
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
