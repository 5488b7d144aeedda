/*
 * Builds the onboarding sheet: every step's content is added once to an OnboardingPageHost, and a
 * step change only switches the selected page. View model property changes update the header and
 * selection, while Back and Next forward to the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Controls;

public partial class OnboardingSheet : UserControl
{
    /// <summary>
    /// Set only by the view-model constructor, which ShowCurrent and the button handlers rely on.
    /// </summary>
    private OnboardingViewModel _vm = null!;
    private readonly OnboardingPageHost _pages;

    public OnboardingSheet()
    {
        _pages = new OnboardingPageHost();
        InitializeComponent();
    }

    public OnboardingSheet(OnboardingViewModel vm, bool closable) : this()
    {
        _vm = vm;
        DataContext = vm;

        if (vm.HasWorksheet)
        {
            Sheet.SetSize(this, SheetSize.Fixed);
            Sheet.SetFixedSize(this, new Avalonia.Size(1200, 760));
        }

        Sheet.SetShowCloseButton(this, closable);

        foreach (var step in vm.Steps)
        {
            _pages.Children.Add(vm.ContentFor(step));
        }

        PageHost.Content = _pages;
        // Sets the header and selects the current page before any property change arrives.
        ShowCurrent();

        vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // A new step only changes which of the already created pages is selected.
                case nameof(vm.Current):
                    ShowCurrent();
                    break;
                case nameof(vm.Title):
                case nameof(vm.Subtitle):
                    ShowHeader();
                    break;
            }
        };
    }

    private void ShowCurrent()
    {
        ShowHeader();
        // The host matches Selected by reference, so ContentFor must return the same instance that
        // was added to its children.
        _pages.Selected = _vm.ContentFor(_vm.Current);
    }

    private void ShowHeader()
    {
        Sheet.SetTitle(this, _vm.Title);
        Sheet.SetSubtitle(this, _vm.Subtitle ?? string.Empty);
    }

    private void OnBack(object? sender, RoutedEventArgs e) => _vm.Back();

    private void OnNext(object? sender, RoutedEventArgs e) => _vm.Next();
}
