using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>
/// MeldeTix's own saved data (<see cref="AppData"/>), kept in a
/// preferences file in the app's own folder.
/// </summary>
internal static class AppDataStore
{
    /// <summary>
    /// This is never null: Load replaces it with defaults on any failure.
    /// </summary>
    private static AppData _data = new();

    internal static AppData Data => _data;

    private const string PreferencesFileName = "user_preferences.fpdata";
    private static string PreferencesFile => Path.Combine(AppPaths.AppFolder, PreferencesFileName);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    internal static void Load()
    {
#pragma warning disable CA1031 // empty/corrupt store -> start fresh, never block startup
        try
        {
            if (!File.Exists(PreferencesFile))
            {
                _data = new AppData();
                return;
            }
            var json = File.ReadAllText(PreferencesFile);
            // A file holding JSON null deserializes to null and is replaced with defaults.
            _data = JsonSerializer.Deserialize<AppData>(json, JsonOptions) ?? new AppData();
        }
        catch
        {
            _data = new AppData();
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Replaces this store's <see cref="UserPreferences"/> with the ones read
    /// from another preferences file. The source's <c>onboarding.done.*</c>
    /// keys are dropped and this store's own ones are kept.
    /// </summary>
    internal static bool CopyPreferencesFrom(string otherPreferencesFile)
    {
#pragma warning disable CA1031
        try
        {
            var other = JsonSerializer.Deserialize<AppData>(
                File.ReadAllText(otherPreferencesFile), JsonOptions);
            if (other is null)
            {
                return false;
            }

            // The local onboarding entries are copied to a list before _data.Preferences is
            // replaced.
            var keptOnboarding = _data.Preferences.State
                .Where(kv => kv.Key.StartsWith("onboarding.done.", StringComparison.Ordinal))
                .ToList();

            var preferences = other.Preferences;
            // ToList lets keys be removed from the dictionary while looping.
            foreach (var key in preferences.State.Keys
                         .Where(k => k.StartsWith("onboarding.done.", StringComparison.Ordinal))
                         .ToList())
            {
                preferences.State.Remove(key);
            }

            foreach (var kv in keptOnboarding)
            {
                preferences.State[kv.Key] = kv.Value;
            }

            // This replaces the preferences in memory only. They reach disk on the next Save().
            _data.Preferences = preferences;
            return true;
        }
        catch
        {
            // On any failure _data is left unchanged, since it is only assigned just above.
            return false;
        }
#pragma warning restore CA1031
    }

    internal static void Save()
    {
#pragma warning disable CA1031 // best-effort save; a failed write must not break the app
        try
        {
            // This creates the app folder if it is missing and does nothing if it exists.
            Directory.CreateDirectory(AppPaths.AppFolder);
            var json = JsonSerializer.Serialize(_data, JsonOptions);
            AtomicFile.WriteAllText(PreferencesFile, json);
        }
        catch
        {
            // Non-critical.
        }
#pragma warning restore CA1031
    }
}

/// <summary>
/// Everything in the preferences file: the settings, the window positions per
/// monitor arrangement (<see cref="ScreenFingerprint"/>) and the last update check.
/// </summary>
internal class AppData
{
    [JsonPropertyName("preferences")]
    public UserPreferences Preferences { get; set; } = new();

    /// <summary>
    /// The outer key is a monitor arrangement. Each arrangement keeps its own window settings.
    /// </summary>
    [JsonPropertyName("windowSetups")]
    public Dictionary<string, Dictionary<string, WindowSettings>> WindowSetups { get; set; } = new();

    [JsonPropertyName("updateCheck")]
    public MeldeTix.UI.Core.Updates.UpdateCheckCache? UpdateCheck { get; set; }
}
