using Avalonia.Controls;

namespace MeldeTix.UI.Core;

/// <summary>Which sample page the house-style preview shows.</summary>
public enum CompanyPreviewPage { List, Plot }

/// <summary>
/// A sample page drawn in a company's house style. An app that can draw its
/// documents hands one in through <see cref="CompanyService.PreviewFactory"/>;
/// without one the style sheet shows no preview.
/// </summary>
public interface ICompanyStylePreview
{
    /// <summary>The control the preview draws in.</summary>
    Control View { get; }

    /// <summary>Redraws the page for the profile as it is now.</summary>
    void Show(CompanyProfile profile, CompanyPreviewPage page);
}
