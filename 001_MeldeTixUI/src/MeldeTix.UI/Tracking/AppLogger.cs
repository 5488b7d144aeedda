using System.Globalization;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// The app's own log. Every line goes to a day file in <see cref="AppPaths.LogFolder"/> and the
/// most recent lines stay in memory, so a crash or bug report can take them along
/// (<see cref="CrashReporter"/> redacts them first).
/// </summary>
public static class AppLogger
{
    private const int RecentCapacity = 500;

    private static readonly object Lock = new();
    private static readonly Queue<string> Recent = new();

    public static void Log(string message)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {message}";
        lock (Lock)
        {
            Recent.Enqueue(line);
            while (Recent.Count > RecentCapacity)
                Recent.Dequeue();

            // Before AppBootstrap.Initialize there is no app name and so no log folder: memory only.
            if (!AppInfo.IsInitialized)
                return;
            try
            {
                Directory.CreateDirectory(AppPaths.LogFolder);
                File.AppendAllText(Path.Combine(AppPaths.LogFolder, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // a log that cannot be written must never take the app down
            }
        }
    }

    /// <summary>The most recent lines, oldest first.</summary>
    public static List<string> GetRecentLogs()
    {
        lock (Lock)
        {
            return [.. Recent];
        }
    }
}
