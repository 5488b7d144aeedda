/*
 * Composite control that shows title, description and info text beside a button; the button's text
 * defaults to "Action", and its icon, tooltip and command are styled properties for the template.
 * The template may supply a text button PART_Button, an icon button PART_IconButton, both or
 * neither. Each button that is found is wired to the same handler, which raises this control's own
 * bubbling Click. Because both buttons share that handler, a Click listener cannot tell which of
 * them was pressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Windows.Input;

namespace MeldeTix.UI.Controls
{
    public partial class LabeledButton : TemplatedControl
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
        public string ButtonContent
        {
            get => GetValue(ButtonContentProperty);
            set => SetValue(ButtonContentProperty, value);
        }
        public Geometry ButtonIcon
        {
            get => GetValue(ButtonIconProperty);
            set => SetValue(ButtonIconProperty, value);
        }
        public string ButtonToolTip
        {
            get => GetValue(ButtonToolTipProperty);
            set => SetValue(ButtonToolTipProperty, value);
        }
        public ICommand ButtonCommand
        {
            get => GetValue(ButtonCommandProperty);
            set => SetValue(ButtonCommandProperty, value);
        }

        public event EventHandler<RoutedEventArgs> Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }
        
        static LabeledButton()
        {
            // Registered without a default, so Title starts as null until it is set or bound; the
            // same holds for the other properties here that have no default.
            TitleProperty = AvaloniaProperty.Register<LabeledButton, string>(nameof(Title));
            // Info is LabeledInfo.InfoProperty with this class added as an owner, so it carries
            // LabeledInfo's default and metadata.
            InfoProperty = LabeledInfo.InfoProperty.AddOwner<LabeledButton>();
            DescriptionProperty = AvaloniaProperty.Register<LabeledButton, string>(nameof(Description));
            // If no value is set, the inner button shows the text "Action".
            ButtonContentProperty = AvaloniaProperty.Register<LabeledButton, string>(nameof(ButtonContent), "Action");
            ButtonIconProperty = AvaloniaProperty.Register<LabeledButton, Geometry>(nameof(ButtonIcon));
            ButtonToolTipProperty = AvaloniaProperty.Register<LabeledButton, string>(nameof(ButtonToolTip));
            ButtonCommandProperty = AvaloniaProperty.Register<LabeledButton, ICommand>(nameof(ButtonCommand));
            // Bubble routing lets ancestors handle a Click raised on this control.
            ClickEvent = RoutedEvent.Register<LabeledButton, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);
        }

        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            
            // Clean up old event handler
            if (_innerButton != null)
            {
                // Both old buttons are detached before the lookup. Otherwise a reapplied template
                // would leave them raising Click, or would add a second handler if the same button
                // came back.
                _innerButton.Click -= OnInnerButtonClick;
            }
            if (_innerIconButton != null)
            {
                _innerIconButton.Click -= OnInnerButtonClick;
            }
            
            // Get new references from template
            _innerButton = e.NameScope.Find<Button>("PART_Button");
            // Either lookup returns null when the template omits that part; that button is then
            // simply not wired.
            _innerIconButton = e.NameScope.Find<Button>("PART_IconButton");
            
            // Subscribe to inner button clicks
            if (_innerButton != null)
            {
                _innerButton.Click += OnInnerButtonClick;
            }
            if (_innerIconButton != null)
            {
                _innerIconButton.Click += OnInnerButtonClick;
            }
        }

        /// <summary>
        /// The sender is ignored. The inner button's Click is left unhandled, so it keeps bubbling
        /// on its own next to this control's event.
        /// </summary>
        private void OnInnerButtonClick(object? sender, RoutedEventArgs e)
        {
            // Bubble up the click event from inner button to outer control
            RaiseEvent(new RoutedEventArgs(ClickEvent));
        }
    }
}
