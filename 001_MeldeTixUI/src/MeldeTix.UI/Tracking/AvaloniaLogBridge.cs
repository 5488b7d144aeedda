using System.Text;
using Avalonia.Logging;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// Sends Avalonia's own warnings and errors (failed bindings, layout, rendering) to the app log,
/// so they travel with a bug report instead of disappearing into a debugger console.
/// </summary>
public static class AvaloniaLogBridge
{
    public static void Install() => Logger.Sink = new Sink();

    private sealed class Sink : ILogSink
    {
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
            => Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate,
            params object?[] propertyValues)
        {
            if (IsEnabled(level, area))
                AppLogger.Log($"[Avalonia] {level} {area}: {Format(messageTemplate, propertyValues)}"
                              + (source is null ? "" : $" ({source.GetType().Name})"));
        }

        // Fills "{Name}" placeholders in order with the given values.
        private static string Format(string template, object?[] values)
        {
            var sb = new StringBuilder();
            var next = 0;
            for (var i = 0; i < template.Length; i++)
            {
                var end = template[i] == '{' ? template.IndexOf('}', i) : -1;
                if (end > i && next < values.Length)
                {
                    sb.Append(values[next++]);
                    i = end;
                }
                else
                {
                    sb.Append(template[i]);
                }
            }
            return sb.ToString();
        }
    }
}
