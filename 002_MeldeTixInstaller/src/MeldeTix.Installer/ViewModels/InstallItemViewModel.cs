using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using MeldeTix.Installer.Models;
using MeldeTix.Installer.Services;
using MeldeTix.UI.Controls;

namespace MeldeTix.Installer.ViewModels;

/// <summary>
/// One product's progress in the installing screen — states: waiting → installing →
/// waiting for close → installed, or skipped when the app was left open.
/// </summary>
public sealed class InstallItemViewModel : ViewModelBase
{
    public InstallItemViewModel(ProductRowViewModel row, bool allowReinstall = false)
    {
        Row = row;
        var product = row.Product;

        // Fixed when the item is built; it stays true after this install succeeds.
        IsNew = !product.IsInstalled;

        // The version that's installed right now — the one this install replaces.
        _installedBefore = product.IsInstalled ? product.InstalledVersion : null;

        // Every version with a download is listed. Unless reinstalling is allowed,
        // the version that's already installed can't be picked.
        Versions = (product.Versions ?? new List<VersionInfo>())
            .Where(v => v != null && v.HasDownload && v.Version != null)
            .Select((v, i) =>
            {
                // The index counts only entries that passed the filter, so "latest" marks the
                // first version with a download, taking the list as newest first.
                bool isLatest = i == 0;
                string label = LabelOf(v.Version!, isLatest, _installedBefore);
                bool enabled = allowReinstall || !ProductInfo.IsSameVersion(v.Version, _installedBefore);
                return new VersionChoice(v, label, enabled);
            })
            .ToList();

        // Default selection: the newest version that can be picked.
        _chosenVersion = Versions.FirstOrDefault(v => v.IsEnabled) ?? Versions.FirstOrDefault();
        // Runs after _chosenVersion is set because Action reads it. When every entry is disabled
        // the first is still chosen; with no entries ChosenVersion is null and Action falls back
        // to EffectiveVersion.
        UpdatePreState();
    }

    public ProductRowViewModel Row { get; }
    public ProductInfo Product => Row.Product;
    public string Name => Product.ProductName;

    /// <summary>Not installed yet — drives the small "NEW" marker.</summary>
    public bool IsNew { get; }

    /// <summary>
    /// All available versions the user can choose from, newest first. The first entry
    /// is the newest. <c>IsEnabled=false</c> marks versions that can no longer be picked
    /// (the one already installed).
    /// </summary>
    public IReadOnlyList<VersionChoice> Versions { get; }

    /// <summary>
    /// What the install bar should do. Fresh installs are always <c>Install</c>; otherwise
    /// it compares the picked version with the one that was installed before:
    /// same → reinstall, newer → update, older → downgrade.
    /// </summary>
    public InstallAction Action
    {
        get
        {
            if (_installedBefore == null)
                return InstallAction.Install;

            // Without a chosen version the product's effective version decides the action.
            string picked = ChosenVersion?.Info.Version ?? Product.EffectiveVersion;
            if (ProductInfo.IsSameVersion(picked, _installedBefore))
                return InstallAction.Reinstall;
            // Anything neither the same nor newer counts as a downgrade.
            return ProductInfo.IsNewer(picked, _installedBefore) ? InstallAction.Update : InstallAction.Downgrade;
        }
    }

    private VersionChoice? _chosenVersion;
    private readonly string? _installedBefore;

    public VersionChoice? ChosenVersion
    {
        get => _chosenVersion;
        set
        {
            // Dependents are only re-raised on a real change; UpdatePreState then refreshes the
            // badge for the new action.
            if (!SetField(ref _chosenVersion, value)) return;
            OnPropertyChanged(nameof(Action));
            OnPropertyChanged(nameof(SubText));
            UpdatePreState();
        }
    }

    /// <summary>Whether the user can pick a version in the dropdown.</summary>
    public bool CanChooseVersion => Versions.Count > 1 && !IsBusy && !IsInstalled;

