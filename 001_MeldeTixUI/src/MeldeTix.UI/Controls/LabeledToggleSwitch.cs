/*
 * Templated toggle row with title, description, info text, a checked state and either a Geometry
 * icon or an image icon. It also keeps a read-only ShortcutDisplay text that is derived from
 * Shortcut. Whenever Shortcut changes, OnPropertyChanged rebuilds the text through ShortcutService
 * and stores it with SetAndRaise. Bindings on ShortcutDisplay therefore update even though no
 * public setter exists.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledToggleSwitch : TemplatedControl
    {
        /// <summary>
        /// Backing field of the direct ShortcutDisplay property; after construction, only
        /// OnPropertyChanged replaces it.
        /// </summary>
        private string _shortcutDisplay;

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
        public bool IsChecked
        {
            get => GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }
        public string Shortcut
        {
            get => GetValue(ShortcutProperty);
            set => SetValue(ShortcutProperty, value);
        }
        public Geometry Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        public IImage IconImage
        {
            get => GetValue(IconImageProperty);
            set => SetValue(IconImageProperty, value);
        }
        public string ShortcutDisplay => _shortcutDisplay;

        public LabeledToggleSwitch()
        {
            // Starts empty, so ShortcutDisplay is an empty string rather than null until Shortcut
            // is first set.
            _shortcutDisplay = string.Empty;
        }

        static LabeledToggleSwitch()
        {
            TitleProperty = AvaloniaProperty.Register<LabeledToggleSwitch, string>(nameof(Title));
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledToggleSwitch>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledToggleSwitch, string>(nameof(Description));
            IsCheckedProperty = AvaloniaProperty.Register<LabeledToggleSwitch, bool>(nameof(IsChecked));
            ShortcutProperty = AvaloniaProperty.Register<LabeledToggleSwitch, string>(nameof(Shortcut));
            IconProperty = AvaloniaProperty.Register<LabeledToggleSwitch, Geometry?>(nameof(Icon));
            IconImageProperty = AvaloniaProperty.Register<LabeledToggleSwitch, IImage?>(nameof(IconImage));

            // RegisterDirect with only a getter makes ShortcutDisplay read-only to bindings; its
            // value lives in the field rather than in the property store.
            ShortcutDisplayProperty = AvaloniaProperty.RegisterDirect<LabeledToggleSwitch, string>(
                nameof(ShortcutDisplay),
                o => o.ShortcutDisplay);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ShortcutProperty)
            {
                // Null, empty or blank shortcuts skip the service: setting Shortcut to "   " or to
                // null gives an empty display text.
                string? newDisplay = string.IsNullOrWhiteSpace(Shortcut)
                    ? string.Empty
                    : ShortcutService.GetDisplayText(Shortcut);
                // SetAndRaise writes the field and raises a change notification only when the
                // value differs, so setting the same shortcut twice notifies no one.
                SetAndRaise(ShortcutDisplayProperty, ref _shortcutDisplay, newDisplay);
            }
        }
    }
}
