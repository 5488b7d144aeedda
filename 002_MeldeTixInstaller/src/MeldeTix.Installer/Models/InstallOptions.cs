namespace MeldeTix.Installer.Models;

/// <summary>How one product is installed: its folder, a desktop shortcut, and whether it opens afterwards.</summary>
public class InstallOptions
{
    public string? InstallPath { get; set; }
    public bool CreateDesktopShortcut { get; set; }
    public bool LaunchAfterInstall { get; set; }
}
