using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

public partial class AboutControl : UserControl
{
    public AboutControl()
    {
        InitializeComponent();
        // Load runs on each Loaded event, so the texts are rebuilt whenever the control is
        // attached again.
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        if (AppInfo.IsInitialized)
        {
            Header.Title = AppInfo.AppName;
            string version = AppInfo.AppVersion;
            VersionBadge.Text = string.IsNullOrEmpty(version) ? "Version unknown" : version;
            VersionBadge.IsVisible = true;
        }

        Header.Description =
            $"Licensed software. © {DateTime.Now.Year} {AppInfo.Publisher}. "
          + "A valid license is required to use this software.";
        RuntimeText.Text = RuntimeLine();
    }

    private static string RuntimeLine()
    {
        // ToString(3) keeps major, minor and build, such as 11.0.10; a missing version shows as
        // "?".
        string avaloniaVersion =
            typeof(Avalonia.Application).Assembly.GetName().Version?.ToString(3) ?? "?";
        return $"Runs on {RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSDescription} "
             + $"({RuntimeInformation.OSArchitecture}), Avalonia {avaloniaVersion}";
    }
}
