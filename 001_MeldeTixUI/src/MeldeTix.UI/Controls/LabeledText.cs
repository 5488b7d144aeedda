/*
 * Display-only templated row with title, description and info text and an optional Geometry icon,
 * all styled properties that the template binds to; it has no behaviour beyond registering them.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledText : TemplatedControl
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
        public Geometry Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        static LabeledText()
        {
            TitleProperty = AvaloniaProperty.Register<LabeledText, string>(nameof(Title));
            // AddOwner shares LabeledInfo's Info property object, so its default and metadata
            // match those on LabeledInfo.
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledText>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledText, string>(nameof(Description));
            IconProperty = AvaloniaProperty.Register<LabeledText, Geometry>(nameof(Icon));
        }
    }
}
