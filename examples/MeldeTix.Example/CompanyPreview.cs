using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MeldeTix.UI.Core;

namespace MeldeTix.Example;

/// <summary>
/// The example's house-style preview, the plainest an app can hand in: the company's name in its colour, its logo, and
/// which sample page it stands for. An app that draws its documents shows them here instead.
/// </summary>
public sealed class CompanyPreview : ICompanyStylePreview
{
    private readonly Image _logo = new() { Height = 64, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _name = new() { FontSize = 22, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock _page = new() { Classes = { "Muted" } };

    public CompanyPreview() => View = new StackPanel { Spacing = 8, Margin = new(16), Children = { _logo, _name, _page } };

    public Control View { get; }

    public void Show(CompanyProfile profile, CompanyPreviewPage page)
    {
        _logo.Source = profile.EffectiveLogoPath is { } logo ? LogoImage.LoadBitmap(logo) : null;
        _name.Text = profile.DisplayName;
        _name.Foreground = Brush.Parse(string.IsNullOrEmpty(profile.AccentColor) ? CompanyProfile.NeutralAccent : profile.AccentColor);
        _page.Text = page == CompanyPreviewPage.List ? "List page" : "Plot page";
    }
}
