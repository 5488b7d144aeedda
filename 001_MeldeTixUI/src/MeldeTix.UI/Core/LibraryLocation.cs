using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Core;

/// <summary>What is taken along into a workgroup that is joined or created.</summary>
[Flags]
public enum WorkgroupParts { None = 0, Libraries = 1, Inventory = 2, Companies = 4, Agent = 8 }

/// <summary>
/// Where the libraries live, for every app on this computer: this computer's own
/// workgroup folder, or a workgroup folder the team shares on a server.
///
/// A workgroup folder holds its settings file, a Libraries folder with a folder
/// per kind of item, and its Inventory and Agent folders.
/// </summary>
public static class LibraryLocation
{
    private const string InfoFileName = "workgroup.json";
    private const string LibrariesFolderName = "Libraries";
    private const string InventoryFolderName = "Inventory";
    private const string AgentFolderName = "Agent";

    /// <summary>Where a new workgroup goes inside a folder that is not empty.</summary>
    private const string NewFolderName = "MeldeTix Workgroup";

    /// <summary>The kinds that travel with the companies rather than with the libraries.</summary>
    private static readonly string[] CompanyKinds = [CompanyService.Kind, WorkgroupLogos.Kind];

    private static readonly object Gate = new();
    private static SharingSettings? _settings;
    private static string? _settingsPath;

    /// <summary>Raised after the libraries moved to another folder.</summary>
    public static event Action? Changed;

    private static string SettingsPath => Path.Combine(AppPaths.SharedFolder, "sharing.json");

    /// <summary>This computer's choice, read once per shared folder.</summary>
    public static SharingSettings Settings
    {
        get
        {
            lock (Gate)
            {
                if (_settings is null || _settingsPath != SettingsPath)
                {
                    _settingsPath = SettingsPath;
                    _settings = new JsonStore<SharingSettings>(_settingsPath).Load();
                }
                return _settings;
            }
        }
    }

    private static void Save() => new JsonStore<SharingSettings>(SettingsPath).Save(Settings);

    /// <summary>Who is working here: the name locks, saves and backups carry.</summary>
    public static string CurrentUser => UserIdentity.Name;

    /// <summary>Whether somebody has chosen where the libraries live.</summary>
    public static bool IsConfigured => Settings.Mode != LibraryMode.NotChosen;

    public static bool IsWorkgroup =>
        Settings.Mode == LibraryMode.Workgroup && !string.IsNullOrEmpty(Settings.WorkgroupPath);

    /// <summary>The workgroup folder in use: a shared one, or this computer's own.</summary>
    public static string WorkgroupFolder => IsWorkgroup ? Settings.WorkgroupPath! : AppPaths.LocalWorkgroupFolder;

    /// <summary>A shared workgroup whose folder cannot be reached right now.</summary>
    public static bool IsOffline => IsWorkgroup && !Directory.Exists(WorkgroupFolder);

    /// <summary>The shared workgroup's settings, or null on this computer.</summary>
    public static WorkgroupInfo? Workgroup => IsWorkgroup ? ReadWorkgroupInfo(WorkgroupFolder) : null;

    /// <summary>The folder every library kind has its folder in.</summary>
    public static string Root => Path.Combine(WorkgroupFolder, LibrariesFolderName);

    public static string StoreFolder(string kind) => Path.Combine(Root, kind);

    /// <summary>A file the stores keep for themselves (locks, who saved): anything
    /// under a dot-name. Not backed up and not replaced by a restore.</summary>
    public static bool IsHidden(string root, string path) =>
        Path.GetRelativePath(root, path).Split('/', '\\').Any(part => part.StartsWith('.'));

    /// <summary>Eight hex characters, the same for the same text.</summary>
    public static string ShortHash(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8];

    /// <summary>This computer first, then every workgroup it was pointed at.</summary>
    public static IReadOnlyList<WorkgroupEntry> Workgroups
    {
        get
        {
            var active = IsWorkgroup ? WorkgroupFolder : null;
            var list = new List<WorkgroupEntry> { new(null, "This computer", active is null) };
            list.AddRange(Settings.Workgroups.Select(w => new WorkgroupEntry(w.Path, w.Name, SamePath(w.Path, active))));
            return list;
        }
    }

