using System.Reflection;

namespace MeldeTix.Installer.Services;

/// <summary>
/// The installer's name, product id, version, web pages and server addresses. The servers can be
/// pointed elsewhere (the stand-ins in runs and tests) with MELDETIX_LICENSE_API,
/// MELDETIX_INSTALLER_API and MELDETIX_REPORTS_API.
/// </summary>
public static class AppConfig
{
    private const string Site = "https://product-site.example";
    private const string LocalServer = "http://localhost:5180";

    public static string AppName => "MeldeTix Installer";

    /// <summary>The installer's own id in the catalogue (the same id the apps' update check asks for).</summary>
    public static string ProductId => "Installer";

    public static string InstallerVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public static string LicenseApiBaseUrl => Server("MELDETIX_LICENSE_API", "/license");
    public static string InstallerApiBaseUrl => Server("MELDETIX_INSTALLER_API", "/installer");
    public static string ReportsUrl => Server("MELDETIX_REPORTS_API", "/reports");

    public static string WebsiteUrl => Site;
    public static string BuyLicenseUrl => Site + "/buy";
    public static string ManageLicenseUrl => Site + "/account";
    public static string ContactUrl => Site + "/contact";
    public static string PrivacyUrl => Site + "/privacy";
    public static string TermsUrl => Site + "/terms";

    private static string Server(string variable, string path) =>
        (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } url ? url : LocalServer + path).TrimEnd('/');
}
