using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.Installer.Services;

namespace MeldeTix.Installer.Views.Pages;

/// <summary>
/// The terms step: renders the Terms of Service you have to accept, with a checkbox that
/// gates the one button beside it. The checkbox and the button sit on their own row docked
/// at the bottom, so they stay in view however long the terms run.
/// </summary>
public partial class TermsPage : UserControl
{
    /// <summary>
    /// What to show when the terms cannot be fetched, pointing at the published page so the
    /// user can still read them.
    /// </summary>
    private const string Fallback = "The terms could not be shown here. Read them at product-site.example/terms before you continue.";

    public TermsPage()
    {
        InitializeComponent();

        // IsChecked is a nullable bool, so only an explicit tick enables the button; unticked or
        // indeterminate leaves it disabled.
        AcceptCheckBox.IsCheckedChanged += (_, _) => AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
        AcceptButton.Click += (_, _) => Accepted?.Invoke(this, EventArgs.Empty);
        PrivacyButton.Click += (_, _) => Links.Open(AppConfig.PrivacyUrl);
    }

    /// <summary>The terms still to accept, with the checkbox to tick.</summary>
    public void ShowToAccept(TermsDocument terms)
    {
        var version = terms is null ? null : TermsService.FormatVersion(terms.Version);

        TermsTitle.Text = terms?.Title ?? "Terms of Service";
        // A recorded earlier acceptance means the user is seeing newer terms, so the wording says
        // they changed; a first-time reader just gets the date.
        TermsSubtitle.Text = version is null
            ? "Read and accept the terms to continue"
            : TermsService.AcceptedAt is not null
                ? $"Our terms were updated on {version}. Read and accept them to continue."
                : $"Updated {version}";
        TermsText.Markdown = terms?.Content ?? Fallback;

        // Unticking on every showing keeps a tick from earlier terms from carrying over to these.
        AcceptCheckBox.IsChecked = false;
        AcceptRow.IsVisible = true;
    }

    /// <summary>The record of what was accepted, nothing left to do here.</summary>
    public void ShowAccepted(TermsDocument terms)
    {
        TermsTitle.Text = terms?.Title ?? "Terms of Service";
        var version = terms is null ? null : TermsService.FormatVersion(terms.Version);
        var date = TermsService.AcceptedAt is { } at ? TermsService.FormatDate(at.ToLocalTime()) : null;
        // Without an acceptance date the subtitle stays empty, even when the version is known.
        TermsSubtitle.Text = date is null
            ? string.Empty
            : version is null ? $"Accepted on {date}" : $"Accepted on {date} · version of {version}";
        TermsText.Markdown = terms?.Content ?? Fallback;

        AcceptRow.IsVisible = false;
    }

    /// <summary>Raised when the user accepts, so the host can record it and move on.</summary>
    public event EventHandler? Accepted;
}
