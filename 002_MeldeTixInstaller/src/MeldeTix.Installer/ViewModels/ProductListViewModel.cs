using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.UI.Controls;

namespace MeldeTix.Installer.ViewModels;

/// <summary>Clickable section header in the product list — click to fold.</summary>
public sealed class ProductListHeader : ViewModelBase
{
    public ProductListHeader(string title) => Title = title;

    public string Title { get; }

    /// <summary>
    /// Sections start expanded.
    /// </summary>
    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }
}

/// <summary>One licensed feature, for the "what's included" rows on the products page.</summary>
public sealed class FeatureRow : ViewModelBase
{
    public FeatureRow(string name, string includedWith, string description, string catalogUrl, string learnUrl)
    {
        Name = name;
        IncludedWith = includedWith;
        Description = description;
        CatalogUrl = catalogUrl;
        LearnUrl = learnUrl;
    }

    public string Name { get; }
    public string IncludedWith { get; }

    /// <summary>What this feature does, in the user's language; may be empty.</summary>
    public string Description { get; }

    /// <summary>The feature's catalogue page; may be empty.</summary>
    public string CatalogUrl { get; }

    /// <summary>A page to learn more about the feature; may be empty.</summary>
    public string LearnUrl { get; }

    /// <summary>
    /// Whitespace-only text counts as absent, for the description and both links.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>Whether either link is there — the links line is omitted entirely without them.</summary>
    public bool HasCatalog => !string.IsNullOrWhiteSpace(CatalogUrl);
    public bool HasLearn => !string.IsNullOrWhiteSpace(LearnUrl);
    public bool HasLinks => HasCatalog || HasLearn;

    /// <summary>"More info" and "Learn more" are only worth their separator when both are present.</summary>
    public bool HasBothLinks => HasCatalog && HasLearn;

    /// <summary>
    /// Whether this row needs its second line at all: without a description and without a
    /// link there is nothing to show, so the row is a single line and doesn't reserve the
    /// standard two-line height — long lists stop walking off the bottom of the window.
    /// </summary>
    public bool HasSecondLine => HasDescription || HasLinks;

    public string DetailsTitle => $"More about {Name}";

    private bool _showDetails;

    /// <summary>Whether this row's details panel is open.</summary>
    public bool ShowDetails
    {
        get => _showDetails;
        set => SetField(ref _showDetails, value);
    }
}

/// <summary>One app in the "what's on this PC" list, with its row of per-product state.</summary>
public sealed class InstalledAppRow : ViewModelBase
{
    public InstalledAppRow(ProductRowViewModel row) => Row = row;

    public ProductRowViewModel Row { get; }
    /// <summary>
    /// A missing installed version shows as "?".
    /// </summary>
    public string Version => ProductRowViewModel.Short(Row.Product.InstalledVersion);

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    // Per-row state travels together: a row is either idle, running its action, or finished.
    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Busy and removed both feed CanSelect, ShowStatus and CheckOpacity, so either change
        // re-raises all three.
        set { if (SetField(ref _isBusy, value)) NotifyState(); }
    }

    private bool _isRemoved;
    public bool IsRemoved
    {
        get => _isRemoved;
        set { if (SetField(ref _isRemoved, value)) NotifyState(); }
    }

    public bool ShowStatus => !IsBusy && !IsRemoved;
    /// <summary>
    /// A removed row keeps its check-mark space but hides it, so neighbouring rows don't shift.
    /// </summary>
    public double CheckOpacity => IsRemoved ? 0 : 1;

    /// <summary>Like the install pane, selection is locked while an action runs.</summary>
    private bool _isLocked;
    public bool IsLocked
    {
        get => _isLocked;
        // Only CanSelect depends on the lock, so only it is re-raised.
        set { if (SetField(ref _isLocked, value)) OnPropertyChanged(nameof(CanSelect)); }
    }
    /// <summary>
    /// Selectable only when the row is idle, unlocked and not removed.
    /// </summary>
    public bool CanSelect => !IsBusy && !IsLocked && !IsRemoved;

    private void NotifyState()
    {
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(ShowStatus));
        OnPropertyChanged(nameof(CheckOpacity));
    }

    /// <summary>Reinstalling needs a download — only offered for a product that still has one.</summary>
    public bool CanReinstall => Row.IsAvailable;

    // Error surfaces under the row itself.
    private string? _error;
    public string? Error
    {
        get => _error;
        set { if (SetField(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_error);
}