    /// <summary>
    /// One small status line for this product. It changes with the version the
    /// user picks before install (e.g. "Update from 1.5 to 2.8"), so the list
    /// always says what will happen to THIS product — not what the launcher does.
    /// The picked version is only named here when no dropdown is showing it.
    /// </summary>
    public string SubText
    {
        get
        {
            string picked = Short(ChosenVersion?.Info.Version ?? Product.EffectiveVersion);
            // When the dropdown isn't shown the text must name the version itself; a downgrade
            // names only the installed one and leaves the rest to the "Older version" badge.
            bool versionFixed = !CanChooseVersion;
            string installed = Short(_installedBefore);
            return Action switch
            {
                InstallAction.Update =>
                    versionFixed ? $"Update from {installed} to {picked}" : $"Update from {installed}",
                InstallAction.Reinstall => versionFixed ? $"Reinstall {picked}" : "Reinstall",
                InstallAction.Downgrade => $"Installed: {installed}",
                _ => versionFixed ? $"New installation · {picked}" : "New installation",
            };
        }
    }

    /// <summary>Features don't launch; any other product can be opened after setup succeeds.</summary>
    public bool CanLaunch => !Product.IsFeatureProduct;

    private bool _openWhenDone;

    /// <summary>
    /// Seeded once, before the installs run — it's a choice made up front, not
    /// something that can be asked while a file is being written.
    /// </summary>
    public bool OpenWhenDone
    {
        get => _openWhenDone;
        set => SetField(ref _openWhenDone, value);
    }

    /// <summary>Whether the "open when done" option is shown at all.</summary>
    public bool ShowLaunchOption => CanLaunch;

    /// <summary>Once the product is installed, the option no longer applies.</summary>
    public bool LaunchOptionEnabled => !IsInstalled;

    public string OpenWhenDoneText => $"Open {Name} when done";

    private InstallOutcome? _outcome;

