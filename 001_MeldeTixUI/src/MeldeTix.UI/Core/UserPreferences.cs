using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

// Metadata for preference UI generation.
[AttributeUsage(AttributeTargets.Property)]
public class PreferenceAttribute(string title, string description) : Attribute
{
    public string Title { get; } = title;
    public string Description { get; } = description;
    public string Group { get; set; } = "";                // group identifier; "" for ungrouped properties
    public string GroupDescription { get; set; } = "";     // description of the group (set on first property in group)
    public int Order { get; set; }                         // lower numbers appear first within a group
    /// <summary>
    /// With the default Max of 100, an int property's range is 0 to 100 unless the attribute sets
    /// both, as AutoSaveChangeCount does with 1 to 500.
    /// </summary>
    public int Min { get; set; }
    public int Max { get; set; } = 100;                      // only used when the property is a NumberBox (int)
    public int Step { get; set; } = 1;                     // only used when the property is a NumberBox
    public bool HideWhenBeta { get; set; }                 // replaced in beta by a fixed beta-color version
    public bool RequiresProjectManager { get; set; }       // only shown while a project is loaded
}

public class UserPreferences
{
    [Preference("Engine",
        "Automatic picks the fastest option for your machine and measures it while you work",
        Group = "Rendering", GroupDescription = "Which hardware draws the canvas",
        Order = 0)]
    [JsonPropertyName("renderEngine"), JsonConverter(typeof(JsonStringEnumConverter))]
    // Raised on every actual change: choosing an engine has to take effect
    // while the app is running.
    public RenderEngineMode RenderEngine
    {
        get => _renderEngine;
        set
        {
            // Assigning the current value raises nothing. The event is static, so a change on any
            // instance reaches every listener, including a change made while the preferences file
            // is being deserialized.
            if (_renderEngine == value)
                return;
            _renderEngine = value;
            RenderEngineChanged?.Invoke();
        }
    }

    /// <summary>
    /// No initializer, so a fresh instance starts at the enum's zero value.
    /// </summary>
    private RenderEngineMode _renderEngine;
    public static event Action? RenderEngineChanged;

    /// <summary>
    /// Order -1 places this ahead of the order-0 entries in the same group.
    /// </summary>
    [Preference("Theme",
        "Choose between dark, light, or system theme",
        Group = "Appearance", GroupDescription = "App look and feel",
        Order = -1, HideWhenBeta = true)]
    [JsonPropertyName("themeMode"), JsonConverter(typeof(JsonStringEnumConverter))]
    public ThemeMode ThemeMode { get; set; } = ThemeMode.Dark;

    [Preference("Confirm on exit",
        "Ask for confirmation before closing the app",
        Group = "General", GroupDescription = "Basic application settings",
        Order = 0)]
    [JsonPropertyName("confirmExit")]
    public bool ConfirmExit { get; set; } = true;

    [Preference("Auto-save on close",
        "Automatically save when closing the app",
        Group = "Saving", GroupDescription = "How and when your project is saved",
        Order = 2, RequiresProjectManager = true)]
    [JsonPropertyName("autoSaveOnClose")]
    public bool AutoSaveOnClose { get; set; }

    [Preference("Auto-save while editing",
        "Save the project automatically while you work",
        Group = "Saving", GroupDescription = "How and when your project is saved",
        Order = 0, RequiresProjectManager = true)]
    [JsonPropertyName("autoSaveOnChange")]
    public bool AutoSaveOnChange { get; set; }

    [Preference("Save after this many changes",
        "The project auto-saves once you reach this many edits (e.g. 25)",
        Group = "Saving", GroupDescription = "How and when your project is saved",
        Order = 1, RequiresProjectManager = true, Min = 1, Max = 500)]
    [JsonPropertyName("autoSaveChangeCount")]
    public int AutoSaveChangeCount { get; set; } = 25;

    /// <summary>
    /// No [Preference] attribute, so this is stored in the file but carries no settings-page
    /// metadata; the same holds for the other bare properties.
    /// </summary>
    [JsonPropertyName("showShortcutToast")]
    public bool ShowShortcutToast { get; set; } = true;

