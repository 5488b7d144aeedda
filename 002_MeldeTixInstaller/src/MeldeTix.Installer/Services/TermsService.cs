using MeldeTix.UI.Core;

namespace MeldeTix.Installer.Services;

/// <summary>
/// The catalogue's current terms of service: the content served with getProducts and the local
/// record of which version this machine has accepted and when.
/// </summary>
public sealed record TermsDocument(string Title, string Version, string Content);

public static class TermsService
{
    private const string AcceptedVersionKey = "terms.acceptedVersion";
    private const string AcceptedAtKey = "terms.acceptedAt";

    /// <summary>When the current terms were accepted, or null if they never have been.</summary>
    public static DateTime? AcceptedAt => PreferencesService.Preferences.Get<DateTime?>(AcceptedAtKey, null);

    /// <summary>True when the user still has to accept the given version.</summary>
    public static bool NeedsAcceptance(string? currentVersion)
    {
        // acceptedAt is the commit point: it is written last, so a torn accept still reads as unaccepted.
        if (!AcceptedAt.HasValue)
            return true;

        var acceptedVersion = PreferencesService.Preferences.Get<string?>(AcceptedVersionKey, null);
        // Once accepted, a null current version never asks again. Otherwise any version different
        // from the stored one asks again.
        return currentVersion != null && currentVersion != acceptedVersion;
    }

    public static void Accept(string? currentVersion)
    {
        // acceptedAt is the commit point of the acceptance. Written last, so a crash mid-accept
        // leaves the install unaccepted rather than a version with no timestamp.
        PreferencesService.Preferences.Set(AcceptedVersionKey, currentVersion ?? "");
        // Stored as UTC, so FormatDate shows the UTC day.
        PreferencesService.Preferences.Set(AcceptedAtKey, DateTime.UtcNow);
        // Neither value persists until Save, which runs after both are set.
        PreferencesService.Save();
    }

    /// <summary>The date-format version id as a day for display (d MMM yyyy).</summary>
    public static string FormatVersion(string version) =>
        DateTime.TryParseExact(version, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
            ? FormatDate(date)
            : version;

    /// <summary>A date (e.g. the acceptedAt stamp) as a day for display (d MMM yyyy), no time.</summary>
    public static string FormatDate(DateTime date) =>
        date.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
