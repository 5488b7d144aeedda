using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>
/// Explicit JSON names keep the file format fixed when properties are renamed.
/// </summary>
public sealed class SharingSettings
{
    /// <summary>
    /// Saved as a number, so LibraryMode members may only be added at the end.
    /// </summary>
    [JsonPropertyName("mode")]
    public LibraryMode Mode { get; set; }

    [JsonPropertyName("workgroupPath")]
    public string? WorkgroupPath { get; set; }

    [JsonPropertyName("backupPath")]
    public string? BackupPath { get; set; }

    /// <summary>The workgroups this computer has been pointed at.</summary>
    [JsonPropertyName("workgroups")]
    public List<KnownWorkgroup> Workgroups { get; set; } = [];
}

public sealed class KnownWorkgroup
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

/// <summary>One workgroup the link menu can point at (<c>Path</c> null = This computer);
/// IsActive marks the current link.</summary>
public sealed record WorkgroupEntry(string? Path, string Name, bool IsActive)
{
    /// <summary>
    /// A null path means this computer; any other value names a workgroup folder.
    /// </summary>
    public bool IsThisComputer => Path is null;
}

/// <summary>A workgroup's settings-file fields that touch the UI: its human title, who created it
/// and when.</summary>
public sealed class WorkgroupInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = string.Empty;

    /// <summary>
    /// A file without "createdAt" keeps this initializer, so it reads as the time it was loaded.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A soft advisory lock on one item being edited: who holds it, from which app, and since
/// when.</summary>
public sealed record ItemEditLock(string User, string App, DateTime SinceUtc);

/// <summary>An item whose copies disagree: which item it is, who last saved it and when, and
/// whether both versions can be kept.</summary>
public sealed record ItemConflict(string Kind,
                                  string Id,
                                  string DisplayName,
                                  string SavedBy,
                                  DateTime SavedAtUtc,
                                  bool CanKeepBoth);

/// <summary>
/// Derives from InvalidOperationException, so existing catches for that type also catch this.
/// </summary>
public sealed class LibraryOfflineException : InvalidOperationException
{
    public LibraryOfflineException()
        : base("The workgroup library is offline. Changes can't be saved until it's back.")
    {
    }
}

/// <summary>Where the libraries live; saved as a number, so members are only ever added at the end.</summary>
public enum LibraryMode { NotChosen, ThisComputer, Workgroup }

/// <summary>What somebody who saved over another's change chose to do about it.</summary>
public enum ItemConflictChoice { KeepMine, KeepBoth, Cancel }
