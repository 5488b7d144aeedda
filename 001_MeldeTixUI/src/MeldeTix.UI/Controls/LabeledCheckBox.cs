/*
 * Templated check box row whose title, description, info text and three-state checked value are
 * styled properties for the template to bind to; the class adds no logic of its own.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledCheckBox : TemplatedControl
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
        public bool? IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        static LabeledCheckBox()
        {
            TitleProperty = AvaloniaProperty.Register<LabeledCheckBox, string>(nameof(Title));
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledCheckBox>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledCheckBox, string>(nameof(Description));
            // bool? allows a third, indeterminate state, and with no default given, IsChecked
            // starts as null rather than false.
            IsCheckedProperty = AvaloniaProperty.Register<LabeledCheckBox, bool?>(nameof(IsChecked));
        }
    }
}
