/*
 * Declares the styled properties of a templated settings row and wraps each in a plain CLR getter
 * and setter over GetValue and SetValue. The class holds no layout or logic of its own, so the
 * values reach the screen only through its control template. Only SelectedItem registers a TwoWay
 * default binding mode, so a binding on it writes the user's pick back to its source without
 * naming a mode.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Settings row with a title and description on the left and a combo box on the right;
/// <see cref="SelectedItem"/> follows the combo box both ways.
/// </summary>
public class LabeledComboBox : TemplatedControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<LabeledComboBox, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<LabeledComboBox, string?>(nameof(Description));

    /// <summary>
    /// Registered without a default, so it starts at 0 until set.
    /// </summary>
    public static readonly StyledProperty<double> ComboBoxMinWidthProperty =
        AvaloniaProperty.Register<LabeledComboBox, double>(nameof(ComboBoxMinWidth));

    /// <summary>
    /// Accepts any IEnumerable, null included, and stores it as given.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<LabeledComboBox, IEnumerable?>(nameof(ItemsSource));

    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<LabeledComboBox, object?>(nameof(SelectedItem),
            defaultBindingMode: BindingMode.TwoWay);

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

    public double ComboBoxMinWidth
    {
        get => GetValue(ComboBoxMinWidthProperty);
        set => SetValue(ComboBoxMinWidthProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }
}
