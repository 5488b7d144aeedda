using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace MeldeTix.UI.Core;

/// <summary>
/// Shared serializer options for JSON the app writes: indented, so the files stay human-inspectable.
/// </summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
}

/// <summary>
/// Persists a small JSON document.
///
/// A missing or unreadable file is not an error — Load returns a fresh instance. That is deliberate:
/// the very first launch has nothing to load, and a corrupt settings file should degrade to
/// "defaults" rather than leaving the user with no app at all.
/// </summary>
public sealed class JsonStore<T> where T : new()
{
    private const string Tag = "JsonStore";

    /// <summary>
    /// Case-insensitive matching lets a file whose property names differ only in case still load
    /// into T.
    /// </summary>
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _filePath;

    public JsonStore(string filePath)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    /// <summary>The full path of the backing file.</summary>
    public string FilePath => _filePath;

    /// <summary>
    /// Reads and deserializes the file. Returns a new default <typeparamref name="T"/> when the
    /// file is absent, empty, or cannot be read or parsed (I/O errors, bad JSON, or
    /// "null" root); read and parse failures are logged as a warning.
    /// </summary>
    public T Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return new T();

            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
                return new T();

            // A JSON "null" root deserializes to null and is replaced by a fresh default.
            return JsonSerializer.Deserialize<T>(json, _options) ?? new T();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors fall back to the default. Any other exception
            // reaches the caller.
            PackageLog.Warn(Tag, $"Kon '{_filePath}' niet lezen, val terug op default: {ex.Message}");
            return new T();
        }
    }

    /// <summary>
    /// Serializes <paramref name="data"/> and replaces the file. The parent directory is created
    /// if it does not exist. A write failure is logged, not thrown.
    /// </summary>
    public void Save(T data)
    {
        // Every exception is caught here, so callers, including SaveAsync, never see a failed
        // save.
        try
        {
            EnsureDirectory();
            var json = JsonSerializer.Serialize(data, _options);
            WriteAtomic(json);
        }
        catch (Exception ex)
        {
            PackageLog.Warn(Tag, $"Kon '{_filePath}' niet opslaan: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs a save on the thread pool for callers that must not wait.
    /// </summary>
    public Task SaveAsync(T data) => Task.Run(() => Save(data));

    private void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(_filePath);
        // A bare file name has no directory part, and CreateDirectory throws on an empty path.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    private void WriteAtomic(string json)
    {
        AtomicFile.WriteAllText(_filePath, json);
    }
}

/// <summary>Shared atomic-rename write for the app's own small files: a .tmp sibling + File.Move
/// keeps a crashed write from half-replacing the real one.</summary>
internal static class AtomicFile
{
    /// <summary>Writes the text to path atomically (.tmp sibling, then move into place).</summary>
    internal static void WriteAllText(string path, string contents)
    {
        // The .tmp sits beside the target, so the move is a rename within one folder. A .tmp left
        // by a crash is overwritten by the next write.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, contents);
        Replace(tempPath, path);
    }

    /// <summary>The lines version, for writers that build the file line by line rather than
    /// holding one string.</summary>
    internal static void WriteAllLines(string path, IEnumerable<string> lines, System.Text.Encoding encoding)
    {
        var tempPath = path + ".tmp";
        File.WriteAllLines(tempPath, lines, encoding);
        Replace(tempPath, path);
    }

    private static void Replace(string tmp, string path)
    {
        // Move without overwrite throws when the target exists, so the existing-file case needs
        // the overwrite form.
        if (File.Exists(path))
        {
            File.Move(tmp, path, overwrite: true);
        }
        else
        {
            File.Move(tmp, path);
        }
    }
}
