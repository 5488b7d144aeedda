using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// The workgroup logo library: the same logos for every mac on the workgroup. It lives in the
/// library store folder, so a logo set up on one mac shows up on every other.
///
/// Files are the truth, identified by GUID filenames (no name-collision or rename-cascade problems).
/// The index is just a name list on top: two entries may both be called "Logo".
/// </summary>
public static class WorkgroupLogos
{
    /// <summary>The LibraryStore kind — where library folders live.</summary>
    public const string Kind = "Logos";

    private const string IndexFile = "logos.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Fires when the set of logos changes — from this mac or when the library location changes.</summary>
    public static event Action? Changed;

    static WorkgroupLogos()
    {
        // Folder is re-read on every access, so a location change changes the logo set too.
        LibraryLocation.Changed += () => Changed?.Invoke();
    }

    private static string Folder => LibraryLocation.StoreFolder(Kind);

    /// <summary>
    /// Explicit JSON names keep the index's property names lower-case on disk.
    /// </summary>
    private sealed record Entry([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("file")] string File);

    private static List<Entry> ReadIndex()
    {
        try
        {
            var path = Path.Combine(Folder, IndexFile);
            // A missing index, or one holding JSON "null", reads as an empty library.
            return File.Exists(path) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), Json) ?? [] : [];
        }
        catch (Exception e)
        {
            AppLogger.Log("[Logos] reading the workgroup logos failed: " + e.Message);
            return [];
        }
    }

    private static void WriteIndex(List<Entry> entries)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, IndexFile), JsonSerializer.Serialize(entries, Json));
    }

    /// <summary>The library's logos, in the order saved; entries whose file has gone are skipped.</summary>
    public static IReadOnlyList<NamedLogo> All =>
        ReadIndex().Select(e => new NamedLogo(e.Id, e.Name, Path.Combine(Folder, e.File))).Where(l => File.Exists(l.Path)).ToList();

    /// <summary>
    /// Re-reads the index and checks the files on each call. Gives null for an unknown id or a
    /// missing file.
    /// </summary>
    public static string? PathOf(string id) => All.FirstOrDefault(l => l.Id == id)?.Path;

    /// <summary>Copies the file into the library (extension kept) and names it.</summary>
    public static NamedLogo Add(string sourcePath, string name)
    {
        // A fresh 32-hex-digit id per add, so library file names never collide, even for the same
        // source.
        var id = Guid.NewGuid().ToString("N");
        // The extension is kept, lower-cased, because LogoImage picks SVG handling by extension.
        var file = id + Path.GetExtension(sourcePath).ToLowerInvariant();
        Directory.CreateDirectory(Folder);
        // The file is copied before the index entry is written, so a listed entry has its file.
        File.Copy(sourcePath, Path.Combine(Folder, file), true);
        var index = ReadIndex();
        // A blank name becomes "Logo". Names need not be unique.
        index.Add(new Entry(id, string.IsNullOrWhiteSpace(name) ? "Logo" : name.Trim(), file));
        WriteIndex(index);
        Changed?.Invoke();
        // index[^1] is the entry just appended, with its trimmed or default name.
        return new NamedLogo(id, index[^1].Name, Path.Combine(Folder, file));
    }

    public static void Rename(string id, string name)
    {
        var index = ReadIndex();
        var i = index.FindIndex(e => e.Id == id);
        // An unknown id or a blank name leaves the index as is, and no event fires.
        if (i < 0 || string.IsNullOrWhiteSpace(name)) return;
        index[i] = index[i] with { Name = name.Trim() };
        WriteIndex(index);
        Changed?.Invoke();
    }

    public static void Remove(string id)
    {
        var index = ReadIndex();
        var entry = index.FirstOrDefault(e => e.Id == id);
        if (entry == null) return;
        try
        {
            // A failed delete is only logged; the entry is still dropped from the index.
            File.Delete(Path.Combine(Folder, entry.File));
        }
        catch (Exception e)
        {
            AppLogger.Log("[Logos] removing a logo file failed: " + e.Message);
        }
        index.Remove(entry);
        WriteIndex(index);
        Changed?.Invoke();
    }
}
