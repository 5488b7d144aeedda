using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Input;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Theme;

/// <summary>One toast as the notifications list shows it.</summary>
public class ToastHistoryEntry
{
    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("content")]
    public string? Content { get; init; }

    [JsonPropertyName("variant"), JsonConverter(typeof(JsonStringEnumConverter))]
    public Notification Variant { get; init; }

    [JsonPropertyName("time")]
    public DateTime Time { get; init; }

    [JsonPropertyName("actionLabel")]
    public string? ActionLabel { get; init; }

    /// <summary>Key in <see cref="ToastActionRegistry"/>: the action that still works after a restart.</summary>
    [JsonPropertyName("actionKey")]
    public string? ActionKey { get; init; }

    /// <summary>The action of this session; not saved.</summary>
    [JsonIgnore]
    public ICommand? ActionCommand { get; init; }

    [JsonIgnore]
    public bool HasActiveAction => ActionCommand != null || ToastActionRegistry.Resolve(ActionKey) != null;

    [JsonIgnore]
    public string ContentLine => Content?.Split('\n', 2)[0].Trim() ?? "";

    [JsonIgnore]
    public string TimeText => Time.Date == DateTime.Today
        ? Time.ToString("HH:mm", CultureInfo.CurrentCulture)
        : Time.ToString("d MMM", CultureInfo.CurrentCulture);
}

/// <summary>
/// The toasts of this and earlier sessions, newest first, kept in the app folder
/// (<c>notifications.fpdata</c>) so a message shown while nobody looked is not lost.
/// </summary>
public static class ToastHistory
{
    private const int MaxEntries = 100;
    private const string FileName = "notifications.fpdata";

    private static readonly object Lock = new();
    private static List<ToastHistoryEntry>? s_entries;

    public static event EventHandler? Changed;

    public static IReadOnlyList<ToastHistoryEntry> Recent
    {
        get
        {
            lock (Lock)
            {
                return [.. Entries];
            }
        }
    }

    internal static void Add(ToastHistoryEntry entry)
    {
        lock (Lock)
        {
            Entries.Insert(0, entry);
            if (Entries.Count > MaxEntries)
                Entries.RemoveRange(MaxEntries, Entries.Count - MaxEntries);
            Save();
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Clear()
    {
        lock (Lock)
        {
            Entries.Clear();
            Save();
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Remove(ToastHistoryEntry entry)
    {
        lock (Lock)
        {
            if (!Entries.Remove(entry))
                return;
            Save();
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    // Before AppBootstrap.Initialize there is no app folder: the history then lives in memory only.
    private static string? FilePath => AppInfo.IsInitialized ? Path.Combine(AppPaths.AppFolder, FileName) : null;

    private static List<ToastHistoryEntry> Entries => s_entries ??= Load();

    private static List<ToastHistoryEntry> Load() =>
        FilePath is { } path ? new JsonStore<List<ToastHistoryEntry>>(path).Load() : [];

    private static void Save()
    {
        if (FilePath is { } path)
            new JsonStore<List<ToastHistoryEntry>>(path).Save(s_entries!);
    }
}

/// <summary>
/// Actions a toast in the history can run by key; a key, unlike a command, still means
/// something after a restart. Apps register their keys at startup.
/// </summary>
public static class ToastActionRegistry
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Action> s_actions = new();

    public static void Register(string key, Action action) => s_actions[key] = action;

    public static Action? Resolve(string? key)
        => key != null && s_actions.TryGetValue(key, out var action) ? action : null;
}
