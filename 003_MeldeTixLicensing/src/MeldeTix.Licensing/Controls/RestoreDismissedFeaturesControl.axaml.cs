using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.Licensing.Controls;

/// <summary>
/// Preferences section listing the dismissed features (registered, not on the licence) with a
/// Restore button each. Hidden while nothing is dismissed.
/// </summary>
public partial class RestoreDismissedFeaturesControl : UserControl
{
    public RestoreDismissedFeaturesControl()
    {
        InitializeComponent();
        Refresh();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var rows = DismissedFeatureStore.GetAll()
            .Select(LicenseService.GetFeature)
            .OfType<FeatureProduct>()
            .ToList();
        FeaturesHost.ItemsSource = rows;
        IsVisible = rows.Count > 0;
    }

    private void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not FeatureProduct feature) return;
        DismissedFeatureStore.Restore(feature.Id);
        Refresh();
    }
}
