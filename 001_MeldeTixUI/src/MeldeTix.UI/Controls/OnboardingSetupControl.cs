using Avalonia.Controls;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// A way to start the setup wizard again. It is shown only while onboarding is enabled.
/// </summary>
public partial class OnboardingSetupControl : UserControl
{
    public OnboardingSetupControl()
    {
        InitializeComponent();

        // Read on each attach, so the current setting applies whenever the control is shown.
        AttachedToVisualTree += (_, _) => IsVisible = OnboardingService.IsEnabled;
    }

    private void OnRunSetup(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The sheet this control sits in is closed before the wizard opens again.
        if (this.FindAncestorOfType<SheetOverlay>() is not null)
        {
            SheetService.Instance.Close(this);
        }

        // Background priority lets pending work, such as the sheet closing, run before the wizard
        // opens again.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => OnboardingService.ShowAgainAsync(),
            Avalonia.Threading.DispatcherPriority.Background);
    }
}
