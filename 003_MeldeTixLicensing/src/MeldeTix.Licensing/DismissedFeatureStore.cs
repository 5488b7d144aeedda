using MeldeTix.UI.Core;
using System.Diagnostics.CodeAnalysis;

namespace MeldeTix.Licensing;

/// <summary>
/// Local memory of features the user has dismissed from the app.
/// </summary>
internal static class DismissedFeatureStore
{
    private const string DismissedFeaturesKey = "DismissedFeatures";

    /// <summary>
    /// Returns whether the user has dismissed the feature.
    /// </summary>
    public static bool IsDismissed(string featureProductId)
    {
        // A null or empty id never counts as dismissed.
        if (string.IsNullOrEmpty(featureProductId)) return false;
        return Array.Exists(
            Load(),
            (string id) => IdComparer.EqualsOrdinal(id, featureProductId));
    }

    /// <summary>
    /// Records a dismissal.
    /// </summary>
    public static void Dismiss(string featureProductId)
    {
        if (string.IsNullOrEmpty(featureProductId)) return;

        var current = Load();
        // The match ignores case, so "Foo" and "foo" are stored once. An id already present causes
        // no write.
        if (
            Array.Exists(
                current,
                (string id) =>
                    IdComparer.EqualsOrdinal(id, featureProductId)))
            return;

        // Appends the id last, so two stored ids become three with the new one at the end.
        var updated = new string[current.Length + 1];
        current.CopyTo(updated, 0);
        updated[updated.Length - 1] = featureProductId;
        Save(updated);
    }

    /// <summary>
    /// Removes a feature from the memory of dismissed features.
    /// </summary>
    public static void Restore(string featureProductId)
    {
        if (string.IsNullOrEmpty(featureProductId)) return;

        var current = Load();
        var updated = Array.FindAll(
            current,
            (string id) =>
                !IdComparer.EqualsOrdinal(id, featureProductId));
        // Nothing matched, so nothing was removed and the write is skipped.
        if (updated.Length == current.Length) return;

        Save(updated);
    }

    /// <summary>
    /// Gets all dismissed features, dropping those the license now includes.
    /// </summary>
    public static string[] GetAll()
    {
        // Ids the license now includes are dropped from storage for good. They are written back
        // only when at least one was removed.
        var current = Load();
        var pruned = Array.FindAll(
            current,
            (string id) => !LicenseService.HasFeature(id));
        if (pruned.Length != current.Length) Save(pruned);
        return pruned;
    }

    private static string[] Load() =>
        PreferencesService.Preferences.Get(DismissedFeaturesKey, Array.Empty<string>());

    private static void Save(string[] value)
    {
        PreferencesService.Preferences.Set(DismissedFeaturesKey, value);
        // Set only changes the in-memory value; Save persists it.
        PreferencesService.Save();
    }
}
