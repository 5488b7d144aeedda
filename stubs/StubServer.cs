// Stand-in: one small server on this machine for the outside services MeldeTix calls
// (licence API, installer API with downloads, report receiver). Not the real services.
namespace MeldeTix.Stubs;

public static class StubServer
{
    /// <summary>Starts the stand-ins on <paramref name="url"/> (for example http://127.0.0.1:5180).</summary>
    public static WebApplication Start(string url)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        WebApplication app = builder.Build();
        LicenseApi.Map(app);
        InstallerApi.Map(app);
        ReportApi.Map(app);
        app.Start();
        return app;
    }
}
