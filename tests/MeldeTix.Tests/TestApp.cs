using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MeldeTix.Tests.TestApp))]
// The tests share the app's statics (shared folder, services), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTix.Tests;

/// <summary>Headless application the UI tests run in.</summary>
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
