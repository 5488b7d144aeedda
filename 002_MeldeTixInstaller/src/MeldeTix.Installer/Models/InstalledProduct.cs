namespace MeldeTix.Installer.Models;

/// <summary>One product the installer put on this computer, as kept in installed-products.json.</summary>
public class InstalledProduct
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Version { get; set; } = "";

    /// <summary>The installed executable (inside the app bundle on macOS).</summary>
    public string InstallPath { get; set; } = "";

    public DateTime InstalledAt { get; set; }
}
