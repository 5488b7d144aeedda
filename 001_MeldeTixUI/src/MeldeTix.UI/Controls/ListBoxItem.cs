using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Rij van een MeldeTix <see cref="ListBox"/>: sleepgreep, vinkje en slot-icoon voor de inhoud,
/// en de klik-selectie van de lijst.
/// </summary>
public class ListBoxItem : Avalonia.Controls.ListBoxItem
{
    public static readonly StyledProperty<ListBox?> ParentListBoxProperty =
        AvaloniaProperty.Register<ListBoxItem, ListBox?>(nameof(ParentListBox));
    public static readonly StyledProperty<bool> ShowDragHandleProperty =
        AvaloniaProperty.Register<ListBoxItem, bool>(nameof(ShowDragHandle));
    public static readonly StyledProperty<bool> IsLockedProperty =
        AvaloniaProperty.Register<ListBoxItem, bool>(nameof(IsLocked));
    public static readonly StyledProperty<Geometry?> LockedIconProperty =
        AvaloniaProperty.Register<ListBoxItem, Geometry?>(nameof(LockedIcon));
    public static readonly StyledProperty<bool> UseDragDropIconProperty =
        AvaloniaProperty.Register<ListBoxItem, bool>(nameof(UseDragDropIcon));
    public static readonly StyledProperty<bool> ShowCheckBoxProperty =
        AvaloniaProperty.Register<ListBoxItem, bool>(nameof(ShowCheckBox));

    private CheckBox? _checkBox;

    /// <summary>De lijst waar deze rij bij hoort; null zodra de rij is vrijgegeven.</summary>
    public ListBox? ParentListBox { get => GetValue(ParentListBoxProperty); set => SetValue(ParentListBoxProperty, value); }
    public bool ShowDragHandle { get => GetValue(ShowDragHandleProperty); set => SetValue(ShowDragHandleProperty, value); }
    public bool IsLocked { get => GetValue(IsLockedProperty); set => SetValue(IsLockedProperty, value); }
    public Geometry? LockedIcon { get => GetValue(LockedIconProperty); set => SetValue(LockedIconProperty, value); }
    /// <summary>Greep voor slepen naar een andere lijst in plaats van herschikken.</summary>
    public bool UseDragDropIcon { get => GetValue(UseDragDropIconProperty); set => SetValue(UseDragDropIconProperty, value); }
    public bool ShowCheckBox { get => GetValue(ShowCheckBoxProperty); set => SetValue(ShowCheckBoxProperty, value); }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_checkBox != null)
            _checkBox.Click -= OnCheckBoxClick;
        _checkBox = e.NameScope.Find<CheckBox>("PART_CheckBox");
        if (_checkBox != null)
            _checkBox.Click += OnCheckBoxClick;
    }

    // Alleen een klik van de gebruiker wijzigt de selectie; de lijst zet IsSelected zelf terug.
    private void OnCheckBoxClick(object? sender, RoutedEventArgs e)
    {
        if (ParentListBox is not { } list || DataContext is not { } item)
            return;
        bool selected = _checkBox?.IsChecked == true;
        IsSelected = selected;
        list.SetItemSelected(item, selected);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (ParentListBox is not { } list || DataContext is not { } item)
            return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || IsInsideInput(e.Source))
            return;

        if (list.MultiClickSelect)
            list.ClickSelect(item, e.KeyModifiers);
        else if (list.CanClickSelect)
            list.SelectedItem = item;
    }

    // Klikken in een veld, knop of vinkje binnen de rij selecteert de rij niet.
    private bool IsInsideInput(object? source)
    {
        for (var v = source as Visual; v != null && v != this; v = v.GetVisualParent())
        {
            if (v is TextBox or ComboBox or Button or ToggleButton)
                return true;
        }
        return false;
    }
}
