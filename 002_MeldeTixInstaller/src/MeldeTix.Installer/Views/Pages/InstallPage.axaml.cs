/*
 * Installs a list of product rows handed over by the caller and, optionally, completes a switch
 * from an old product by removing it once every new product is in. Prepare wraps each row in an
 * item view model, resets the switch state and shows the folder and shortcut options only where
 * they apply. RunAsync then installs the items that are not yet installed, one after another
 * through InstallRunner, sharing one cancellation source with CancelRunning. After that it runs
 * the switch removal, opens the checked products and reports the result. A four-value page state
 * drives every header, subtitle and button text through ShowState. The busy flag and BusyChanged
 * let the host window guard closing and going back while work runs.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.Installer.ViewModels;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Theme;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeTix.Installer.Views.Pages
{
    /// <summary>
    /// Installs and switches. It installs what it is handed and knows nothing
    /// about choosing: the dashboard decides what to hand over, because the
    /// workflow rules belong there and not in here.
    /// </summary>
    public partial class InstallPage : UserControl
    {
        /// <summary>
        /// Ready before a run, Running during one, Done when every item is installed and any switch
        /// has finished, Problem otherwise.
        /// </summary>
        private enum PageState { Ready, Running, Done, Problem }

        /// <summary>
        /// Bound to ItemsList; each entry is subscribed to OnItemPropertyChanged in Prepare and
        /// unsubscribed there before being replaced.
        /// </summary>
        private readonly ObservableCollection<InstallItemViewModel> _items = new ObservableCollection<InstallItemViewModel>();
        /// <summary>
        /// Names of the products launched after a successful run; ShowState shows them in the Done
        /// subtitle.
        /// </summary>
        private readonly List<string> _opening = new List<string>();

        /// <summary>
        /// Created fresh for each run and kept afterwards, so RunAsync can still check whether the
        /// run was cancelled after its loop.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Starts as the platform's default root in Prepare and is replaced by BrowseAsync; it is
        /// only sent to the installer while the location row is visible.
        /// </summary>
        private string _baseFolder = "";

        private bool _busy;
        private PageState _state = PageState.Ready;

        /// <summary>The install we are switching away from. Null for a plain install.</summary>
        private InstalledProduct _switchFrom;

        /// <summary>What the switch puts in its place.</summary>
        private List<string> _switchTo = new List<string>();

        /// <summary>Set once the old install has been removed, so a retry does not remove it again.</summary>
        private bool _switchDone;

        /// <summary>
        /// The install button discards RunAsync's result; listeners get it through Finished
        /// instead.
        /// </summary>
        public InstallPage()
        {
            InitializeComponent();

            ItemsList.ItemsSource = _items;

            BackButton.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
            InstallButton.Click += async (_, _) => await RunAsync();
            BrowseButton.Click += async (_, _) => await BrowseAsync();
        }

        /// <summary>True while work or removal is running. The window checks this before closing.</summary>
        public bool IsBusy => _busy;

        /// <summary>Raised when the page starts or stops working, so the window can guard closing and back.</summary>
        public event EventHandler<bool> BusyChanged;

        /// <summary>
        /// Carries the same success value that RunAsync returns.
        /// </summary>
        public event EventHandler<bool> Finished;

        public event EventHandler BackRequested;

        /// <summary>
        /// Install the given rows. The rows already know their action and their target version.
        /// </summary>
        public void Prepare(
            IReadOnlyList<ProductRowViewModel> rows,
            bool allowReinstall = false,
            InstalledProduct switchFrom = null,
            IReadOnlyList<string> switchTo = null)
        {
            // The switch fields are reset on every Prepare so a new page never inherits a finished
            // or half-finished switch.
            _switchFrom = switchFrom;
            _switchTo = switchTo?.ToList() ?? new List<string>();
            _switchDone = false;

            // Handlers are detached before clearing, so items from an earlier Prepare cannot
            // re-render this page.
            foreach (var old in _items)
                old.PropertyChanged -= OnItemPropertyChanged;
            _items.Clear();
            _opening.Clear();

            foreach (var row in rows)
            {
                var item = new InstallItemViewModel(row, allowReinstall);
                item.PropertyChanged += OnItemPropertyChanged;
                _items.Add(item);
            }

            // The location and shortcut options only matter when at least one item is a new
            // install; the location row is also hidden on macOS, and the shortcut option shows
            // only on Windows.
            var adding = _items.Any(i => i.IsNew);

            _baseFolder = PlatformHelper.GetDefaultInstallRoot();

            LocationInput.Text = _baseFolder;
            LocationRow.IsVisible = adding && !OperatingSystem.IsMacOS();
            ShortcutCheck.IsVisible = adding && OperatingSystem.IsWindows();
            ShortcutCheck.IsChecked = true;

            // Launchable items are pre-checked to open afterwards if they are new or are the
            // product the app was started for.
            foreach (var item in _items.Where(i => i.CanLaunch))
                item.OpenWhenDone = item.IsNew || IsFromApp(item);

            ResultAlert.IsVisible = false;
            SwitchAlert.IsVisible = _switchFrom != null;
            if (_switchFrom != null)
            {
                SwitchAlert.Message =
                    $"{_switchFrom.ProductName} is no longer on your license. After the switch it is removed from " +
                    $"this computer. Your projects and libraries stay, and your settings move to {ProductsPage.JoinNames(_switchTo)}.";
            }

            ShowState(PageState.Ready);
        }

        /// <summary>Whether this product is the one the app came to install.</summary>
        private static bool IsFromApp(InstallItemViewModel item)
        {
            // A preselect id wins over a reinstall id; only when both are null or empty is the
            // product name compared instead, ignoring case.
            var id = InstallerLaunchArgs.PreSelectProductId ?? InstallerLaunchArgs.ReinstallProductId;
            return string.IsNullOrEmpty(id)
                ? string.Equals(item.Name, InstallerLaunchArgs.PreSelectProductName, StringComparison.OrdinalIgnoreCase)
                : string.Equals(item.Product.ProductId, id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the prepared installs. Returns true when everything worked, so the
        /// dashboard can move to its success state.
        /// </summary>
        public async Task<bool> RunAsync()
        {
            // A second click during a run returns false without touching the page state.
            if (_busy)
                return false;

            // Only items not yet installed run, so "Try again" after a problem repeats just the
            // failed, skipped or cancelled ones.
            var todo = _items.Where(i => !i.IsInstalled).ToList();

            // Nothing left to install but a switch still needs its second half.
            if (todo.Count == 0)
            {
                // With nothing to install and no pending switch, this returns true without calling
                // ShowState or raising Finished; a pending switch instead falls through an empty
                // loop to reach the removal.
                if (_switchFrom == null || _switchDone)
                    return true;
            }

            // Null is passed when the location row is hidden, so a folder is only sent when the
            // user could see and change it.
            var baseFolder = LocationRow.IsVisible ? _baseFolder : null;
            // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
            var shortcut = ShortcutCheck.IsVisible && ShortcutCheck.IsChecked == true;

            SetBusy(true);
            _cts = new CancellationTokenSource();

            ResultAlert.IsVisible = false;
            ShowState(PageState.Running);

            // Collects across all items whether any failure was reported, for the closing message.
            var reported = false;

            try
            {
                for (var index = 0; index < todo.Count; index++)
                {
                    var item = todo[index];

                    if (todo.Count > 1)
                        SubtitleText.Text = $"{index + 1} of {todo.Count}";

                    // Once cancelled, each remaining item is marked Cancelled without being
                    // started.
                    if (_cts.IsCancellationRequested)
                    {
                        item.Finish(new InstallResult(InstallOutcome.Cancelled, null, false));
                        continue;
                    }

                    item.Start();

                    // The product's selected version is swapped for the version chosen on this
                    // item for the length of the install and restored right after.
                    var latest = item.Product.SelectedVersion;
                    item.Product.SelectedVersion = item.ChosenVersion?.Info ?? latest;

                    var request = new InstallRequest(
                        baseFolder,
                        item.IsNew && shortcut,
                        false);

                    // Progress and retry prompts go to this item's own callbacks; a prompt is
                    // answered through AnswerRetry, from the Retry or Skip buttons or from
                    // CancelRunning.
                    var result = await InstallRunner.RunAsync(
                        item.Product,
                        request,
                        item.Report,
                        item.AskRetryAsync,
                        _cts.Token);

                    item.Product.SelectedVersion = latest;
                    item.Finish(result);
                    // Lets the dashboard row pick up the new install state.
                    item.Row.Refresh();
                    reported |= result.Reported;
                }
            }
            finally
            {
                // In a finally block so the window stops guarding close even if an install throws.
                SetBusy(false);
            }

            // Checks all items, not only this run's, so items installed in an earlier attempt
            // count towards success.
            var succeeded = _items.All(i => i.IsInstalled);

            // The old install comes off after the new one is in place.
            string switchProblem = null;
            // The old product is removed only once, only after every new item is in place and only
            // if the run was not cancelled; busy is raised again so closing stays guarded during
            // removal.
            if (succeeded && _switchFrom != null && !_switchDone && !_cts.IsCancellationRequested)
            {
                SetBusy(true);
                SubtitleText.Text = $"Removing {_switchFrom.ProductName}...";
                try
                {
                    switch (await AppSwitch.CompleteAsync(_switchFrom, _switchTo, _cts.Token))
                    {
                        case SwitchOutcome.Done:
                            _switchDone = true;
                            break;
                        case SwitchOutcome.StillRunning:
                            switchProblem = $"Close {_switchFrom.ProductName} to finish the switch, then try again.";
                            break;
                        default:
                            switchProblem = $"Could not remove {_switchFrom.ProductName}. Please try again.";
                            break;
                    }
                }
                finally
                {
                    SetBusy(false);
                }

                // Success now depends on the removal, so a product that is still running or a
                // failed removal leaves the page in Problem with its message.
                succeeded = _switchDone;
            }

            // Only Failed outcomes count, not cancelled ones; for example three items with two
            // installed and one failed give "2 installed, 1 failed.".
            var failed = todo.Count(i => i.Outcome == InstallOutcome.Failed);
            if (failed > 0)
            {
                var installed = todo.Count(i => i.IsInstalled);
                ResultAlert.Message = (installed > 0
                    ? $"{installed} installed, {failed} failed."
                    : "Installation failed. See the details per product.")
                    + (reported ? " We were notified automatically." : "");
                ResultAlert.IsVisible = true;
            }
            else if (switchProblem != null)
            {
                ResultAlert.Message = switchProblem;
                ResultAlert.IsVisible = true;
            }

            // Cleared on every run so the Done subtitle never lists products opened by an earlier
            // one.
            _opening.Clear();
            if (succeeded && !_cts.IsCancellationRequested)
                _opening.AddRange(LaunchChecked());

            foreach (var item in _items)
                item.OfferOpen(!succeeded);

            // ShowState runs before Finished, so listeners see the final texts.
            ShowState(succeeded ? PageState.Done : PageState.Problem);

            Finished?.Invoke(this, succeeded);
            return succeeded;
        }

        /// <summary>Stops the current run. Anything still in the middle of a step says so.</summary>
        public void CancelRunning()
        {
            // Does nothing while the page is idle.
            if (!_busy)
                return;

            HeaderText.Text = "Stopping...";
            // Cancelling stops the loop before its next item; items waiting for an app to close
            // are answered "no" so their prompt does not hold the run.
            _cts?.Cancel();

            foreach (var item in _items.Where(i => i.IsWaitingForClose))
                item.AnswerRetry(false);
        }

        /// <summary>Opens the checked products. Returns their names.</summary>
        private List<string> LaunchChecked()
        {
            var opened = new List<string>();

            // The install record is looked up again to get the current install path, and items
            // without a record are skipped.
            foreach (var item in _items.Where(i => i != null && i.CanLaunch && i.OpenWhenDone))
            {
                var installed = InstallService.GetInstalledProduct(item.Product.ProductId);
                if (installed != null)
                {
                    InstallService.LaunchProduct(installed.InstallPath);
                    opened.Add(item.Name);
                }
            }

            // A switch from an app that was merged away may not be in this list,
            // because the new entries all came in through the product the app asked for.
            if (_switchFrom != null && _items.Count == 0)
            {
                // With no rows prepared for a switch, the new products are picked by name from
                // _switchTo among the installed products that IsPresent accepts.
                var fresh = InstallService.GetInstalledProducts()
                    .Where(p => _switchTo.Contains(p.ProductName, StringComparer.OrdinalIgnoreCase)
                                && InstallService.IsPresent(p));
                foreach (var installed in fresh)
                {
                    InstallService.LaunchProduct(installed.InstallPath);
                    opened.Add(installed.ProductName);
                }
            }

            return opened;
        }

        /// <summary>
        /// Raises BusyChanged on every call, even when the value does not change.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            BusyChanged?.Invoke(this, busy);
        }

        /// <summary>
        /// Re-renders the verb when an item's action changes, but only in Ready or Problem, because
        /// RunAsync sets the texts while running and when done.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InstallItemViewModel.Action) &&
                (_state == PageState.Ready || _state == PageState.Problem))
            {
                ShowState(_state);
            }
        }

        private void ShowState(PageState state)
        {
            _state = state;

            // Update or Reinstall wording needs every item to agree, and a switch overrides both;
            // a list holding one Update and one Reinstall reads "Install".
            var updating = _items.Count > 0 && _items.All(i => i.Action == InstallAction.Update);
            var reinstalling = _items.Count > 0 && _items.All(i => i.Action == InstallAction.Reinstall);
            var switching = _switchFrom != null;

            var verb = switching ? "Switch" : updating ? "Update" : reinstalling ? "Reinstall" : "Install";

            // Done has no reinstall wording, so a reinstall-only run ends with "Installation
            // complete".
            HeaderText.Text = state switch
            {
                PageState.Ready => "Ready to " + verb.ToLowerInvariant(),
                PageState.Running => switching ? "Switching..." : updating ? "Updating..." : reinstalling ? "Reinstalling..." : "Installing...",
                PageState.Done => switching ? "Switch complete" : updating ? "Update complete" : "Installation complete",
                _ => switching ? "The switch is not finished" : "Not everything was installed"
            };

            var installed = _items.Count(i => i.IsInstalled);

            // The first matching arm wins, so a list of opened products takes precedence over the
            // switch and update messages.
            SubtitleText.Text = state switch
            {
                PageState.Done when _opening.Count > 0 => "Opening " + ProductsPage.JoinNames(_opening) + "...",
                PageState.Done when switching => $"{_switchFrom.ProductName} was removed, your data stays",
                PageState.Done when updating => "Everything is up to date",
                PageState.Done => "Everything is installed",
                PageState.Problem when switching && _items.All(i => i.IsInstalled) => ProductsPage.JoinNames(_switchTo) + " " + (_switchTo.Count > 1 ? "are" : "is") + " installed",
                PageState.Problem => $"{installed} of {_items.Count} installed",
                _ when switching => "From " + _switchFrom.ProductName + " to " + ProductsPage.JoinNames(_switchTo),
                _ when _items.Count == 1 => _items[0].Name,
                _ => $"{_items.Count} products"
            };

            // The options take no part in an update, so they stay out of the way.
            OptionsCard.IsVisible = LocationRow.IsVisible || ShortcutCheck.IsVisible;
            // The options can be changed before the first run and before a retry, but not while
            // running or after success.
            var editable = state == PageState.Ready || state == PageState.Problem;
            LocationRow.IsEnabled = editable;
            ShortcutCheck.IsEnabled = editable;

            // After Done the install button is hidden; in Problem it reads "Try again" and runs
            // RunAsync again.
            BackButton.IsVisible = state == PageState.Ready || state == PageState.Problem;
            InstallButton.IsVisible = state != PageState.Done;
            InstallButton.IsEnabled = state != PageState.Running;
            InstallButton.Content = state == PageState.Problem ? "Try again" : verb;
            ControlAssist.SetShowProgress(InstallButton, state == PageState.Running);
        }

        /// <summary>
        /// Leaves the folder unchanged when there is no storage provider or the picker returns
        /// nothing; otherwise the first folder's local path is used.
        /// </summary>
        private async Task BrowseAsync()
        {
            var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (provider is null)
                return;

            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose install location",
                AllowMultiple = false
            });

            if (folders.Count == 0)
                return;

            _baseFolder = folders[0].Path.LocalPath;
            LocationInput.Text = _baseFolder;
        }

        /// <summary>
        /// Resolves the item from the clicked control's data context, giving null when it is not an
        /// install item.
        /// </summary>
        private static InstallItemViewModel ItemOf(object sender) =>
            (sender as Control)?.DataContext as InstallItemViewModel;

        private void OnRetryClick(object sender, RoutedEventArgs e) => ItemOf(sender)?.AnswerRetry(true);

        private void OnSkipClick(object sender, RoutedEventArgs e) => ItemOf(sender)?.AnswerRetry(false);

        /// <summary>
        /// Launches from a fresh install lookup and does nothing when the product is not installed.
        /// </summary>
        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            var item = ItemOf(sender);
            if (item is null)
                return;

            var installed = InstallService.GetInstalledProduct(item.Product.ProductId);
            if (installed != null)
                InstallService.LaunchProduct(installed.InstallPath);
        }
    }
}
