namespace MeldeTix.Licensing;

/// <summary>An app on the licence, named by the server when this app is not on it.</summary>
public class LicensedApp
{
    public string? ProductName { get; set; }
}
