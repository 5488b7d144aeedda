/*
 * Shows a report form in a sheet. The Send button follows the form's CanSend property. Sending
 * closes the sheet and shows a success toast titled by report type, and Cancel just closes the
 * sheet.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;
using System;

namespace MeldeTix.UI.Controls;

public partial class BugReportSheet : UserControl
{
    public BugReportSheet()
    {
        InitializeComponent();

        // Only changes to CanSend are mirrored onto the button.
        Form.PropertyChanged += (_, e) =>
        {
            if (e.Property == ReportForm.CanSendProperty)
            {
                SendButton.IsEnabled = Form.CanSend;
            }
        };
    }

    private async void OnSend(object? sender, RoutedEventArgs e)
    {
        var reportType = await Form.SendAsync();
        // A null result means nothing was sent, so the sheet stays open and no toast appears.
        if (reportType == null) return;
        SheetService.Instance.Close(this);
        // Any type other than Feedback or FeatureRequest gets the bug-report title.
        string title = reportType switch
        {
            BugReportType.Feedback => "Feedback sent!",
            BugReportType.FeatureRequest => "Feature request sent!",
            _ => "Bug report sent!"
        };

        MeldeTixApp.ToastManager.CreateToast(title)
                    .WithContent("Thanks for helping improve MeldeTix.")
                    .ShowSuccess();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        SheetService.Instance.Close(this);
    }
}