    /// <summary>The workgroup in the folder, or in the folder a new one would have
    /// been put in there; null when there is none.</summary>
    public static string? ResolveWorkgroupFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        foreach (var candidate in new[] { folder, Path.Combine(folder, NewFolderName) })
            if (File.Exists(Path.Combine(candidate, InfoFileName)))
                return Path.GetFullPath(candidate);
        return null;
    }

    public static WorkgroupInfo? ReadWorkgroupInfo(string folder)
    {
        try
        {
            return JsonSerializer.Deserialize<WorkgroupInfo>(File.ReadAllText(Path.Combine(folder, InfoFileName)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLogger.Log($"[Workgroup] reading {folder} failed: {e.Message}");
            return null;
        }
    }

    /// <summary>How many items the folder holds, leaving out what the stores keep for themselves.</summary>
    public static int CountItems(string folder)
    {
        try
        {
            return !Directory.Exists(folder) ? 0
                : Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Count(f => !IsHidden(folder, f) && !ItemStore.IsSidecar(f));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Keeps where the libraries are now, and counts that as chosen.</summary>
    public static void ConfirmThisComputer()
    {
        if (IsConfigured) return;
        Settings.Mode = LibraryMode.ThisComputer;
        Save();
    }

    /// <summary>Points every store at the workgroup in <paramref name="path"/>, or at
    /// this computer for null. Nothing is copied.</summary>
    public static void SwitchTo(string? path)
    {
        lock (Gate)
        {
            Settings.Mode = path is null ? LibraryMode.ThisComputer : LibraryMode.Workgroup;
            Settings.WorkgroupPath = path;
            Save();
        }
        AppLogger.Log($"[Workgroup] libraries now in {WorkgroupFolder}");
        ItemStore.RebindAll();
        Changed?.Invoke();
    }

    /// <summary>Joins the workgroup in the folder, takes the parts along from the
    /// workgroup folder <paramref name="from"/>, and switches to it.</summary>
    public static WorkgroupInfo JoinWorkgroup(string folder, WorkgroupParts parts, string from)
    {
        var target = ResolveWorkgroupFolder(folder)
            ?? throw new InvalidOperationException("This folder is not a MeldeTix workgroup.");
        var info = ReadWorkgroupInfo(target)
            ?? throw new InvalidDataException("The workgroup's settings can't be read.");
        TakeAlong(from, target, parts);
        Remember(target, info.Name);
        SwitchTo(target);
        return info;
    }

    /// <summary>Starts a workgroup in the folder (or in a folder of its own there when
    /// it is not empty), takes the parts along and switches to it.</summary>
    public static void CreateWorkgroup(string folder, string name, WorkgroupParts parts, string from)
    {
        if (ResolveWorkgroupFolder(folder) != null)
            throw new InvalidOperationException("This folder already has a workgroup: join it instead.");
        var target = Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()
            ? Path.Combine(folder, NewFolderName)
            : folder;
        Directory.CreateDirectory(Path.Combine(target, LibrariesFolderName));
        var info = new WorkgroupInfo { Name = name.Trim(), CreatedBy = CurrentUser, CreatedAt = DateTime.UtcNow };
        File.WriteAllText(Path.Combine(target, InfoFileName), JsonSerializer.Serialize(info, JsonOptions.Pretty));
        TakeAlong(from, target, parts);
        Remember(target, info.Name);
        SwitchTo(Path.GetFullPath(target));
    }

    /// <summary>Takes the workgroup off this computer's list; the folder stays. When it
    /// was in use, this computer's own libraries are used again.</summary>
    public static void Forget(string path)
    {
        var active = IsWorkgroup && SamePath(WorkgroupFolder, path);
        lock (Gate)
        {
            Settings.Workgroups.RemoveAll(w => SamePath(w.Path, path));
            Save();
        }
        if (active) SwitchTo(null);
    }

    private static void Remember(string path, string name)
    {
        path = Path.GetFullPath(path);
        lock (Gate)
        {
            Settings.Workgroups.RemoveAll(w => SamePath(w.Path, path));
            Settings.Workgroups.Add(new KnownWorkgroup { Path = path, Name = name });
            Save();
        }
    }

    /// <summary>Copies the parts from one workgroup folder to another; what the
    /// target already has is kept.</summary>
    private static void TakeAlong(string from, string to, WorkgroupParts parts)
    {
        if (SamePath(from, to)) return;
        var fromLibraries = Path.Combine(from, LibrariesFolderName);
        var toLibraries = Path.Combine(to, LibrariesFolderName);
        if (parts.HasFlag(WorkgroupParts.Libraries) && Directory.Exists(fromLibraries))
            foreach (var kind in Directory.EnumerateDirectories(fromLibraries).Select(Path.GetFileName))
                if (!CompanyKinds.Contains(kind, StringComparer.OrdinalIgnoreCase))
                    CopyMissing(Path.Combine(fromLibraries, kind!), Path.Combine(toLibraries, kind!));
        if (parts.HasFlag(WorkgroupParts.Companies))
            foreach (var kind in CompanyKinds)
                CopyMissing(Path.Combine(fromLibraries, kind), Path.Combine(toLibraries, kind));
        if (parts.HasFlag(WorkgroupParts.Inventory))
            CopyMissing(Path.Combine(from, InventoryFolderName), Path.Combine(to, InventoryFolderName));
        if (parts.HasFlag(WorkgroupParts.Agent))
            CopyMissing(AgentFolderOf(from), AgentFolderOf(to));
    }

    /// <summary>This computer keeps its agent beside its workgroup folder, a shared workgroup inside it.</summary>
    private static string AgentFolderOf(string workgroup) =>
        SamePath(workgroup, AppPaths.LocalWorkgroupFolder) ? AppPaths.AgentFolder : Path.Combine(workgroup, AgentFolderName);

    private static void CopyMissing(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            if (IsHidden(from, file) || ItemStore.IsSidecar(file)) continue;
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    private static bool SamePath(string? a, string? b) =>
        a is not null && b is not null &&
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
}
