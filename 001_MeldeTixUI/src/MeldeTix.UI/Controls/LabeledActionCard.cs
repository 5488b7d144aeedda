/*
 * Card control whose template is expected to hold a button named PART_Button. Clicks on that
 * button are raised again as the card's own bubbling Click event. The other values are styled
 * properties for the template to bind to, and Info is shared with LabeledInfo through AddOwner.
 * IsHighlighted drives a :highlighted pseudo-class that styles can match. All registration happens
 * once in the static constructor, which the runtime finishes before any card exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledActionCard : TemplatedControl
    {
        static LabeledActionCard()
        {
            IconProperty = AvaloniaProperty.Register<LabeledActionCard, Geometry?>(nameof(Icon));
            BadgeProperty = AvaloniaProperty.Register<LabeledActionCard, string?>(nameof(Badge));
            // Registered with BadgeVariant.Default as its default, so a card with no variant set
            // still has a defined value for styles to match.
            BadgeVariantProperty = AvaloniaProperty.Register<LabeledActionCard, BadgeVariant>(nameof(BadgeVariant), BadgeVariant.Default);
            IsHighlightedProperty = AvaloniaProperty.Register<LabeledActionCard, bool>(nameof(IsHighlighted));
            TitleProperty = AvaloniaProperty.Register<LabeledActionCard, string?>(nameof(Title));
            // AddOwner reuses LabeledInfo's own property object rather than registering a new one,
            // so LabeledInfo's default and metadata apply here too.
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledActionCard>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledActionCard, string?>(nameof(Description));
            CommandProperty = AvaloniaProperty.Register<LabeledActionCard, System.Windows.Input.ICommand?>(nameof(Command));
            CommandParameterProperty = AvaloniaProperty.Register<LabeledActionCard, object?>(nameof(CommandParameter));

            // Bubble routing means the event, raised on the card, travels up through its
            // ancestors, so one parent can handle clicks from many cards in one place.
            ClickEvent = RoutedEvent.Register<LabeledActionCard, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

            // The class handler runs on each change of IsHighlighted for every card, and the
            // pattern test turns any non-bool value into false. The default is false and the
            // handler fires only on change, so a card that is never set to true never gets
            // :highlighted.
            IsHighlightedProperty.Changed.AddClassHandler<LabeledActionCard>((card, e) =>
            {
                card.PseudoClasses.Set(":highlighted", e.NewValue is bool b && b);
            });
        }

        public string? Badge
        {
            get => GetValue(BadgeProperty);
            set => SetValue(BadgeProperty, value);
        }

        public BadgeVariant BadgeVariant
        {
            get => GetValue(BadgeVariantProperty);
            set => SetValue(BadgeVariantProperty, value);
        }

        public bool IsHighlighted
        {
            get => GetValue(IsHighlightedProperty);
            set => SetValue(IsHighlightedProperty, value);
        }

        public string? Info
        {
            get => GetValue(InfoProperty);
            set => SetValue(InfoProperty, value);
        }

        public Geometry? Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string? Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string? Description
        {
            get => GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public System.Windows.Input.ICommand? Command
        {
            get => GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object? CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public event EventHandler<RoutedEventArgs>? Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);

            // Detach from the previous template's button first, so a reapplied template neither
            // leaves the old button raising this card's Click nor stacks a second handler.
            if (_innerButton != null)
            {
                _innerButton.Click -= OnInnerButtonClick;
            }

            // Find returns null when the template has no PART_Button; the card then never raises
            // Click, and no error occurs.
            _innerButton = e.NameScope.Find<Button>("PART_Button");

            if (_innerButton != null)
            {
                _innerButton.Click += OnInnerButtonClick;
            }
        }

        private void OnInnerButtonClick(object? sender, RoutedEventArgs e)
        {
            // A new args object is raised with the card as its source. The inner button's own
            // Click is not marked handled, so it keeps bubbling as well.
            RaiseEvent(new RoutedEventArgs(ClickEvent));
        }
    }
}
