/*
 * Drives a login form: Configure fills the panel's title, subtitle and icon, shows the remember-me
 * box and an optional signup link, and wires Enter-to-submit and initial username focus.
 * Submitting checks both fields, then stores a successful LoginResult and raises CloseRequested.
 * Cancelling stores an unsuccessful, cancelled result the same way. Callers can show errors and
 * toggle a loading state that disables input while sign-in runs.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Login dialog content control using DialogPanel.
/// </summary>
public partial class LoginDialogContent : UserControl
{
    public LoginDialogContent()
    {
        InitializeComponent();
    }

    internal void Configure(string title, string description, string? signupUrl, Geometry? icon, bool rememberMeOption)
    {
        Panel.Title = title;
        // A blank or whitespace description clears the subtitle instead of showing empty text.
        Panel.Subtitle = string.IsNullOrWhiteSpace(description) ? null : description;

        // Without an icon, the panel keeps whatever icon it already has.
        if (icon is not null)
        {
            Panel.Icon = icon;
        }

        RememberMeCheck.IsVisible = rememberMeOption;

        if (!string.IsNullOrWhiteSpace(signupUrl))
        {
            SignupLink.IsVisible = true;
            SignupLink.Tapped += (_, _) => OpenUrl(signupUrl);
        }

        // Enter in the password box submits through the same validation as the sign-in handler.
        PasswordBox.KeyDown += (_, e) =>
        {
            if (e.Key == global::Avalonia.Input.Key.Enter)
            {
                OnSignIn(this, new RoutedEventArgs());
            }
        };

        // Focus is deferred until the username box is attached to the visual tree.
        UsernameBox.AttachedToVisualTree += (_, _) =>
        {
            UsernameBox.Focus();
        };
    }

    public void ShowError(string title, string? message = null)
    {
        ErrorAlert.IsVisible = true;
        ErrorAlert.Title = title;
        ErrorAlert.Message = message ?? string.Empty;
    }

    public void SetLoading(bool loading)
    {
        SignInButton.IsEnabled = !loading;
        UsernameBox.IsEnabled = !loading;
        PasswordBox.IsEnabled = !loading;
        SignInButton.Content = loading ? "Signing in..." : "Sign in";
    }

    private void OnSignIn(object? sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text ?? string.Empty;
        var password = PasswordBox.Text ?? string.Empty;
        var remember = RememberMeCheck.IsChecked == true;

        // Whitespace-only input counts as empty, so the dialog stays open and this call sets no
        // result.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Username and password required");
            return;
        }

        Result = new LoginResult(true, username, password, remember, false);
        CloseRequested?.Invoke();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Result = new LoginResult(false, string.Empty, string.Empty, false, true);
        CloseRequested?.Invoke();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the OS default handler, and any launch failure is
            // silently ignored.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // Ignore
        }
    }
}
