/*
 * Keeps one navigation button per page and rebuilds both navigation panels from Pages whenever the
 * page list, a shown page property, the search text or the selection changes. The selected page is
 * held in a field and handed to the page host, which takes every page as a child. Template parts
 * are looked up again on each template application, and the code that uses them checks for null
 * first. Search hides entries that don't match and moves the selection when the open page stops
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using MeldeTix.UI.Helpers;

namespace MeldeTix.UI.Controls;

/// <summary>What is wrong on a settings page; its entry in the navigation shows a mark.</summary>
public enum SettingsPageProblem { None, Warning, Error }

/// <summary>Content that tells a filling <see cref="SettingsPage"/> its own minimum height.</summary>
public interface ISettingsFillMinimum
{
    double GetMinimumHeight(double width);
}

/// <summary>
/// Section host: a navigation column with an entry per <see cref="SettingsPage"/> and the
/// open page beside it. A locked page can't be opened, a done page shows a check mark,
/// a step page its number. Footer pages sit at the bottom of the column, above
/// <see cref="NavFooter"/>.
/// </summary>
public class SettingsView : TemplatedControl
{
    public static readonly StyledProperty<bool> ShowSearchProperty =
        AvaloniaProperty.Register<SettingsView, bool>(nameof(ShowSearch), true);

    public static readonly StyledProperty<object?> NavFooterProperty =
        AvaloniaProperty.Register<SettingsView, object?>(nameof(NavFooter));

    private SettingsPageHost? _host;
    private Panel? _navItems;
    private Panel? _footerItems;
    private TextBox? _search;
    private SettingsPage? _selected;
    /// <summary>
    /// Holds one Button per page, reused across rebuilds so each button keeps the single Click
    /// handler added when it was made. BuildEntries drops the entries of pages no longer in Pages.
    /// </summary>
    private readonly Dictionary<SettingsPage, Button> _entries = new();

    public SettingsView()
    {
        Pages.CollectionChanged += OnPagesChanged;
    }

    public bool ShowSearch
    {
        get => GetValue(ShowSearchProperty);
        set => SetValue(ShowSearchProperty, value);
    }

    public object? NavFooter
    {
        get => GetValue(NavFooterProperty);
        set => SetValue(NavFooterProperty, value);
    }

    public AvaloniaList<SettingsPage> Pages { get; } = new();

    /// <summary>The open page; null while a search matches none.</summary>
    internal SettingsPage? SelectedPage => _selected;

    /// <summary>Opens <paramref name="page"/>; a locked page stays closed.</summary>
    public void Show(SettingsPage page)
    {
        if (page.IsLocked || !Pages.Contains(page))
        {
            return;
        }
        // A search that hides the target page is cleared so that page's entry shows again. Setting
        // Text raises TextChanged and so runs OnSearchChanged, and Select below still sets this
        // page as the one shown.
        if (_search is { Text.Length: > 0 } && !Matches(page, _search.Text))
        {
            _search.Text = null;
        }
        Select(page);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Pages are detached from the old host before the new one takes them, because an Avalonia
        // control can't be added to a second parent while it still has one.
        if (_host != null)
        {
            foreach (var page in Pages)
            {
                _host.Children.Remove(page);
            }
        }
        if (_search != null)
        {
            _search.TextChanged -= OnSearchChanged;
        }

        _host = e.NameScope.Find<SettingsPageHost>("PART_Host");
        _navItems = e.NameScope.Find<Panel>("PART_NavItems");
        _footerItems = e.NameScope.Find<Panel>("PART_FooterItems");
        _search = e.NameScope.Find<TextBox>("PART_Search");

        if (_search != null)
        {
            _search.TextChanged += OnSearchChanged;
        }
        if (_host != null)
        {
            _host.NoResults = e.NameScope.Find<Control>("PART_NoResults");
            _host.Children.AddRange(Pages);
        }
        // Keeps the open page across a template change. Without one, it opens the first open page
        // and ignores the search text. Example: Pages [footer A, main B locked, main C] gives C,
        // because OrderBy puts non-footer pages first, keeps list order within each group, and
        // skips the locked B.
        Select(_selected ?? FirstOpen(null));
    }

    private void OnPagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Either list can be null, for example on a reset, so each falls back to an empty array.
        // Per-page PropertyChanged handlers follow a page in and out of the list.
        foreach (SettingsPage page in e.OldItems ?? Array.Empty<SettingsPage>())
        {
            page.PropertyChanged -= OnPageChanged;
            _host?.Children.Remove(page);
        }
        foreach (SettingsPage page in e.NewItems ?? Array.Empty<SettingsPage>())
        {
            page.PropertyChanged += OnPageChanged;
            _host?.Children.Add(page);
        }
        // The open page survives if it is still in Pages. Otherwise the first open page matching
        // the current search is chosen, which can be null.
        Select(_selected != null && Pages.Contains(_selected) ? _selected : FirstOpen(_search?.Text));
    }

    private void OnPageChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only properties shown in a navigation entry trigger a rebuild; other page changes are
        // ignored.
        if (e.Property == SettingsPage.TitleProperty || e.Property == SettingsPage.IconProperty
            || e.Property == SettingsPage.IsLockedProperty || e.Property == SettingsPage.IsDoneProperty
            || e.Property == SettingsPage.IsFooterProperty || e.Property == SettingsPage.StepProperty
            || e.Property == SettingsPage.StepLabelProperty || e.Property == SettingsPage.ProblemProperty)
        {
            BuildEntries();
        }
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        var query = _search?.Text;
        // When the open page no longer matches, the selection moves to the first open match, or to
        // null if there is none. Otherwise only entry visibility needs refreshing.
        if (_selected == null || !Matches(_selected, query))
        {
            Select(FirstOpen(query));
        }
        else
        {
            BuildEntries();
        }
    }

    /// <summary>
    /// A blank or whitespace-only query matches every page. Any other query searches the title and
    /// keywords as one space-joined string.
    /// </summary>
    private static bool Matches(SettingsPage page, string? query)
        => string.IsNullOrWhiteSpace(query) || FuzzySearch.Matches(query, page.Title + " " + page.Keywords);

    /// <summary>The first page that is open to the user, main pages before footer pages.</summary>
    private SettingsPage? FirstOpen(string? query)
        => Pages.OrderBy(p => p.IsFooter).FirstOrDefault(p => !p.IsLocked && Matches(p, query));

    private void Select(SettingsPage? page)
    {
        _selected = page;
        if (_host != null)
        {
            _host.Selected = page;
        }
        BuildEntries();
    }

    private void BuildEntries()
    {
        if (_navItems == null || _footerItems == null)
        {
            return;
        }
        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var gone in _entries.Keys.Where(p => !Pages.Contains(p)).ToList())
        {
            _entries.Remove(gone);
        }
        // Both panels are emptied and every entry is re-added in Pages order. This also moves an
        // entry whose page switched between main and footer.
        _navItems.Children.Clear();
        _footerItems.Children.Clear();
        foreach (var page in Pages)
        {
            var entry = Entry(page);
            entry.IsVisible = Matches(page, _search?.Text);
            (page.IsFooter ? _footerItems : _navItems).Children.Add(entry);
        }
    }

    /// <summary>The page's entry in the navigation, kept per page and brought up to date.</summary>
    private Button Entry(SettingsPage page)
    {
        if (!_entries.TryGetValue(page, out var entry))
        {
            entry = new Button();
            entry.Classes.Add("NavItem");
            entry.Click += (_, _) => Show(page);
            _entries[page] = entry;
        }

        // The row is built anew on each call, so the title, the mark and the selected step look
        // follow the page's current state.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            [!StackPanel.SpacingProperty] = new DynamicResourceExtension("SpacingFieldGap")
        };
        if (Mark(page) is { } mark)
        {
            mark.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);
        }
        row.Children.Add(new TextBlock
        {
            Text = page.Title,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });

        entry.Content = row;
        entry.IsEnabled = !page.IsLocked;
        entry.Classes.Set("Selected", ReferenceEquals(page, _selected));
        return entry;
    }

    private Control? Mark(SettingsPage page)
    {
        // Shows at most one mark, in this priority: done, then problem, then step, then icon. A
        // done page that also has a warning shows only the check mark.
        if (page.IsDone)
        {
            return SettingsStatusMark.Done();
        }
        if (page.Problem != SettingsPageProblem.None)
        {
            return SettingsStatusMark.Problem(page.Problem == SettingsPageProblem.Error);
        }
        if (page.EffectiveStepLabel is { } step)
        {
            return SettingsStatusMark.Step(step, ReferenceEquals(page, _selected));
        }
        if (page.Icon is { } icon)
        {
            var path = new Path { Data = icon };
            path.Classes.Add("Icon");
            return path;
        }
        return null;
    }
}