    [Preference("Remember panel sizes",
        "Restore resized panel heights when the app restarts",
        Group = "General", GroupDescription = "Basic application settings",
        Order = 1)]
    [JsonPropertyName("rememberPanelSizes")]
    public bool RememberPanelSizes { get; set; } = true;

    [Preference("Remember window positions",
        "Open windows at their last position and size when the app restarts",
        Group = "General", GroupDescription = "Basic application settings",
        Order = 2)]
    [JsonPropertyName("rememberWindowPositions")]
    public bool RememberWindowPositions { get; set; } = true;

    [Preference("Remember table layout",
        "Restore hidden columns, sort order, and grouping when the app restarts",
        Group = "General", GroupDescription = "Basic application settings",
        Order = 3)]
    [JsonPropertyName("rememberTableLayout")]
    public bool RememberTableLayout { get; set; } = true;

    [JsonPropertyName("groupFixturesByType")]
    public bool GroupFixturesByType { get; set; } = true;

    [JsonPropertyName("showAgentSuggestions")]
    public bool ShowAgentSuggestions { get; set; } = true;

    /// <summary>
    /// Backing field for DefaultCanvasUnit. Its initial value is what the setter compares against
    /// the first time.
    /// </summary>
    private string _defaultCanvasUnit = "Millimeters";

    [Preference("Send crash reports automatically",
        "Send a report with recent log lines when the app crashes or an update fails",
        Group = "Privacy", GroupDescription = "What the app sends to MeldeTix",
        Order = 10)]
    // A real preference so it shows on the settings page with a toggle, but stored
    // where the crash reporter reads it rather than in the preferences file.
    [JsonIgnore]
    public bool SendCrashReportsAutomatically
    {
        // Because of JsonIgnore the preferences file never holds this value. It lives in
        // CrashReporter's static state, so every instance reads and writes the same flag.
        get => CrashReporter.AutomaticReportsEnabled;
        set => CrashReporter.AutomaticReportsEnabled = value;
    }

    // Training-data consent: null until the user has answered.
    [JsonPropertyName("shareTrainingData")]
    public bool? ShareTrainingData { get; set; }

    // Unit used for canvas dimensions; listeners are told on every actual change.
    [JsonPropertyName("defaultCanvasUnit")]
    public string DefaultCanvasUnit
    {
        get => _defaultCanvasUnit;
        set
        {
            // Ordinal comparison, so "mm" to "MM" counts as a change and raises the event.
            if (string.Equals(_defaultCanvasUnit, value, StringComparison.Ordinal))
                return;
            _defaultCanvasUnit = value;
            DefaultCanvasUnitChanged?.Invoke();
        }
    }

    [JsonPropertyName("dimensionDecimals")]
    public int? DimensionDecimals { get; set; }
    public static event Action? DefaultCanvasUnitChanged;

    // A typed, startup-safe read: a malformed value yields the default instead of
    // throwing inside a constructor.
    public T? Get<T>(string key) => Get<T?>(key, default);

    /// <summary>
    /// A missing key, a value that fails to deserialize as T, or any other throw all return
    /// defaultValue. For example, a stored "abc" read as int gives the default.
    /// </summary>
    public T Get<T>(string key, T defaultValue)
    {
        if (!State.TryGetValue(key, out JsonElement element))
            return defaultValue;
        try
        {
            T? value = JsonSerializer.Deserialize<T>(element);
            // A stored JSON null also falls back to defaultValue instead of returning null.
            return value ?? defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// Overwrites any existing key. The value is serialized at call time, so later changes to the
    /// passed object are not seen in State.
    /// </summary>
    public void Set<T>(string key, T value)
        => State[key] = JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Returns false when the key was not present.
    /// </summary>
    public bool Remove(string key) => State.Remove(key);

    public bool Has(string key) => State.ContainsKey(key);

    // Keys absent from a persisted file are deserialized leniently, which is what keeps
    // older preferences files loadable as new keys are added.
    [JsonPropertyName("state")]
    public Dictionary<string, JsonElement> State { get; set; } = [];
}
