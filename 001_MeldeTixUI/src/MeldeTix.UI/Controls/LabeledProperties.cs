/*
 * Declares the static readonly property and routed-event fields for six partial settings-row
 * classes, plus three private Button fields. No field here has an initializer, so each stays null
 * until its class's static initialization assigns it. Because the fields are static readonly, they
 * can be assigned nowhere else. Reading one before that registration gives null, not a property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

// The property fields of the Labeled* rows; each row's static constructor registers them.

public partial class LabeledText
{
    public static readonly StyledProperty<string> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string> DescriptionProperty;
    public static readonly StyledProperty<Geometry> IconProperty;
}

public partial class LabeledToggleSwitch
{
    public static readonly StyledProperty<string> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string> DescriptionProperty;
    public static readonly StyledProperty<bool> IsCheckedProperty;
    public static readonly StyledProperty<string> ShortcutProperty;
    public static readonly StyledProperty<Geometry?> IconProperty;
    public static readonly StyledProperty<IImage?> IconImageProperty;
    /// <summary>
    /// This is a direct property, so its value lives in a field of the instance and is read through
    /// a CLR getter. Unlike the styled properties here, a style can't set it.
    /// </summary>
    public static readonly DirectProperty<LabeledToggleSwitch, string> ShortcutDisplayProperty;
}

public partial class LabeledCheckBox
{
    public static readonly StyledProperty<string> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string> DescriptionProperty;
    /// <summary>
    /// This IsChecked is nullable, unlike those of the toggle switch and radio button. The check
    /// box can therefore hold a third, null state besides checked and unchecked.
    /// </summary>
    public static readonly StyledProperty<bool?> IsCheckedProperty;
}

public partial class LabeledRadioButton
{
    public static readonly StyledProperty<string> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string> DescriptionProperty;
    public static readonly StyledProperty<string> GroupNameProperty;
    public static readonly StyledProperty<bool> IsCheckedProperty;
}

public partial class LabeledButton
{
    public static readonly StyledProperty<string> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string> DescriptionProperty;
    public static readonly StyledProperty<string> ButtonContentProperty;
    public static readonly StyledProperty<Geometry> ButtonIconProperty;
    public static readonly StyledProperty<string> ButtonToolTipProperty;
    public static readonly StyledProperty<System.Windows.Input.ICommand> ButtonCommandProperty;
    /// <summary>
    /// LabeledButton and LabeledActionCard each declare their own ClickEvent field. Each class's
    /// static initialization decides what its field holds.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent;

    private Button? _innerButton;
    private Button? _innerIconButton;
}

public partial class LabeledActionCard
{
    public static readonly StyledProperty<Geometry?> IconProperty;
    public static readonly StyledProperty<string?> BadgeProperty;
    public static readonly StyledProperty<BadgeVariant> BadgeVariantProperty;
    public static readonly StyledProperty<bool> IsHighlightedProperty;
    public static readonly StyledProperty<string?> TitleProperty;
    public static readonly StyledProperty<string?> InfoProperty;
    public static readonly StyledProperty<string?> DescriptionProperty;
    public static readonly StyledProperty<System.Windows.Input.ICommand?> CommandProperty;
    public static readonly StyledProperty<object?> CommandParameterProperty;
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent;

    private Button? _innerButton;
}
