using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MeldeTix.Tests.TestApp))]

namespace MeldeTix.Tests;

/// <summary>Headless application for the [AvaloniaFact] tests.</summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The MeldeTix.UI theme include goes here once it exists.
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
