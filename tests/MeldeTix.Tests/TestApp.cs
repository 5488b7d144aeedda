using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MeldeTix.Tests.TestApp))]

namespace MeldeTix.Tests;

/// <summary>Headless test application: Fluent, the DataGrid theme and the MeldeTix.UI control themes.</summary>
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(Include("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"));
        Styles.Add(Include("avares://MeldeTix.UI/src/MeldeTix.UI/Theme/Controls/TableControls.axaml"));
    }

    private static StyleInclude Include(string source) =>
        new(new Uri("avares://MeldeTix.Tests/")) { Source = new Uri(source) };
}