    /// <summary>How it ended, once it has — success, up to date, skipped, cancelled or failed.</summary>
    public InstallOutcome? Outcome
    {
        get => _outcome;
        private set
        {
            // Every property derived from Outcome or IsInstalled must be raised here, or bindings
            // keep the previous run's state.
            if (!SetField(ref _outcome, value)) return;
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(ShowFill));
            OnPropertyChanged(nameof(FillValue));
            OnPropertyChanged(nameof(LaunchOptionEnabled));
            OnPropertyChanged(nameof(CanOpen));
            OnPropertyChanged(nameof(CanChooseVersion));
            OnPropertyChanged(nameof(SubText));
        }
    }

    public bool IsInstalled => Outcome == InstallOutcome.Installed;

    private string _stateText = "";
    public string StateText
    {
        get => _stateText;
        private set
        {
            if (SetField(ref _stateText, value))
                OnPropertyChanged(nameof(HasState));
        }
    }
    public bool HasState => !string.IsNullOrEmpty(_stateText);

    /// <summary>
    /// What the badge says once a version has been picked, before the install starts.
    /// </summary>
    private void UpdatePreState()
    {
        // While running or finished, the badge shows progress or the result, so a late version
        // change must not overwrite it.
        if (IsBusy || Outcome.HasValue) return;
        if (Action != InstallAction.Downgrade)
        {
            StateText = "";
            StateVariant = BadgeVariant.Neutral;
            return;
        }
        StateText = "Older version";
        StateVariant = BadgeVariant.Warning;
    }

    private BadgeVariant _stateVariant = BadgeVariant.Neutral;
    public BadgeVariant StateVariant
    {
        get => _stateVariant;
        private set => SetField(ref _stateVariant, value);
    }

    private bool _offerOpen;

    private bool _isBusy;
    private double _progress;
    private bool _isIndeterminate;
    private bool _isWaitingForClose;
    private string? _error;
    private TaskCompletionSource<bool>? _retry;

    /// <summary>
    /// Also asks the install registry on each read, so the Open button needs the product actually
    /// found installed, not just a successful outcome.
    /// </summary>
    public bool CanOpen => _offerOpen && IsInstalled && InstallService.GetInstalledProduct(Product.ProductId) != null;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetField(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(ShowProgress));
            OnPropertyChanged(nameof(ShowFill));
            OnPropertyChanged(nameof(CanChooseVersion));
            OnPropertyChanged(nameof(SubText));
        }
    }

    /// <summary>
    /// While waiting for the app to close the progress is hidden; ShowFill keeps the bar visible in
    /// that state.
    /// </summary>
    public bool ShowProgress => IsBusy && !IsWaitingForClose;

    /// <summary>
    /// The cyan fill — moving while the build is being written, standing still at 100%
    /// once it's on disk. Kept separate from the waiting state, where the bar turns grey
    /// instead of disappearing.
    /// </summary>
    public bool ShowFill => ShowProgress || IsInstalled;

    /// <summary>
    /// Where the cyan fill stands. Progress only while busy; once this product is done
    /// it stays at 100% so a finished item never reads as stalled just because its
    /// <em>batch</em> is still running. Failures need no special case — nothing sets
    /// IsInstalled, so the bar goes with the item.
    /// </summary>
    public double FillValue => IsInstalled ? 100 : Progress;

    public double Progress { get => _progress; private set { if (SetField(ref _progress, value)) OnPropertyChanged(nameof(FillValue)); } }

    public bool IsIndeterminate { get => _isIndeterminate; private set => SetField(ref _isIndeterminate, value); }

    public bool IsWaitingForClose
    {
        get => _isWaitingForClose;
        private set
        {
            if (!SetField(ref _isWaitingForClose, value)) return;
            OnPropertyChanged(nameof(ShowProgress));
            OnPropertyChanged(nameof(ShowFill));
        }
    }

    public string WaitingText => $"Close {Name} to continue.";

    /// <summary>Set when this product's install didn't succeed — shown under its bar.</summary>
    public string? Error { get => _error; private set { if (SetField(ref _error, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(_error);

    /// <summary>Reset for another run — RetryOne reuses the same item, so a stale outcome would stick.</summary>
    public void Start()
    {
        // Clearing Outcome drops IsInstalled, so FillValue follows Progress again instead of
        // sticking at 100 from an earlier run.
        Outcome = null;
        Error = null;
        OfferOpen(false);
        // The "Starting" report has no percent, so the bar begins indeterminate at 0.
        Report(new InstallStatus(null, "Starting"));
        IsBusy = true;
    }

    /// <summary>Shows the current step and how far it has got.</summary>
    public void Report(InstallStatus status)
    {
        StateText = status.Label;
        StateVariant = BadgeVariant.Info;
        // A null percent means indeterminate, with Progress parked at 0.
        IsIndeterminate = status.Percent == null;
        Progress = status.Percent ?? 0;
    }

    /// <summary>Marks the item finished and says what to show.</summary>
    public void Finish(InstallResult result)
    {
        // Busy and waiting are cleared before Outcome is set, so properties raised by the Outcome
        // setter are computed from the final state.
        IsWaitingForClose = false;
        IsBusy = false;
        (StateText, StateVariant, Error) = result.Outcome switch
        {
            InstallOutcome.Installed => ("Installed", BadgeVariant.Success, null),
            InstallOutcome.Skipped => ("Skipped", BadgeVariant.Warning, $"{Name} was still running."),
            InstallOutcome.Cancelled => ("Cancelled", BadgeVariant.Neutral, null),
            _ => ("Failed", BadgeVariant.Error, result.Error),
        };
        // Set last; its setter raises IsInstalled, FillValue, CanOpen and the rest in one go.
        Outcome = result.Outcome;
    }

    /// <summary>
    /// The label for a version in the dropdown — the version number, plus short tags
    /// for the newest one and the one that's already installed.
    /// </summary>
    private static string LabelOf(string version, bool latest, string? installed)
    {
        string label = Short(version);
        if (latest) label += " · latest";
        if (ProductInfo.IsSameVersion(version, installed)) label += " · installed";
        return label;
    }

    /// <summary>Whether an Open button is offered for this product at all.</summary>
    public void OfferOpen(bool offer)
    {
        _offerOpen = offer;
        OnPropertyChanged(nameof(CanOpen));
    }

    /// <summary>
    /// Asks the user to close this product and waits for the answer given through
    /// <see cref="AnswerRetry"/>.
    /// </summary>
    public Task<bool> AskRetryAsync()
    {
        // Continuations run asynchronously so the install awaiting this answer doesn't resume
        // inline inside AnswerRetry's caller.
        _retry = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StateVariant = BadgeVariant.Warning;
        IsWaitingForClose = true;
        return _retry.Task;
    }

    public void AnswerRetry(bool retry)
    {
        IsWaitingForClose = false;
        // Taken and cleared first, so a second answer finds nothing pending; TrySetResult also
        // tolerates a task that is already complete.
        var pending = _retry;
        _retry = null;
        pending?.TrySetResult(retry);
    }

    private static string Short(string? version) => ProductRowViewModel.Short(version);
}
