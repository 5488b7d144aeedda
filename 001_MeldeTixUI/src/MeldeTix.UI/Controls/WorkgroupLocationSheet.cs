/*
 * Keeps the apply button in step with the chooser's CanApply, closes the sheet on cancel or a
 * successful apply, and restores the button after a failed one.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MeldeTix.UI.Controls
{
    public partial class WorkgroupLocationSheet : UserControl
    {
        public WorkgroupLocationSheet()
        {
            InitializeComponent();
            Chooser.CanApplyChanged += UpdateApply;
            // Sets the button's starting state, because the event only reports later changes.
            UpdateApply();
        }

        private void UpdateApply() => ApplyButton.IsEnabled = Chooser.CanApply;

        private void OnCancel(object? sender, RoutedEventArgs e) =>
            SheetService.Instance.Close(this);

        private async void OnApply(object? sender, RoutedEventArgs e)
        {
            // Disabled during the await so a second click can't start another apply.
            ApplyButton.IsEnabled = false;
            if (await Chooser.ApplyAsync())
                SheetService.Instance.Close(this);
            else
                UpdateApply();
        }
    }
}
