using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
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
        var rule = GetRule(list);
        var comparer = string.IsNullOrEmpty(rule) ? null : SortingService.Instance.Get(rule);
        if (list.ItemsSource is SortedItems)
        {
            // Shown sorted: stays so under a rule, goes back to the listed order without one.
            if (comparer is null)
                list.SetCurrentValue(ItemsControl.ItemsSourceProperty, list.GetValue(ListedProperty));
            return;
        }
        if (comparer is null || list.ItemsSource is null or INotifyCollectionChanged)
            return;
        // The selected item stays selected: the control keeps it when it is in the new list.
        list.SetValue(ListedProperty, list.ItemsSource);
        list.SetCurrentValue(ItemsControl.ItemsSourceProperty,
            new SortedItems(list.ItemsSource.Cast<object?>().OrderBy(i => i, comparer)));
    }
}
