/*
 * Lists third-party components with their license and link, filled once when the control loads,
 * sorted by name ignoring case.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace MeldeTix.UI.Controls;

public partial class OpenSourceControl : UserControl
{
    public OpenSourceControl()
    {
        InitializeComponent();
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        // A set source means the list is already filled, so a repeated Loaded event does nothing.
        if (ComponentsList.ItemsSource is not null)
            return;

        var components = ThirdPartyCatalog.Load()
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The last flag is true only for the final row; with three components, only index 2 gets
        // it.
        ComponentsList.ItemsSource = components
            .Select((c, i) => new AboutComponentRow(c.Name, c.License, c.Url, i == components.Count - 1))
            .ToList();
    }

    // Tappable name — opens the component's own page.
    private void OnComponentTapped(object? sender, TappedEventArgs e)
        => AppLinksControl.Open(this, (sender as Control)?.DataContext as AboutComponentRow is { } r ? r.Url : null);
}
