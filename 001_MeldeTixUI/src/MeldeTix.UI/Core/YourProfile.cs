using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>
/// Your own identity: your name and your logo. One per mac — not per workgroup — so it lives under
/// AppPaths.SharedFolder, not in any workgroup folder. Default: no name and no logo.
/// </summary>
public static class YourProfile
{
    /// <summary>
    /// LogoPath returns the first existing file in this order.
    /// </summary>
    private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".svg"];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed record Data([property: JsonPropertyName("name")] string? Name);

    private static string Folder => Path.Combine(AppPaths.SharedFolder, "You");

    /// <summary>Fires when the name or the logo changes.</summary>
    public static event Action? Changed;

    public static string? Name
    {
        get
        {
            try
            {
                var path = Path.Combine(Folder, "you.json");
                var name = File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json)?.Name : null;
                // A blank stored name reads as null, and a set one comes back trimmed.
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
            catch (Exception e)
            {
                AppLogger.Log("[You] reading your name failed: " + e.Message);
                return null;
            }
        }
    }

    /// <summary>The logo file on disk (any of the accepted formats), or null for the default.</summary>
    public static string? LogoPath => Extensions.Select(e => Path.Combine(Folder, "logo" + e)).FirstOrDefault(File.Exists);

    public static void SetName(string? name)
    {
        // Compared after trimming, with null and blank treated alike. An unchanged name writes
        // nothing and fires no event.
        if ((Name ?? string.Empty) == (name?.Trim() ?? string.Empty)) return;
        Directory.CreateDirectory(Folder);
        // A blank name is stored as null.
        File.WriteAllText(Path.Combine(Folder, "you.json"), JsonSerializer.Serialize(new Data(string.IsNullOrWhiteSpace(name) ? null : name.Trim()), Json));
        Changed?.Invoke();
    }

    /// <summary>Set (copies the file in) or remove (null) the logo; logos in the other formats are deleted.</summary>
    public static void SetLogo(string? sourcePath)
    {
        Directory.CreateDirectory(Folder);
        // A null or empty source means remove. The extension is lower-cased, so "Me.PNG" becomes
        // logo.png.
        var ext = string.IsNullOrEmpty(sourcePath) ? null : Path.GetExtension(sourcePath).ToLowerInvariant();
        var target = ext == null ? null : Path.Combine(Folder, "logo" + ext);
        // Skipped when the source already is the target file, since copying a file onto itself
        // would fail.
        if (target != null && !string.Equals(Path.GetFullPath(sourcePath!), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            File.Copy(sourcePath!, target, true);
        // Every other format's logo is deleted, so at most one logo file remains. With no target,
        // all of them go.
        foreach (var p in Extensions.Select(e => Path.Combine(Folder, "logo" + e)).Where(p => p != target))
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception e) { AppLogger.Log("[You] removing an old logo failed: " + e.Message); }
        // Fires even when nothing on disk changed.
        Changed?.Invoke();
    }
}
