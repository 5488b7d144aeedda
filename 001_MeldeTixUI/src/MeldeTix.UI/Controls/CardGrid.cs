/*
 * CardGrid is a ListBox that shows each item as a CardGridItem whose title, subtitle, image, badge
 * and badge variant are bound to the item through string paths. Fill applies these paths and the
 * preview settings when a container is prepared, and RefillAll applies them again whenever one of
 * them changes. SearchText hides realized cards whose title and subtitle fail a fuzzy match.
 * UpdateStates then shows the loading part, the empty panel, the no-results panel or none of them.
 * Template parts are resolved in OnApplyTemplate, and Enter on the selection or a double-tap on a
 * card raises ItemActivated with the data item.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Helpers;
using System;
using System.Linq;


namespace MeldeTix.UI.Controls;

public class CardGrid : ListBox
{
    public static readonly StyledProperty<string?> TitlePathProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(TitlePath));

    public static readonly StyledProperty<string?> SubtitlePathProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(SubtitlePath));

    public static readonly StyledProperty<string?> ImagePathProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(ImagePath));

    public static readonly StyledProperty<string?> BadgePathProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(BadgePath));

    public static readonly StyledProperty<string?> BadgeVariantPathProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(BadgeVariantPath));

    /// <summary>
    /// Grid-wide badge variant, copied onto a card only when BadgeVariantPath produces no binding
    /// for it, that is, when the path is blank or the item is null.
    /// </summary>
    public static readonly StyledProperty<BadgeVariant> BadgeVariantProperty =
        AvaloniaProperty.Register<CardGrid, BadgeVariant>(nameof(BadgeVariant), BadgeVariant.Default);

    public static readonly StyledProperty<IDataTemplate?> PreviewTemplateProperty =
        AvaloniaProperty.Register<CardGrid, IDataTemplate?>(nameof(PreviewTemplate));

    public static readonly StyledProperty<double> MinCardWidthProperty =
        AvaloniaProperty.Register<CardGrid, double>(nameof(MinCardWidth), 160);

    /// <summary>
    /// Copied unchanged onto every card by Fill; the default 4.0 / 3.0 is about 1.333.
    /// </summary>
    public static readonly StyledProperty<double> PreviewAspectRatioProperty =
        AvaloniaProperty.Register<CardGrid, double>(nameof(PreviewAspectRatio), 4.0 / 3.0);

    public static readonly StyledProperty<bool> ShowSearchBarProperty =
        AvaloniaProperty.Register<CardGrid, bool>(nameof(ShowSearchBar));

    public static readonly StyledProperty<string> SearchWatermarkProperty =
        AvaloniaProperty.Register<CardGrid, string>(nameof(SearchWatermark), "Search…");

    /// <summary>
    /// Registered as two-way by default, so a plain binding to it both sets the filter and receives
    /// text changed from the control side.
    /// </summary>
    public static readonly StyledProperty<string?> SearchTextProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(SearchText), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<CardGrid, bool>(nameof(IsLoading));

    public static readonly StyledProperty<string?> LoadingTextProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(LoadingText));

    public static readonly StyledProperty<StreamGeometry?> EmptyIconProperty =
        AvaloniaProperty.Register<CardGrid, StreamGeometry?>(nameof(EmptyIcon));

    public static readonly StyledProperty<string?> EmptyTitleProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(EmptyTitle), "Nothing here");

    public static readonly StyledProperty<string?> EmptyDescriptionProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(EmptyDescription));

    public static readonly StyledProperty<string?> SearchEmptyTitleProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(SearchEmptyTitle), "No results");

    public static readonly StyledProperty<string?> SearchEmptyDescriptionProperty =
        AvaloniaProperty.Register<CardGrid, string?>(nameof(SearchEmptyDescription), "Nothing matches your search.");

    public static readonly StyledProperty<NoStateSize> EmptySizeProperty =
        AvaloniaProperty.Register<CardGrid, NoStateSize>(nameof(EmptySize), NoStateSize.Medium);

    /// <summary>
    /// Raised by Enter on the selected item and by a double-tap on one of this grid's cards, always
    /// carrying the data item, never the container.
    /// </summary>
    public event EventHandler<ItemActivatedEventArgs>? ItemActivated;

    public string? TitlePath { get => GetValue(TitlePathProperty); set => SetValue(TitlePathProperty, value); }
    public string? SubtitlePath { get => GetValue(SubtitlePathProperty); set => SetValue(SubtitlePathProperty, value); }
    public string? ImagePath { get => GetValue(ImagePathProperty); set => SetValue(ImagePathProperty, value); }
    public string? BadgePath { get => GetValue(BadgePathProperty); set => SetValue(BadgePathProperty, value); }
    public string? BadgeVariantPath { get => GetValue(BadgeVariantPathProperty); set => SetValue(BadgeVariantPathProperty, value); }
    public BadgeVariant BadgeVariant { get => GetValue(BadgeVariantProperty); set => SetValue(BadgeVariantProperty, value); }
    public IDataTemplate? PreviewTemplate { get => GetValue(PreviewTemplateProperty); set => SetValue(PreviewTemplateProperty, value); }
    public double MinCardWidth { get => GetValue(MinCardWidthProperty); set => SetValue(MinCardWidthProperty, value); }
    public double PreviewAspectRatio { get => GetValue(PreviewAspectRatioProperty); set => SetValue(PreviewAspectRatioProperty, value); }
    public bool ShowSearchBar { get => GetValue(ShowSearchBarProperty); set => SetValue(ShowSearchBarProperty, value); }
    public string SearchWatermark { get => GetValue(SearchWatermarkProperty); set => SetValue(SearchWatermarkProperty, value); }
    public string? SearchText { get => GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value); }
    public bool IsLoading { get => GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
    public string? LoadingText { get => GetValue(LoadingTextProperty); set => SetValue(LoadingTextProperty, value); }
    public StreamGeometry? EmptyIcon { get => GetValue(EmptyIconProperty); set => SetValue(EmptyIconProperty, value); }
    public string? EmptyTitle { get => GetValue(EmptyTitleProperty); set => SetValue(EmptyTitleProperty, value); }
    public string? EmptyDescription { get => GetValue(EmptyDescriptionProperty); set => SetValue(EmptyDescriptionProperty, value); }
    public string? SearchEmptyTitle { get => GetValue(SearchEmptyTitleProperty); set => SetValue(SearchEmptyTitleProperty, value); }
    public string? SearchEmptyDescription { get => GetValue(SearchEmptyDescriptionProperty); set => SetValue(SearchEmptyDescriptionProperty, value); }
    public NoStateSize EmptySize { get => GetValue(EmptySizeProperty); set => SetValue(EmptySizeProperty, value); }

    public CardGrid()
    {
        // handledEventsToo is false, so a double-tap that something below already marked handled,
        // such as an inner grid's card, is not processed here a second time.
        AddHandler(DoubleTappedEvent, OnDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Each lookup yields null when the template lacks that part, and every later use checks
        // for null before touching it.
        _emptyState = e.NameScope.Find<NoState>("PART_EmptyState");
        _loading = e.NameScope.Find<Control>("PART_Loading");
        _searchBox = e.NameScope.Find<Control>("PART_SearchBox");
        _itemsPresenter = e.NameScope.Find<Control>("PART_ItemsPresenter");
        // Property changes made before the template was applied had no parts to act on, so chrome
        // and states are brought up to date once the parts exist.
        UpdateChrome();
        UpdateStates();
    }

    private void UpdateChrome()
    {
        // The host padding is applied to the search bar and the items
        // presenter as margins rather than to the whole template.
        var padding = Padding;
        if (_searchBox is not null)
            _searchBox.Margin = new Thickness(padding.Left, padding.Top, padding.Right, 0);
        if (_itemsPresenter is null)
            return;
        if (!ShowSearchBar)
        {
            _itemsPresenter.Margin = padding;
            return;
        }
        // The gap uses the "SpacingGap" resource when it resolves to a double, otherwise 8. With
        // padding (16,12,16,12) and the search bar shown, the search box gets (16,12,16,0) and the
        // presenter gets (16,8,16,12).
        double gap = this.TryFindResource("SpacingGap", ActualThemeVariant, out var value) && value is double g ? g : 8;
        _itemsPresenter.Margin = new Thickness(padding.Left, gap, padding.Right, padding.Bottom);
    }

    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey)
        => new CardGridItem();

    /// <summary>
    /// NeedsContainer&lt;CardGridItem&gt; reports that an item which already is a CardGridItem
    /// needs no wrapper, so only other items get a container created by
    /// CreateContainerForItemOverride.
    /// </summary>
    protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey)
        => NeedsContainer<CardGridItem>(item, out recycleKey);

    protected override void PrepareContainerForItemOverride(Control container, object? item, int index)
    {
        base.PrepareContainerForItemOverride(container, item, index);
        if (container is not CardGridItem card)
            return;

        // Filling runs before filtering so that ApplyFilter reads the new item's title and
        // subtitle rather than the ones left over from the recycled item.
        Fill(card, item);
        ApplyFilter(card);
        // Realizing a card can change whether any card is visible, so the state panels are
        // refreshed, deferred through the queue.
        QueueStates();
    }

    protected override void ClearContainerForItemOverride(Control container)
    {
        base.ClearContainerForItemOverride(container);
        if (container is CardGridItem card)
            Unbind(card);
        // Dropping a container can leave no visible cards, which may call for the no-results
        // panel.
        QueueStates();
    }

    private void Fill(CardGridItem card, object? item)
    {
        // A recycled container still carries the previous item's path
        // bindings, and bindings win over a local value — clear them before
        // filling the new content.
        Unbind(card);
        Bind(card, CardGridItem.TitleProperty, TitlePath, item);
        Bind(card, CardGridItem.SubtitleProperty, SubtitlePath, item);
        Bind(card, CardGridItem.ImageProperty, ImagePath, item);
        Bind(card, CardGridItem.BadgeProperty, BadgePath, item);
        // When the variant path gives no binding, the grid-wide variant is set as a local value;
        // Unbind clears it on the next fill.
        if (!Bind(card, CardGridItem.BadgeVariantProperty, BadgeVariantPath, item))
            card.BadgeVariant = BadgeVariant;
        card.PreviewTemplate = PreviewTemplate;
        card.PreviewAspectRatio = PreviewAspectRatio;
    }

    private static bool Bind(CardGridItem card, AvaloniaProperty property, string? path, object? item)
    {
        if (string.IsNullOrWhiteSpace(path) || item is null)
            return false;
        // The returned subscription is stored so that Unbind can dispose it. OneWay means the card
        // never writes back into the item.
        card.PathBindings.Add(card.Bind(property, new Binding(path) { Source = item, Mode = Avalonia.Data.BindingMode.OneWay }));
        return true;
    }

    private static void Unbind(CardGridItem card)
    {
        foreach (var binding in card.PathBindings)
            binding.Dispose();
        card.PathBindings.Clear();
        // Clearing local values as well as bindings lets properties that get no binding on the
        // next fill fall back to their defaults.
        card.ClearValue(CardGridItem.TitleProperty);
        card.ClearValue(CardGridItem.SubtitleProperty);
        card.ClearValue(CardGridItem.ImageProperty);
        card.ClearValue(CardGridItem.BadgeProperty);
        card.ClearValue(CardGridItem.BadgeVariantProperty);
    }

    // A path changed: every realized card rebuilds.
    private void RefillAll()
    {
        // ItemFromContainer maps each realized card back to its data item, so every card is
        // rebound with the new settings.
        foreach (var container in GetRealizedContainers())
            if (container is CardGridItem { } card)
                Fill(card, ItemFromContainer(card));
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // BadgeVariantProperty and the preview settings belong here too, because Fill copies them
        // onto cards only when it runs.
        if (change.Property == TitlePathProperty ||
            change.Property == SubtitlePathProperty ||
            change.Property == ImagePathProperty ||
            change.Property == BadgePathProperty ||
            change.Property == BadgeVariantPathProperty ||
            change.Property == BadgeVariantProperty ||
            change.Property == PreviewTemplateProperty ||
            change.Property == PreviewAspectRatioProperty)
        {
            RefillAll();
        }
        else if (change.Property == PaddingProperty ||
            change.Property == ShowSearchBarProperty)
        {
            UpdateChrome();
        }
        else if (change.Property == SearchTextProperty)
        {
            // Filtering only touches realized containers, and the states are refreshed right away
            // because visibility has already been updated synchronously.
            foreach (var container in GetRealizedContainers())
                if (container is CardGridItem { } card)
                    ApplyFilter(card);
            UpdateStates();
        }
        else if (change.Property == ItemCountProperty ||
            change.Property == IsLoadingProperty ||
            change.Property == EmptyIconProperty ||
            change.Property == EmptyTitleProperty ||
            change.Property == EmptyDescriptionProperty ||
            change.Property == SearchEmptyTitleProperty ||
            change.Property == SearchEmptyDescriptionProperty ||
            change.Property == EmptySizeProperty)
        {
            UpdateStates();
        }
    }

    /// <summary>
    /// With no active search, ApplyFilter has already left every card visible, so a text change
    /// cannot alter visibility. Otherwise the card is filtered again, because its bound title or
    /// subtitle may have changed after Fill.
    /// </summary>
    internal void OnCardTextChanged(CardGridItem card)
    {
        if (string.IsNullOrWhiteSpace(SearchText))
            return;
        ApplyFilter(card);
        QueueStates();
    }

    private void ApplyFilter(CardGridItem card)
    {
        var query = FuzzySearch.Prepare(SearchText);
        // A card stays visible when the prepared query is empty or when either its title or its
        // subtitle matches.
        card.IsVisible = query.IsEmpty || query.Matches(card.Title) || query.Matches(card.Subtitle);
    }

    // Realization and recycling change which cards are visible, so the state
    // update after them is deferred and coalesced into one pass.
    private bool _statesQueued;

    private void QueueStates()
    {
        // Many containers prepared in one pass post a single callback, and later calls are ignored
        // until it runs.
        if (_statesQueued)
            return;
        _statesQueued = true;
        // Loaded priority defers the refresh until after the ongoing realization work, so it
        // counts the final set of visible cards.
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is reset before the refresh so that a change made during or after it can
            // queue another pass.
            _statesQueued = false;
            UpdateStates();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateStates()
    {
        // The loading part appears only while loading with no items. Once items arrive it hides,
        // even if IsLoading is still true.
        bool loading = IsLoading && ItemCount == 0;
        if (_loading is not null)
            _loading.IsVisible = loading;
        if (_emptyState is null)
            return;

        // No items at all: the empty panel is hidden while loading, so it never shows together
        // with the loading part. IsLoading false with zero items shows it.
        if (ItemCount == 0)
        {
            _emptyState.Icon = EmptyIcon;
            _emptyState.Title = EmptyTitle;
            _emptyState.Description = EmptyDescription;
            _emptyState.IsVisible = !IsLoading;
        }
        else if (!string.IsNullOrWhiteSpace(SearchText) &&
            !GetRealizedContainers().Any(c => c.IsVisible))
        {
            // Items exist but the active search hides every realized card. If "SearchIcon" is
            // found but is not a StreamGeometry, the icon becomes null rather than EmptyIcon.
            _emptyState.Icon = this.TryFindResource("SearchIcon", ActualThemeVariant, out var icon)
                ? icon as StreamGeometry : EmptyIcon;
            _emptyState.Title = SearchEmptyTitle;
            _emptyState.Description = SearchEmptyDescription;
            _emptyState.IsVisible = true;
        }
        else
        {
            _emptyState.IsVisible = false;
        }
        // Size is applied on every path that reaches this line, whether the panel ends up shown or
        // hidden.
        _emptyState.Size = EmptySize;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter activates the selected card.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None &&
            SelectedItem is { } item && ItemActivated is not null)
        {
            // Enter is consumed only when it has no modifiers, an item is selected and someone is
            // subscribed.
            ItemActivated(this, new ItemActivatedEventArgs(item));
            e.Handled = true;
            return;
        }
        // Any other key, or Enter that fails those conditions, goes to the ListBox's own key
        // handling.
        base.OnKeyDown(e);
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The search walks up from the tapped element to the nearest CardGridItem; taps outside
        // any card are ignored.
        if (e.Source is not Visual source || source.GetSelfAndVisualAncestors().OfType<CardGridItem>().FirstOrDefault() is not { } card)
            return;
        // The container chain leads out of this grid where cards are nested;
        // those belong to the inner grid and have activated there already.
        if (ItemsControl.ItemsControlFromItemContainer(card) != this)
            return;
        // Handled is set only when a data item is found, so a double-tap on a card without an item
        // keeps bubbling.
        if (ItemFromContainer(card) is { } item)
        {
            ItemActivated?.Invoke(this, new ItemActivatedEventArgs(item));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Template parts resolved in OnApplyTemplate; each stays null until then, or for good if the
    /// template lacks it.
    /// </summary>
    private NoState? _emptyState;
    private Control? _loading;
    private Control? _searchBox;
    private Control? _itemsPresenter;
}
