/*
 * Hosts a company style preview view in a sheet and switches it between list and plot pages. Each
 * page switch updates both toggles and asks the preview to render that page for the profile.
 * Closing hands the sheet to the sheet service.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

public partial class CompanyPreviewSheet : UserControl
{
	private ICompanyStylePreview? _preview;
	private CompanyProfile? _profile;
	private CompanyPreviewPage _page;

	/// <summary>
	/// Leaves the preview and the profile null, so page switches only change the toggles.
	/// </summary>
	public CompanyPreviewSheet() => InitializeComponent();

	public CompanyPreviewSheet(ICompanyStylePreview preview, CompanyProfile profile, CompanyPreviewPage page)
	{
		InitializeComponent();
		_preview = preview;
		_profile = profile;
		PreviewHost.Content = preview.View;
		ShowPage(page);
	}

	private void OnShowList(object? sender, RoutedEventArgs e) => ShowPage(CompanyPreviewPage.List);
	private void OnShowPlot(object? sender, RoutedEventArgs e) => ShowPage(CompanyPreviewPage.Plot);

	private void ShowPage(CompanyPreviewPage page)
	{
		_page = page;
		ListPageToggle.IsChecked = page == CompanyPreviewPage.List;
		PlotPageToggle.IsChecked = page == CompanyPreviewPage.Plot;
		if (_profile is not null)
			_preview?.Show(_profile, _page);
	}

	private void OnClose(object? sender, RoutedEventArgs e) => SheetService.Instance.Close(this);
}
