using MeldeTix.Installer.Models;

namespace MeldeTix.Installer.ViewModels;

/// <summary>A line in the version picker: the version, the text to show for it, and whether you can pick it.</summary>
public sealed record VersionChoice(VersionInfo Info, string Label, bool IsEnabled = true);
