using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Theme;

/// <summary>
/// Order of the choices in a list: <c>Rule</c> names a <see cref="SortingService"/> rule the items are
/// sorted with (the theme gives every ComboBox "Natural", see Theme/ItemsSort.axaml); an empty rule
/// keeps the listed order. A live (observable) list always keeps its own order.
/// </summary>
public static class ItemsSort
{
    public static readonly AttachedProperty<string?> RuleProperty =
        AvaloniaProperty.RegisterAttached<Control, string?>("Rule", typeof(ItemsSort));

    // The list as the caller gave it, while a sorted copy is shown.
    private static readonly AttachedProperty<IEnumerable?> ListedProperty =
        AvaloniaProperty.RegisterAttached<Control, IEnumerable?>("Listed", typeof(ItemsSort));

    public static string? GetRule(Control element) => element.GetValue(RuleProperty);
    public static void SetRule(Control element, string? value) => element.SetValue(RuleProperty, value);

    static ItemsSort()
    {
        RuleProperty.Changed.AddClassHandler<ItemsControl>((c, _) => Apply(c));
        ItemsControl.ItemsSourceProperty.Changed.AddClassHandler<ItemsControl>((c, _) => Apply(c));
    }

    private sealed class SortedItems(IEnumerable<object?> items) : List<object?>(items);

    private static void Apply(ItemsControl list)
    {
        var comparer = string.IsNullOrEmpty(GetRule(list)) ? null : SortingService.Instance.Get(GetRule(list)!);
        if (list.ItemsSource is SortedItems && comparer != null)
            return;
        var listed = list.ItemsSource is SortedItems ? list.GetValue(ListedProperty) : list.ItemsSource;
        list.SetValue(ListedProperty, listed);

        var shown = comparer is null || listed is null or INotifyCollectionChanged
            ? listed
            : new SortedItems(listed.Cast<object?>().OrderBy(i => i, comparer));
        if (ReferenceEquals(shown, list.ItemsSource))
            return;

        var selected = (list as SelectingItemsControl)?.SelectedItem;
        list.SetCurrentValue(ItemsControl.ItemsSourceProperty, shown);
        if (selected is not null && list is SelectingItemsControl selecting)
            selecting.SelectedItem = selected;
    }
}
