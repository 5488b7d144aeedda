using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Installer.Views.Pages;

/// <summary>
/// Manage apps: the installed products, ticked to reinstall (through the Install page) or to
/// uninstall here, after <see cref="UninstallDialog"/> asked what happens to their data.
/// </summary>
public partial class InstalledPage : UserControl
{
    private readonly ObservableCollection<InstalledAppRow> _rows = new();
    private bool _locked;
    private bool _uninstalling;

    public InstalledPage()
    {
        InitializeComponent();
        ItemsList.ItemsSource = _rows;

        ReinstallButton.Click += (_, _) =>
            ReinstallRequested?.Invoke(this, Selected().Where(r => r.CanReinstall).Select(r => r.Row).ToList());
        UninstallButton.Click += async (_, _) => await UninstallSelectedAsync();
    }

    /// <summary>Reinstall the ticked apps.</summary>
    public event EventHandler<IReadOnlyList<ProductRowViewModel>>? ReinstallRequested;

    public event EventHandler? SelectionChanged;

    /// <summary>One or more apps were removed.</summary>
    public event EventHandler? Uninstalled;

    /// <summary>Lists the installed products among the catalogue's rows.</summary>
    public void Show(IReadOnlyList<ProductRowViewModel> rows)
    {
        // Unhook the old rows before clearing, so rows that were dropped no longer update the
        // buttons or raise SelectionChanged.
        foreach (var old in _rows)
            old.PropertyChanged -= OnRowPropertyChanged;
        _rows.Clear();

        foreach (var row in rows.Where(r => r.Product.IsInstalled))
        {
            // New rows take the current lock, so a Show during an install lists them already
            // locked.
            var app = new InstalledAppRow(row) { IsLocked = _locked };
            app.PropertyChanged += OnRowPropertyChanged;
            _rows.Add(app);
        }
        UpdateButtons();
    }

    /// <summary>Locked while an install runs.</summary>
    public void SetLocked(bool locked)
    {
        _locked = locked;
        foreach (var row in _rows)
            row.IsLocked = locked;
        UpdateButtons();
    }

    /// <summary>
    /// A ticked row counts only while it can still be selected.
    /// </summary>
    private List<InstalledAppRow> Selected() => _rows.Where(r => r.IsSelected && r.CanSelect).ToList();

    private async Task UninstallSelectedAsync()
    {
        var selected = Selected();
        if (selected.Count == 0) return;

        var choice = await UninstallDialog.AskAsync(selected.Select(r => r.Row.Name).ToList());
        if (choice is not { } c) return;   // dismissed: nothing removed

        // The buttons stay disabled for the whole loop, so a second click cannot start another
        // pass over the same rows.
        _uninstalling = true;
        UpdateButtons();
        var removed = 0;
        foreach (var row in selected)
        {
            row.Error = null;
            row.IsBusy = true;
            try
            {
                var installed = InstallService.GetInstalledProduct(row.Row.Product.ProductId);
                // A running app is skipped with a message instead of being removed, and it does
                // not count towards removed.
                if (installed != null && InstallService.IsRunning(installed.InstallPath))
                {
                    row.Error = $"Close {row.Row.Name} first, then uninstall it.";
                    continue;
                }

                await InstallService.UninstallAsync(row.Row.Product.ProductId, c == UninstallChoice.RemoveData);
                // Unticking raises IsSelected, which updates the buttons and raises
                // SelectionChanged for each removed row.
                row.IsSelected = false;
                row.IsRemoved = true;
                removed++;
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[Installer] Uninstall of {row.Row.Name} failed: {ex}");
                row.Error = $"{row.Row.Name} could not be removed. " + ErrorText.Hint(ex);
            }
            finally
            {
                row.IsBusy = false;
            }
        }
        _uninstalling = false;
        UpdateButtons();

        // Uninstalled is raised only when at least one app went; skipped or failed rows alone
        // raise nothing.
        if (removed > 0)
            Uninstalled?.Invoke(this, EventArgs.Empty);
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InstalledAppRow.IsSelected)) return;
        UpdateButtons();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateButtons()
    {
        var selected = Selected();
        var idle = !_locked && !_uninstalling;
        ReinstallButton.IsEnabled = idle && selected.Any(r => r.CanReinstall);
        UninstallButton.IsEnabled = idle && selected.Count > 0;
        // Removed rows stay listed but are not counted. With 3 rows and 1 removed, the subtitle
        // reads "2 apps are installed."
        var present = _rows.Count(r => !r.IsRemoved);
        SubtitleText.Text = present == 0 ? "No MeldeTix apps are installed."
            : present == 1 ? "1 app is installed." : $"{present} apps are installed.";
    }
}
