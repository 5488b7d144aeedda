using System.Linq;
using Avalonia.Controls;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

/// <summary>The wizard's company page: the name, color and logos PDF output is
/// stamped with.</summary>
public sealed partial class CompanySetupStep : OnboardingStep
{
    public override string Key => "company";
    public override string Title => "Your company";
    public override string Subtitle => "Name, color and logos for your documents";
    public override string IconKey => "UsersGroupIcon";

    public override bool IsDone =>
        !CompanyService.IsEnabled || OnboardingService.IsMarkedDone(Key) || CompanyService.Profiles.Count > 0;

    /// <summary>Not done only because there was no company when this page opened: skipped.</summary>
    public override bool IsSkipped => !_saved && _hadCompany is false && CompanyService.Profiles.Count > 0;

    private CompanySetupView? _view;
    private bool? _hadCompany;
    private bool _saved;

    public override Control CreateContent()
    {
        var profile = CompanyService.Profiles.FirstOrDefault();
        _hadCompany = profile != null;
        return _view = new CompanySetupView(profile?.Clone() ?? new CompanyProfile());
    }

    public override void Save()
    {
        _view?.Save();
        OnboardingService.MarkDone(Key);
        _saved = true;
    }
}
