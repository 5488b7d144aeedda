using System;

namespace MeldeTix.UI.Core;

/// <summary>One backup file, as read back from its name and its sidecar.</summary>
public sealed record BackupEntry(
    BackupKind Kind,
    string Name,
    string FilePath,
    DateTime CreatedUtc,
    string By,
    string? SourcePath,
    string? Reason);

/// <summary>What a backup holds.</summary>
public enum BackupKind { Project, Libraries }
