/*
 * Templated radio button row whose title, description, info text, group name and checked state are
 * styled properties for the template to bind to; the class adds no behaviour of its own.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledRadioButton : TemplatedControl
    {
        public string Info
        {
            get => GetValue(InfoProperty);
            set => SetValue(InfoProperty, value);
        }
        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
        public string Description
        {
            get => GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }
        public string GroupName
        {
            get => GetValue(GroupNameProperty);
            set => SetValue(GroupNameProperty, value);
        }
        public bool IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        static LabeledRadioButton()
        {
            TitleProperty = AvaloniaProperty.Register<LabeledRadioButton, string>(nameof(Title));
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledRadioButton>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledRadioButton, string>(nameof(Description));
            // GroupName is only stored here; nothing in this class unchecks other buttons that
            // share a group.
            GroupNameProperty = AvaloniaProperty.Register<LabeledRadioButton, string>(nameof(GroupName));
            // Unlike LabeledCheckBox, IsChecked is a plain bool that starts as false, so there is
            // no indeterminate state.
            IsCheckedProperty = AvaloniaProperty.Register<LabeledRadioButton, bool>(nameof(IsChecked));
        }
    }
}
