using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Views.Pages;

/// <summary>
/// The licensed products: each app with its status, version and release notes, ticked when it
/// needs installing or updating, and the features the license includes with the apps. Continue
/// hands the ticked rows to the window.
/// </summary>
public partial class ProductsPage : UserControl
{
    private readonly ObservableCollection<object> _items = new();
    private readonly ProductListHeader _appsHeader = new("Apps");
    private readonly ProductListHeader _featuresHeader = new("Included with your license");
    private List<ProductRowViewModel> _rows = new();
    private List<FeatureRow> _features = new();
    private List<ProductInfo> _products = new();

    public ProductsPage()
    {
        InitializeComponent();
        ItemsList.ItemsSource = _items;
        // The ticked rows are read at the moment of the click.
        ContinueButton.Click += (_, _) => ContinueRequested?.Invoke(this, SelectedRows());
    }

    /// <summary>Continue with the ticked rows.</summary>
    public event EventHandler<IReadOnlyList<ProductRowViewModel>>? ContinueRequested;

    /// <summary>A row was ticked or unticked.</summary>
    public event EventHandler? SelectionChanged;

    public bool IsCatalogLoaded { get; private set; }

    /// <summary>Every installable product, features with a download of their own included.</summary>
    public IReadOnlyList<ProductRowViewModel> Rows => _rows;

    /// <summary>"A", "A and B", "A, B and C".</summary>
    public static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>Waits for the catalogue the window fetched and lists it, marked against what is installed.</summary>
    public async Task LoadAsync(Task<ProductCatalog?> catalogTask)
    {
        ShowLoading();
        ProductCatalog? catalog;
        try
        {
            // A failed fetch shows an error but leaves rows from an earlier load in place.
            catalog = await catalogTask;
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Installer] Products not loaded: " + ex.Message);
            ShowError("Your products could not be loaded. " + ErrorText.Hint(ex));
            return;
        }

        if (catalog is null)
        {
            ShowError("Your license does not list any products.");
            return;
        }

        _products = catalog.Products;
        // Local state is applied before the rows are built, so each new row starts with the
        // installed status.
        ProductService.ApplyLocalState(_products);

        // Unhook the previous rows before they are replaced.
        foreach (var row in _rows)
            row.PropertyChanged -= OnRowPropertyChanged;

        // Product ids must be unique ignoring case; ToDictionary throws on a duplicate.
        var names = _products.ToDictionary(p => p.ProductId, p => p.ProductName, StringComparer.OrdinalIgnoreCase);
        // A feature that comes with an app is listed as included; one with its own download is installed like an app.
        bool IsIncluded(ProductInfo p) => p.IsFeatureProduct && p.IncludedWith.Count > 0 && !p.IsDownloadable;

        _rows = _products.Where(p => !IsIncluded(p)).Select(p => new ProductRowViewModel(p)).ToList();
        _features = _products.Where(IsIncluded)
            .Select(p => new FeatureRow(p.ProductName,
                "With " + JoinNames(p.IncludedWith.Select(id => names.GetValueOrDefault(id, id)).ToList()),
                p.Description, p.CatalogUrl ?? "", p.LearnUrl ?? ""))
            .ToList();
        foreach (var row in _rows)
            row.PropertyChanged += OnRowPropertyChanged;

        IsCatalogLoaded = true;
        LoadingIcon.IsVisible = false;
        ErrorAlert.IsVisible = false;
        ListScroll.IsVisible = true;
        Rebuild();
        UpdateSummary();
    }

    /// <summary>The row of a product, by id or else by name.</summary>
    public ProductRowViewModel? FindRow(string? productId, string? productName) =>
        _rows.FirstOrDefault(r => !string.IsNullOrEmpty(productId)
                                  && string.Equals(r.Product.ProductId, productId, StringComparison.OrdinalIgnoreCase))
        ?? _rows.FirstOrDefault(r => !string.IsNullOrEmpty(productName)
                                     && string.Equals(r.Name, productName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads what is installed again (after an install or uninstall) and updates every row.</summary>
    public void RefreshRows()
    {
        ProductService.ApplyLocalState(_products);
        foreach (var row in _rows)
            row.Refresh();
        UpdateSummary();
    }

    /// <summary>No ticking while an install runs.</summary>
    public void SetLocked(bool locked)
    {
        foreach (var row in _rows)
            row.IsLocked = locked;
        UpdateSummary();
    }

    private IReadOnlyList<ProductRowViewModel> SelectedRows() =>
        _rows.Where(r => r.IsSelected && r.NeedsInstall).ToList();

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProductRowViewModel.IsSelected)) return;
        UpdateSummary();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The list: each header, followed by its rows while it is open.</summary>
    private void Rebuild()
    {
        _items.Clear();
        // A header appears only when its group has entries.
        if (_rows.Count > 0)
        {
            _items.Add(_appsHeader);
            if (_appsHeader.IsExpanded)
                foreach (var row in _rows) _items.Add(row);
        }
        if (_features.Count > 0)
        {
            _items.Add(_featuresHeader);
            if (_featuresHeader.IsExpanded)
                foreach (var feature in _features) _items.Add(feature);
        }
    }

    private void UpdateSummary()
    {
        var selected = SelectedRows();
        var toInstall = _rows.Count(r => r.NeedsInstall);
        SubtitleText.Text = _rows.Count == 0 ? "Your license does not include any apps."
            : toInstall == 0 ? "Everything is installed and up to date."
            : $"{selected.Count} of {toInstall} selected to install or update.";
        // Continue stays disabled while any row is locked.
        ContinueButton.IsEnabled = selected.Count > 0 && !_rows.Any(r => r.IsLocked);
    }

    private void ShowLoading()
    {
        SubtitleText.Text = "Loading your products...";
        LoadingIcon.IsVisible = true;
        ErrorAlert.IsVisible = false;
        ListScroll.IsVisible = false;
    }

    private void ShowError(string message)
    {
        SubtitleText.Text = "";
        LoadingIcon.IsVisible = false;
        ErrorAlert.Message = message;
        ErrorAlert.IsVisible = true;
        // The list from an earlier load stays visible under the error.
        ListScroll.IsVisible = _rows.Count > 0;
    }

    private void OnHeaderClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not ProductListHeader header) return;
        header.IsExpanded = !header.IsExpanded;
        // The list is rebuilt in full, so a collapsed header's rows are taken out.
        Rebuild();
    }

    private void OnNotesTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is ProductRowViewModel row) row.ShowNotes = !row.ShowNotes;
    }

    private void OnDetailsTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as Control)?.DataContext is FeatureRow feature) feature.ShowDetails = !feature.ShowDetails;
    }

    private void OnCatalogTapped(object? sender, TappedEventArgs e) => OpenLink(sender, catalog: true);

    private void OnLearnTapped(object? sender, TappedEventArgs e) => OpenLink(sender, catalog: false);

    private static void OpenLink(object? sender, bool catalog)
    {
        var url = (sender as Control)?.DataContext switch
        {
            ProductRowViewModel row => catalog ? row.Product.CatalogUrl : row.Product.LearnUrl,
            FeatureRow feature => catalog ? feature.CatalogUrl : feature.LearnUrl,
            _ => null,
        };
        if (!string.IsNullOrWhiteSpace(url)) Links.Open(url);
    }
}
