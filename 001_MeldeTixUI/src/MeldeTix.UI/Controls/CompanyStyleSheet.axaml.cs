using MeldeTix.UI.Core;
using MeldeTix.UI.Interactions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Threading.Tasks;

namespace MeldeTix.UI.Controls
{
    /// <summary>The company style sheet, shown through the sheet service and
    /// guarded by <see cref="UnsavedChanges">the shared leave guard</see>.
    ///
    /// It edits a draft clone and only commits on Save; the live preview
    /// shows either the list page or the plot page.</summary>
    public partial class CompanyStyleSheet : UserControl
    {
        /// <summary>Shown only when the company feature is enabled and a
        /// company is set.</summary>
        public static bool CanShow => CompanyService.IsEnabled && CompanyService.Company != null;

        /// <summary>Opens the sheet, on the opener's window when the opener
        /// sits inside a sheet overlay.</summary>
        public static void Show(Control? from = null)
        {
            if (!CanShow) return;
            var builder = SheetService.Instance.ShowSheet(new CompanyStyleSheet());
            // The sheet goes on the overlay's window only when the opener sits in a named overlay;
            // otherwise the default window is used.
            if (from is { } opener
                && opener.FindAncestorOfType<SheetOverlay>() is { WindowName: { } owner })
                builder = builder.OnWindow(owner);
            builder.Show();
        }

        CompanyProfile _draft = new();

        /// <summary>The preview on display, built by the service's preview
        /// factory.</summary>
        ICompanyStylePreview? _preview;

        /// <summary>The current preview page toggle.</summary>
        CompanyPreviewPage _page = CompanyPreviewPage.List;

        public CompanyStyleSheet()
        {
            InitializeComponent();

            StyleEditor.Changed += OnDraftChanged;
            // The leave guard can commit the draft through this action.
            UnsavedChanges.SetSaveAction(this, () => { Save(); return Task.CompletedTask; });
            Load();
        }

        void Load()
        {
            // Editing a clone leaves the live company untouched until Commit. Without a company
            // the draft starts as an empty profile.
            _draft = CompanyService.Company?.Clone() ?? new CompanyProfile();
            // Built once per sheet instance; null while no preview factory is
            // registered.
            _preview ??= CompanyService.PreviewFactory?.Invoke();

            PreviewHost.Content = _preview?.View;
            PreviewCard.IsVisible = _preview != null;
            // With no preview, the first child of EditorGrid spans both columns and takes the
            // space of the hidden card.
            Grid.SetColumnSpan(EditorGrid.Children[0], _preview == null ? 2 : 1);

            StyleEditor.Load(_draft.Style);
            RefreshPreview();
        }

        void Save()
        {
            // If the company was cleared after the sheet opened, the draft is dropped rather than
            // committed.
            if (CompanyService.Company == null) return;
            CompanyService.Commit(_draft);
        }

        void OnDraftChanged()
        {
            UnsavedChanges.Mark(this);   // marks unsaved changes for the leave guard
            RefreshPreview();
        }

        /// <summary>Repaint the built preview against the current draft —
        /// one call, so a draft change and a page toggle can't drift apart.</summary>
        void RefreshPreview() => _preview?.Show(_draft, _page);

        void OnSave(object? sender, RoutedEventArgs e)
        {
            Save();
            // Reset comes before Close so the leave guard sees no unsaved changes and doesn't
            // prompt.
            UnsavedChanges.Reset(this);
            SheetService.Instance.Close(this);
        }

        void OnCancel(object? sender, RoutedEventArgs e)
            => SheetService.Instance.Close(this);

        void OnShowList(object? sender, RoutedEventArgs e) => ShowPage(CompanyPreviewPage.List);
        void OnShowPlot(object? sender, RoutedEventArgs e) => ShowPage(CompanyPreviewPage.Plot);

        void OnLargerPreview(object? sender, RoutedEventArgs e)
        {
            // A separate preview is built here rather than reusing _preview, so the embedded view
            // stays in PreviewHost. Without a factory nothing opens.
            var preview = CompanyService.PreviewFactory?.Invoke();
            if (preview == null) return;
            var builder = SheetService.Instance.ShowSheet(new CompanyPreviewSheet(preview, _draft, _page));
            if (this.FindAncestorOfType<SheetOverlay>() is { WindowName: { } owner })
                builder = builder.OnWindow(owner);
            builder.Show();
        }

        /// <summary>Switch to one page, uncheck the other, and repaint.</summary>
        void ShowPage(CompanyPreviewPage page)
        {
            _page = page;
            ListPageToggle.IsChecked = page == CompanyPreviewPage.List;
            PlotPageToggle.IsChecked = page == CompanyPreviewPage.Plot;
            RefreshPreview();
        }
    }
}
