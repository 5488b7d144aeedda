using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(MeldeTix.Tests.TestApp))]
// The tests share the app's statics (shared folder, services), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTix.Tests;

/// <summary>Headless application the UI tests run in, with the themes an app of this product includes.</summary>
public class TestApp : Application
{
    public override void Initialize()
    {
        // Order matters: later styles take precedence, so the product theme, added last, overrides
        // Fluent and the control themes.
        Styles.Add(new FluentTheme());
        Styles.Add(Include("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml"));
        Styles.Add(Include("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml"));
        Styles.Add(Include("avares://MeldeTix.UI/Theme/MeldeTixTheme.axaml"));
    }

    /// <summary>
    /// Each source is an absolute avares URI, so the base URI only satisfies the constructor.
    /// </summary>
    private static StyleInclude Include(string uri) => new(new Uri("avares://MeldeTix.Tests/")) { Source = new Uri(uri) };

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
