/*
 * Edits the user's own name and logo, and manages the shared workgroup logo list. Name and logo
 * edits are staged: handlers record a pending logo and raise Changed, Save commits them to
 * YourProfile, and Load resets the editors from YourProfile. Workgroup logo edits go straight to
 * WorkgroupLogos. Its Changed event is subscribed only while the view is in the visual tree, and
 * it rebuilds the list of disposable row wrappers on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

public partial class CompanyLogosView : UserControl
{
    private List<WorkgroupLogoRow> _rows = new();
    private bool _loading;
    /// <summary>
    /// Null means the logo is untouched, an empty string means clear it, and any other value is the
    /// file path to store.
    /// </summary>
    private string? _pendingYourLogo;
    private Bitmap? _yourPreview;

    public CompanyLogosView()
    {
        InitializeComponent();
        // Subscription is paired with detach, which also disposes the rows, so a detached view
        // stops rebuilding and holds no row resources.
        AttachedToVisualTree += (_, _) =>
        {
            WorkgroupLogos.Changed += OnWorkgroupLogosChanged;
            RebuildList();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            WorkgroupLogos.Changed -= OnWorkgroupLogosChanged;
            DisposeRows();
        };
    }

    /// <summary>
    /// Fires when the user edits their name or logo.
    /// </summary>
    public event Action? Changed;

    public void Load()
    {
        // While set, it stops the TextChanged raised by assigning YourNameBox.Text, and the zone
        // handlers, from reporting Load's own updates as user edits. The finally block resets it
        // even if loading throws.
        _loading = true;
        try
        {
            _pendingYourLogo = null;
            YourNameBox.Text = YourProfile.Name ?? string.Empty;
            var logo = YourProfile.LogoPath;
            if (logo != null)
            {
                ShowYourPreview(logo);
                YourLogoZone.SetFile(logo);
            }
            else
            {
                DisposeYourPreview();
                YourLogoZone.Clear();
            }

            RebuildList();
        }
        finally
        {
            _loading = false;
        }
    }

    public void Save()
    {
        YourProfile.SetName(YourNameBox.Text);

        // With no pending logo, only the name is written.
        if (_pendingYourLogo == null) return;
        try
        {
            YourProfile.SetLogo(_pendingYourLogo.Length == 0 ? null : _pendingYourLogo);
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[You] saving your logo failed: {ex.Message}");
            MeldeTixApp.ToastManager.CreateToast("Could not save your logo")
                .WithContent(ex.Message)
                .ShowError();
        }

        // Reset even after a failure, so the next Save does not retry the same logo.
        _pendingYourLogo = null;
    }

    private void OnYourNameChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_loading) Changed?.Invoke();
    }

    private void OnYourLogoDropped(object? sender, FileDropEventArgs e)
    {
        if (_loading) return;
        // Only the first dropped file is used.
        if (e.Files.FirstOrDefault() is not { } path) return;

        _pendingYourLogo = path;
        ShowYourPreview(path);
        Changed?.Invoke();
    }

    private void OnYourLogoCleared(object? sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The empty string tells Save to call SetLogo(null), which differs from null meaning no
        // change.
        _pendingYourLogo = string.Empty;
        DisposeYourPreview();
        Changed?.Invoke();
    }

    private void OnLogoRejected(object? sender, FileRejectEventArgs e)
    {
        MeldeTixApp.ToastManager.CreateToast(e.Reason).ShowWarning();
    }

    private async void OnAddLogo(object? sender, RoutedEventArgs e)
    {
        var path = await FilePicker.OpenFileAsync(this, "Add a logo",
            FilePicker.Filter("Logo", "*.png", "*.jpg", "*.jpeg", "*.svg"));
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            // The display name defaults to the file name without its extension, so "acme.png"
            // becomes "acme". The list refreshes through WorkgroupLogos.Changed, not here.
            WorkgroupLogos.Add(path, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Logos] adding a logo failed: {ex.Message}");
            MeldeTixApp.ToastManager.CreateToast("Could not add the logo")
                .WithContent(ex.Message)
                .ShowError();
        }
    }

    private void OnRenameLostFocus(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not WorkgroupLogoRow row) return;
        var current = WorkgroupLogos.All.FirstOrDefault(l => l.Id == row.Id);
        // The edit is trimmed only for this comparison. A stored "Acme" edited to " Acme " makes
        // no Rename call, but any real change passes the untrimmed text.
        if (current?.Name == row.Name?.Trim()) return;
        WorkgroupLogos.Rename(row.Id, row.Name ?? string.Empty);
    }

    private void OnRemoveLogo(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is WorkgroupLogoRow row)
            WorkgroupLogos.Remove(row.Id);
    }

    private void OnWorkgroupLogosChanged()
    {
        // The library may raise Changed off the UI thread, so the rows are
        // disposed and rebuilt on the UI thread only.
        Dispatcher.UIThread.Post(RebuildList);
    }

    private void RebuildList()
    {
        // Old rows are disposed before new ones are built, so each rebuild releases the previous
        // wrappers.
        DisposeRows();
        // Bind a copy of `WorkgroupLogos.All`, wrapped in disposable rows.
        _rows = WorkgroupLogos.All.Select(l => new WorkgroupLogoRow(l)).ToList();
        LogoList.ItemsSource = _rows;
    }

    private void DisposeRows()
    {
        // Detach first so the list never renders a disposed row.
        LogoList.ItemsSource = null;
        foreach (var row in _rows) row.Dispose();
        _rows = new List<WorkgroupLogoRow>();
    }

    private void ShowYourPreview(string path)
    {
        DisposeYourPreview();
        // A failed preview is only logged, and the zone stays empty because the old preview was
        // already released.
        try
        {
            _yourPreview = LogoImage.LoadBitmap(path, 512);
            YourLogoZone.PreviewSource = _yourPreview;
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[You] logo preview failed: {ex.Message}");
        }
    }

    private void DisposeYourPreview()
    {
        // Detach the zone before releasing the Bitmap so it can never paint a
        // disposed handle.
        YourLogoZone.PreviewSource = null;
        _yourPreview?.Dispose();
        _yourPreview = null;
    }
}
