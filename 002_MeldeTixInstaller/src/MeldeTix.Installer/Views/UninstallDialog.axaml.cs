/*
 * Shows an uninstall confirmation for one or more products and hands the answer back as a task.
 * AskAsync builds the dialog, shows it through the shared dialog service and returns a completion
 * source's task. The Uninstall button completes that task with keep or remove data, and dismissal
 * completes it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MeldeTix.Installer.Services;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Helpers;

namespace MeldeTix.Installer.Views;

/// <summary>
/// Asks what to do with the app's data before it is removed.
/// </summary>
public partial class UninstallDialog : UserControl
{
    /// <summary>
    /// Completed at most once, so a second TrySetResult from the button or from dismissal is
    /// ignored.
    /// </summary>
    private readonly TaskCompletionSource<UninstallChoice?> _answer = new();

    public UninstallDialog()
    {
        InitializeComponent();
    }

    private UninstallDialog(IReadOnlyList<string> productNames) : this()
    {
        var listed = Pages.ProductsPage.JoinNames(productNames.ToList());
        // With two names the title lists them; with three it reads "Uninstall 3 apps?".
        Panel.Title = productNames.Count <= 2 ? $"Uninstall {listed}?" : $"Uninstall {productNames.Count} apps?";
        Panel.Subtitle = $"{listed} will be removed from this computer.";

        // OfType drops products with no data folder, which hides the data choice when none has
        // one.
        var dataFolders = productNames.Select(InstallService.GetAppDataFolder).OfType<string>().ToList();
        DataChoice.IsVisible = dataFolders.Count > 0;
        if (dataFolders.Count > 0)
        {
            var size = FileSize.Format(dataFolders.Sum(InstallService.GetFolderSize));
            var bin = OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";
            RemoveDataOption.Description = $"Settings, libraries and other app data ({size}) go to the {bin}.";
        }
        RemoveDataOption.PropertyChanged += (_, e) =>
        {
            if (e.Property != LabeledRadioButton.IsCheckedProperty)
                return;
            // Keeps the button label in step with the option; other property changes return early.
            UninstallButton.Content = RemoveDataOption.IsChecked
                ? "Uninstall and remove data"
                : "Uninstall";
        };

        CancelButton.Click += (_, _) => DialogService.Instance.CloseCurrent();
        UninstallButton.Click += (_, _) =>
        {
            // The result is set before closing, so a null from the dismissal handler, if it fires,
            // is ignored.
            _answer.TrySetResult(RemoveDataOption.IsChecked ? UninstallChoice.RemoveData : UninstallChoice.KeepData);
            DialogService.Instance.CloseCurrent();
        };
    }

    /// <summary>
    /// Shows the dialog for an uninstall and waits for the answer. Null when it is
    /// dismissed.
    /// </summary>
    public static Task<UninstallChoice?> AskAsync(IReadOnlyList<string> productNames)
    {
        var dialog = new UninstallDialog(productNames);
        DialogService.Instance.ShowDialog(dialog)
            .Dismissible(true)
            .OnDismissed(() => dialog._answer.TrySetResult(null))
            .Show();
        return dialog._answer.Task;
    }
}
