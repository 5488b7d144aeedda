/*
 * Format turns a byte count into a 1024-based size string; zero or a negative count gives an empty
 * string.
 */
namespace MeldeTix.UI.Helpers;

/// <summary>Formats byte counts as approximate KB/MB/GB (1024-based).</summary>
public static class FileSize
{
    public static string Format(long bytes)
    {
        if (bytes <= 0) return "";
        double kb = bytes / 1024.0;
        if (kb < 1) return "1 KB";
        if (kb < 1024) return $"{Math.Round(kb)} KB";
        double mb = kb / 1024.0;
        // Sizes under 10 units keep one decimal and larger ones round to whole units; for example,
        // 5,000,000 bytes gives 4.8 MB.
        if (mb < 1024) return mb < 10 ? $"{mb:0.0} MB" : $"{Math.Round(mb)} MB";
        double gb = mb / 1024.0;
        if (gb < 1024) return gb < 10 ? $"{gb:0.0} GB" : $"{Math.Round(gb)} GB";
        double tb = gb / 1024.0;
        return tb < 10 ? $"{tb:0.0} TB" : $"{Math.Round(tb)} TB";
    }
}
