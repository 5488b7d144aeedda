using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Log entry point for library code (stores, licensing, updates): one line per call in the app log,
/// with the tag of the part that wrote it.
/// </summary>
public static class PackageLog
{
    public static void Debug(string tag, string message) => AppLogger.Log($"[{tag}] {message}");

    /// <summary>
    /// WARN and ERROR in the line make entries searchable by level.
    /// </summary>
    public static void Warn(string tag, string message) => AppLogger.Log($"[{tag}] WARN {message}");

    /// <summary>
    /// With an exception, its full ToString, including the stack trace, follows the message.
    /// </summary>
    public static void Error(string tag, string message, Exception? ex)
        => AppLogger.Log(ex is null ? $"[{tag}] ERROR {message}" : $"[{tag}] ERROR {message}: {ex}");
}
