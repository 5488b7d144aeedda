/*
 * Edits a company profile draft and the user's own logo, saving the logo choice and committing the
 * draft in Save. Logo changes keep the draft's extra document logos in step with whether a logo is
 * set.
 */
using Avalonia.Controls;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

public partial class CompanySetupView : UserControl
{
	private readonly CompanyProfile _draft;

	public CompanySetupView() : this(new CompanyProfile()) { }

	public CompanySetupView(CompanyProfile draft)
	{
		_draft = draft;
		InitializeComponent();
		Fields.Load(draft);
		YourLogo.LoadYourLogo(YourProfile.LogoPath);
		YourLogo.Changed += OnYourLogoChanged;
	}

	public CompanyProfile Draft => _draft;

	public void Save()
	{
		var path = YourLogo.YourLogoChoice;
		// A null choice leaves the logo unchanged, while an empty path clears it.
		if (path is not null) YourProfile.SetLogo(path.Length == 0 ? null : path);
		if (Fields.HasContent) CompanyService.Commit(_draft);
	}

	private void OnYourLogoChanged()
	{
		var hasYourLogo = YourLogo.Current is not null;
		var showsYourLogo = _draft.Style.ExtraLogos.Exists(l => l.Source == DocumentLogos.YourLogo);
		// Adds an entry only when none exists and removes every matching entry, so the list never
		// holds duplicates.
		if (hasYourLogo && !showsYourLogo) _draft.Style.ExtraLogos.Add(new DocumentLogo { Source = DocumentLogos.YourLogo });
		else if (!hasYourLogo && showsYourLogo) _draft.Style.ExtraLogos.RemoveAll(l => l.Source == DocumentLogos.YourLogo);
	}
}
