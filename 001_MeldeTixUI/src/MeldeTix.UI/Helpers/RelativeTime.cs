/*
 * Format measures the timestamp's age against the current UTC time and picks a minutes, hours,
 * "yesterday" or days phrase, then switches to a local date string at 30 days.
 */
namespace MeldeTix.UI.Helpers;

/// <summary>Formats UTC timestamps as "x min ago" / "yesterday" / a short date.</summary>
public static class RelativeTime
{
    public static string Format(DateTime at, string dateFallbackFormat = "yyyy-MM-dd")
    {
        // ToUniversalTime treats Unspecified values as local, and a future time gives a negative
        // age, which reports as "just now".
        var utc = at.Kind == DateTimeKind.Utc ? at : at.ToUniversalTime();
        var diff = DateTime.UtcNow - utc;
        if (diff.TotalMinutes < 1) return "just now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} min ago";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} h ago";
        if (diff.TotalDays < 2) return "yesterday";
        if (diff.TotalDays < 30) return $"{(int)diff.TotalDays} days ago";
        var local = at.Kind == DateTimeKind.Utc ? at.ToLocalTime() : at;
        return local.ToString(dateFallbackFormat, System.Globalization.CultureInfo.InvariantCulture);
    }
}
