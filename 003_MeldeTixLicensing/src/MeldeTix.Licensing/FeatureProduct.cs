namespace MeldeTix.Licensing;

/// <summary>An add-on of the app, sold as its own product on the licence (see <see cref="LicenseService.HasFeature"/>).</summary>
public class FeatureProduct
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>False = free for everyone.</summary>
    public bool RequireLicense { get; set; }
}
