using Avalonia.Controls;
using Avalonia.Threading;
using MeldeTix.Installer.Services;
using MeldeTix.UI.Controls;

namespace MeldeTix.Installer.Views.Pages;

/// <summary>
/// Reports a problem with the installer. The reporting itself lives in
/// <see cref="ReportForm"/>; this page shows the installer version and
/// passes an email on to the form.
/// </summary>
public partial class HelpPage : UserControl
{
    public HelpPage()
    {
        InitializeComponent();
        // The version of the running installer, so a report can name it.
        VersionText.Text = $"Installer {AppConfig.InstallerVersion}";
    }

    /// <summary>An email to show in the form.</summary>
    public void SetEmail(string email) => Form.SetEmail(email);
}
