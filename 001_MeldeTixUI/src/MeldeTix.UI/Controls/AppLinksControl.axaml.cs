/*
 * Shows website, contact and terms links from AppInfo, hiding each link whose address is empty,
 * any separator not between two visible links, and the whole control when no link remains; tapping
 * a link opens its address through the window's launcher.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MeldeTix.UI.Core;
using System;

namespace MeldeTix.UI.Controls
{
    public partial class AppLinksControl : UserControl
    {
        public AppLinksControl()
        {
            InitializeComponent();
            // Visibility is recomputed on each Loaded event, so AppInfo changes show only after
            // the control loads again.
            Loaded += (_, _) => Load();
        }

        private void Load()
        {
            WebsiteLink.IsVisible = !string.IsNullOrEmpty(AppInfo.WebsiteUrl);
            ContactLink.IsVisible = !string.IsNullOrEmpty(AppInfo.ContactUrl);
            TermsLink.IsVisible = !string.IsNullOrEmpty(AppInfo.TermsUrl);
            Sep1.IsVisible = WebsiteLink.IsVisible && ContactLink.IsVisible;
            // For example, with only Contact and Terms set, Sep1 stays hidden and Sep2 shows.
            Sep2.IsVisible = TermsLink.IsVisible && (WebsiteLink.IsVisible || ContactLink.IsVisible);
            IsVisible = WebsiteLink.IsVisible || ContactLink.IsVisible || TermsLink.IsVisible;
        }

        private void OnWebsite(object sender, Avalonia.Input.TappedEventArgs e) => Open(this, AppInfo.WebsiteUrl);
        private void OnContact(object sender, Avalonia.Input.TappedEventArgs e) => Open(this, AppInfo.ContactUrl);
        private void OnTerms(object sender, Avalonia.Input.TappedEventArgs e) => Open(this, AppInfo.TermsUrl);

        /// <summary>
        /// Does nothing for blank or non-absolute addresses, or when the control has no top level
        /// and therefore no launcher.
        /// </summary>
        internal static void Open(Control from, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            var launcher = TopLevel.GetTopLevel(from)?.Launcher;
            if (launcher is null) return;
            // The launch task is discarded, so its result and any failure are ignored.
            _ = launcher.LaunchUriAsync(uri);
        }
    }
}
