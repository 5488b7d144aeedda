using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.UI.Controls;

namespace MeldeTix.Installer.ViewModels;

/// <summary>One product on the list: its name, which version it is, and whether it's installed.</summary>
public sealed class ProductRowViewModel : ViewModelBase
{
    public ProductRowViewModel(ProductInfo product)
    {
        Product = product;
        // Refresh must run first: it computes NeedsInstall, which the preselection reads.
        Refresh();
        // Only installed products needing an update start selected; products not installed yet
        // start unselected.
        IsSelected = NeedsInstall && product.IsInstalled;
    }

    public ProductInfo Product { get; }

    public string Name => Product.ProductName;

    public bool HasCatalog => !string.IsNullOrWhiteSpace(Product.CatalogUrl);
    public bool HasLearn => !string.IsNullOrWhiteSpace(Product.LearnUrl);
    public bool HasLinks => HasCatalog || HasLearn;
    public bool HasBothLinks => HasCatalog && HasLearn;

    /// <summary>There is a download for this product on this platform.</summary>
    public bool IsAvailable => Product.IsDownloadable;

    private string _status = "";
    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    private BadgeVariant _statusVariant = BadgeVariant.Neutral;
    public BadgeVariant StatusVariant
    {
        get => _statusVariant;
        private set => SetField(ref _statusVariant, value);
    }

    private string _detail = "";
    public string Detail
    {
        get => _detail;
        private set => SetField(ref _detail, value);
    }

    private bool _needsInstall;
    public bool NeedsInstall
    {
        get => _needsInstall;
        private set => SetField(ref _needsInstall, value);
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    private bool _reserveCheckSpace;

    /// <summary>
    /// Keep the check-mark slot on a row that can't be selected, so the rows don't
    /// shift when the slot comes and goes.
    /// </summary>
    public bool ReserveCheckSpace
    {
        get => _reserveCheckSpace;
        set { if (SetField(ref _reserveCheckSpace, value)) OnPropertyChanged(nameof(ShowCheckSlot)); }
    }

    /// <summary>
    /// Whether the check-mark slot takes space. Reserved for selectable rows and for any
    /// row asked to keep it.
    /// </summary>
    public bool ShowCheckSlot => NeedsInstall || ReserveCheckSpace;

    /// <summary>
    /// A row that needs no install keeps its slot when ShowCheckSlot asks for it, but the check
    /// mark is invisible.
    /// </summary>
    public double CheckOpacity => NeedsInstall ? 1 : 0;

    private bool _isLocked;

    /// <summary>
    /// Set while an install is running. The selection then stops feeding the install,
    /// so changing it after "Install" was pressed would do nothing visible.
    /// </summary>
    public bool IsLocked
    {
        get => _isLocked;
        // Refresh re-raises CanSelect, which depends on the lock.
        set { if (SetField(ref _isLocked, value)) Refresh(); }
    }

    public bool CanSelect => NeedsInstall && !IsLocked;

    /// <summary>This version's release notes.</summary>
    public string? ReleaseNotes => Product.SelectedVersion?.ReleaseNotes ?? Product.ReleaseNotes;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);

    /// <summary>Whether this row needs its second line at all — see <see cref="FeatureRow.HasSecondLine"/>.</summary>
    public bool HasSecondLine => HasReleaseNotes || HasLinks;

    private bool _showNotes;
    /// <summary>Whether this row's notes panel is open.</summary>
    public bool ShowNotes
    {
        get => _showNotes;
        set => SetField(ref _showNotes, value);
    }

    public string NotesTitle => $"What's new in {Short(Product.EffectiveVersion)}";

    /// <summary>Recomputes the row from the current manifest entry and local state.</summary>
    public void Refresh()
    {
        var p = Product;
        bool upToDate = p.IsInstalled && !p.HasUpdate;

        // Availability is checked first, so an installed product with an update still reads as
        // unavailable when there is no download for this platform.
        if (!IsAvailable)
        {
            // No latest version at all means nothing was published; otherwise a version exists,
            // just not for this platform.
            Status = p.LatestVersion == null ? "No version available" : $"Not available for {PlatformName()}";
            StatusVariant = BadgeVariant.Neutral;
            Detail = p.IsInstalled ? Short(p.InstalledVersion) : string.Empty;
        }
        else if (p.HasUpdate)
        {
            Status = "Update available";
            StatusVariant = BadgeVariant.Info;
            Detail = $"{Short(p.InstalledVersion)} → {Short(p.EffectiveVersion)}";
        }
        else if (upToDate)
        {
            Status = "Up to date";
            StatusVariant = BadgeVariant.Success;
            Detail = Short(p.InstalledVersion);
        }
        else
        {
            Status = "Not installed";
            StatusVariant = BadgeVariant.Neutral;
            Detail = Short(p.EffectiveVersion);
        }

        // Unavailable and up-to-date rows never need an install, and a row that stops needing one
        // is deselected so it can't feed an install.
        NeedsInstall = IsAvailable && (!p.IsInstalled || p.HasUpdate);
        if (!NeedsInstall) IsSelected = false;
        // Raised every time because they derive from Product, which can change with no setter on
        // this row running.
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(ShowCheckSlot));
        OnPropertyChanged(nameof(CheckOpacity));
        OnPropertyChanged(nameof(HasSecondLine));
        OnPropertyChanged(nameof(NotesTitle));
        OnPropertyChanged(nameof(ReleaseNotes));
        OnPropertyChanged(nameof(HasReleaseNotes));
    }

    /// <summary>
    /// Strips one lowercase leading "v": "v2.8" becomes "2.8", "2.8" stays, and null or empty gives
    /// "?".
    /// </summary>
    internal static string Short(string? version) => string.IsNullOrEmpty(version) ? "?" : version.StartsWith('v') ? version[1..] : version;

    /// <summary>What OS+architecture this is, worded the way a user thinks of it.</summary>
    private static string PlatformName() => PlatformHelper.GetPlatformKey() switch
    {
        "windows" => "Windows",
        "windowsArm64" => "Windows (ARM)",
        "macosIntel" => "macOS (Intel)",
        "macosAppleSilicon" => "macOS (Apple Silicon)",
        "linux" => "Linux",
        _ => "this platform",
    };
}
