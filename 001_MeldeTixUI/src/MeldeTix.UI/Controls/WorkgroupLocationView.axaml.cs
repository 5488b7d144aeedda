using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Storage section body for picking or creating a workgroup: the one place
/// that turns one of those into a working library location.
/// </summary>
public partial class WorkgroupLocationView : UserControl
{
    /// <summary>
    /// The mode list is the workgroups followed by these two labels. Index Count means join and
    /// Count + 1 means create. With 3 workgroups: 0–2 are workgroups, 3 is join, 4 is create.
    /// </summary>
    private const string JoinLabel = "Join a workgroup…";
    private const string CreateLabel = "Start a new workgroup…";

    private IReadOnlyList<WorkgroupEntry> _workgroups = Array.Empty<WorkgroupEntry>();
    private string? _joinFolder;
    private string? _createFolder;
    /// <summary>
    /// True while Fill resets the lists, so OnModeChanged ignores the selection changes that
    /// causes.
    /// </summary>
    private bool _filling;

    public WorkgroupLocationView()
    {
        InitializeComponent();

        // A bare UserControl never raises CanApplyChanged; the embedding
        // section listens to it.
        foreach (var box in new[] { TakeLibraries, TakeInventory, TakeCompanies, TakeAgent })
            box.PropertyChanged += (_, e) =>
            {
                // Only tick changes can alter CanApply. Other property changes are ignored.
                if (e.Property == LabeledCheckBox.IsCheckedProperty)
                    CanApplyChanged?.Invoke();
            };
        Fill();
    }

    /// Point it at joining a workgroup rather than picking one. Has to run
    /// after the section is on screen: the section wires its controls when it
    /// is attached, and selecting before that runs the handler on controls
    /// that aren't wired yet.
    internal void ShowJoin() => ModeBox.SelectedIndex = _workgroups.Count;

    /// Point it at starting a new workgroup. Same attachment caveat.
    internal void ShowCreate() => ModeBox.SelectedIndex = _workgroups.Count + 1;

    /// Lists the workgroups and fills what the highlighted one can offer.
    private void Fill()
    {
        _filling = true;
        try
        {
            // Every index in ModeBox, FromBox and Chosen refers to this list, so it is replaced
            // only here.
            _workgroups = LibraryLocation.Workgroups;
            var items = _workgroups.Select(Label).Concat(new[] { JoinLabel, CreateLabel })
                .ToList();
            ModeBox.ItemsSource = items;
            // With no active entry FindIndex gives -1 and the list starts on 0. With no workgroups
            // at all, 0 is the join action.
            ModeBox.SelectedIndex = Math.Max(0, _workgroups.ToList()
                .FindIndex(w => w.IsActive));

            // FromBox lists only the workgroups, in the same order, so its index maps straight
            // into _workgroups.
            FromBox.ItemsSource = _workgroups.Select(w => w.Name).ToList();
        }
        finally
        {
            _filling = false;
        }
        // This runs after _filling is cleared, so the repaint also raises CanApplyChanged.
        Update();
    }

    private static string Label(WorkgroupEntry w) =>
        w.IsThisComputer ? "Just me on this computer" : w.Name;

    /// The entry the list is on, or null while on one of the tail actions.
    private WorkgroupEntry? Chosen =>
        ModeBox.SelectedIndex >= 0 && ModeBox.SelectedIndex < _workgroups.Count
            ? _workgroups[ModeBox.SelectedIndex]
            : null;

    private bool IsJoin => ModeBox.SelectedIndex == _workgroups.Count;
    private bool IsCreate => ModeBox.SelectedIndex == _workgroups.Count + 1;

    private void OnModeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while Fill resets the list, or before the named controls exist.
        if (_filling || FolderField == null) return;
        // Creating ticks every part to take. Joining or switching clears them all.
        SetTake(IsCreate);
        // What to move defaults to where you are now.
        FromBox.SelectedIndex = Math.Max(0, _workgroups.ToList().FindIndex(w => w.IsActive));
        Update();
    }

    private void SetTake(bool on)
    {
        foreach (var box in new[] { TakeLibraries, TakeInventory, TakeCompanies, TakeAgent })
            box.IsChecked = on;
    }

    private string ModeDescription()
    {
        if (IsJoin) return "Use the folder your team keeps the workgroup in";
        if (IsCreate) return "A new workgroup in a folder your team can reach: a server, Stack or OneDrive";
        var chosen = Chosen;
        if (chosen == null) return string.Empty;
        if (chosen.IsActive)
            return chosen.IsThisComputer
                ? "Fixtures, PDUs, companies and the rest stay on this computer"
                : "Shared with your team";
        return $"Switch to {chosen.Name}. Nothing moves: each workgroup keeps its own libraries and projects";
    }

    /// Whether the choice on screen can be acted on.
    public bool CanApply
    {
        get
        {
            // Any listed entry can be applied, the active one too: applying it confirms this
            // computer.
            if (Chosen != null) return true;
            // Joining needs a folder that resolves to a workgroup.
            if (IsJoin && LibraryLocation.ResolveWorkgroupFolder(_joinFolder) != null) return true;
            // Creating needs a folder, a non-blank name, and a folder that does not already hold a
            // workgroup.
            return IsCreate
                && !string.IsNullOrWhiteSpace(_createFolder)
                && !string.IsNullOrWhiteSpace(NameBox.Text)
                && LibraryLocation.ResolveWorkgroupFolder(_createFolder) == null;
        }
    }

    /// Whether acting would change the workgroup at all.
    public bool IsChange
    {
        get
        {
            if (IsJoin || IsCreate) return true;
            var chosen = Chosen;
            return chosen != null && !chosen.IsActive;
        }
    }

    /// A pick or a new folder changed what can be applied.
    public event Action? CanApplyChanged;

    /// <summary>
    /// Acts on it: switches the computer or creates the workgroup. False when
    /// the computer wasn't changed.
    /// </summary>
    public async Task<bool> ApplyAsync()
    {
        // The controls are read here on the UI thread. Run then works only on the captured record,
        // off the UI thread.
        var choice = Capture();
        var outcome = await Task.Run(() => Run(choice));
        Report(outcome);
        return outcome.Success;
    }

    /// The blocking version, for the Welcome screen, which stands before the
    /// window does and has nobody to await.
    public bool Apply()
    {
        // This blocks the caller for the whole change.
        var outcome = Run(Capture());
        Report(outcome);
        return outcome.Success;
    }

    private Choice Capture()
    {
        var parts = WorkgroupParts.None;
        if (TakeLibraries.IsChecked == true) parts |= WorkgroupParts.Libraries;
        if (TakeInventory.IsChecked == true) parts |= WorkgroupParts.Inventory;
        if (TakeCompanies.IsChecked == true) parts |= WorkgroupParts.Companies;
        if (TakeAgent.IsChecked == true) parts |= WorkgroupParts.Agent;
        // An out-of-range pick gives null, which falls back to the local workgroup folder below.
        var from = FromBox.SelectedIndex >= 0 && FromBox.SelectedIndex < _workgroups.Count
            ? _workgroups[FromBox.SelectedIndex]
            : null;
        // A name that is no longer offered falls back to this computer's own.
        return new Choice(
            IsJoin ? Mode.Join : IsCreate ? Mode.Create : Mode.Existing,
            Chosen,
            IsJoin ? _joinFolder : _createFolder,
            (NameBox.Text ?? string.Empty).Trim(),
            parts,
            from?.Path ?? AppPaths.LocalWorkgroupFolder);
    }

    private static Outcome Run(Choice choice)
    {
        try
        {
            switch (choice.Mode)
            {
                case Mode.Existing:
                    // The active entry is confirmed with a null message, so success shows no
                    // toast.
                    if (choice.Existing is { IsActive: true })
                    {
                        LibraryLocation.ConfirmThisComputer();
                        return new Outcome(true, null);
                    }
                    if (choice.Existing is { } existing)
                    {
                        LibraryLocation.SwitchTo(existing.Path);
                        return new Outcome(true, $"Working in {existing.Name}");
                    }
                    break;
                case Mode.Join:
                    if (choice.Folder != null)
                    {
                        var info = LibraryLocation.JoinWorkgroup(choice.Folder, choice.Parts, choice.From);
                        return new Outcome(true, $"Joined {info.Name}");
                    }
                    break;
                case Mode.Create:
                    if (choice.Folder != null)
                    {
                        LibraryLocation.CreateWorkgroup(choice.Folder, choice.Name, choice.Parts, choice.From);
                        return new Outcome(true, $"Workgroup {choice.Name} created");
                    }
                    break;
            }
            // Reached when the mode's required entry or folder is missing.
            return new Outcome(false, "Choose a folder first.");
        }
        catch (Exception ex)
        {
            // Every failure becomes an outcome with the exception message. Nothing is thrown to
            // the caller.
            AppLogger.Log($"[Workgroup] changing the workgroup failed: {ex.Message}");
            return new Outcome(false, ex.Message);
        }
    }

    /// The outcome goes back to the person, whether or not it worked.
    private static void Report(Outcome outcome)
    {
        if (outcome.Success)
        {
            if (outcome.Message != null)
                MeldeTixApp.ToastManager.CreateToast(outcome.Message).ShowSuccess();
        }
        else
        {
            MeldeTixApp.ToastManager.CreateToast("Workgroup not changed")
                .WithContent(outcome.Message ?? string.Empty)
                .ShowError();
        }
    }

    private enum Mode
    {
        Existing,
        Join,
        Create
    }

    private sealed record Choice(
        Mode Mode, WorkgroupEntry? Existing, string? Folder, string Name,
        WorkgroupParts Parts, string From);

    private sealed record Outcome(bool Success, string? Message);

    private async void OnChooseFolder(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var folder = await FilePicker.OpenFolderAsync(this,
            IsJoin ? "Choose the workgroup folder" : "Choose a folder for the workgroup");
        if (folder == null) return;
        if (IsJoin) _joinFolder = folder;
        else _createFolder = folder;
        Update();
    }

    private async void OnRemove(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This computer's own entry, and entries without a path, cannot be removed.
        if (Chosen is not { IsThisComputer: false } chosen || chosen.Path == null) return;
        var path = chosen.Path;
        if (!await DialogService.Instance.ConfirmAsync(
                $"Remove {chosen.Name} from this list?",
                chosen.IsActive
                    ? "You go on with the workgroup on this computer. The folder and everything in it stays for your team; join it again any time."
                    : "The folder and everything in it stays for your team; join it again any time.",
                "Remove", "Cancel"))
            return;

        try
        {
            LibraryLocation.Forget(path);
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Workgroup] removing from the list failed: {ex.Message}");
            MeldeTixApp.ToastManager.CreateToast("Not removed")
                .WithContent(ex.Message)
                .ShowError();
        }
        // The list is refilled even when Forget failed, so it shows what is stored now.
        Fill();
    }

    private void OnNameChanged(object? sender, TextChangedEventArgs e) => CanApplyChanged?.Invoke();

    /// Repaints what the highlighted row asks for.
    private void Update()
    {
        var joining = IsJoin;
        var creating = IsCreate;

        ModeRow.Description = ModeDescription();
        FolderField.IsVisible = joining || creating;
        NameRow.IsVisible = creating;
        // What to take is picked when joining or creating, not when switching,
        // whose parts are already on disk.
        TakeRows.IsVisible = joining || creating;
        RemoveRow.IsVisible = Chosen is { IsThisComputer: false };
        // Each mode keeps its own folder, so switching between join and create does not lose the
        // other pick.
        FolderField.Path = joining ? _joinFolder : creating ? _createFolder : null;
        ControlAssist.SetHint(FolderField, joining ? JoinStatus() : creating ? CreateStatus() : string.Empty);
        CanApplyChanged?.Invoke();
    }

    /// What the chosen folder turns out to be when joining.
    private string JoinStatus()
    {
        if (string.IsNullOrWhiteSpace(_joinFolder)) return "Choose the folder your team uses";
        var folder = LibraryLocation.ResolveWorkgroupFolder(_joinFolder);
        if (folder == null) return "Not a MeldeTix workgroup";
        var info = LibraryLocation.ReadWorkgroupInfo(folder);
        var items = LibraryLocation.CountItems(Path.Combine(folder, "Libraries"));
        // Full paths are compared ignoring case and trailing separators. When the workgroup
        // resolved to another folder, the hint names it.
        var resolvedElsewhere = !string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'),
            Path.GetFullPath(_joinFolder).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
        return $"{info?.Name ?? "Workgroup"}, {items} items"
            + (resolvedElsewhere ? $", in {folder}" : string.Empty);
    }

    /// What the chosen folder turns out to be when creating one.
    private string CreateStatus()
    {
        if (string.IsNullOrWhiteSpace(_createFolder))
            return "An empty folder, or one where a workgroup folder may go";
        if (LibraryLocation.ResolveWorkgroupFolder(_createFolder) != null)
            return "Already has a workgroup: join it instead";
        try
        {
            // When the folder is not empty, the hint says the workgroup goes in a "MeldeTix
            // Workgroup" subfolder.
            return Directory.Exists(_createFolder)
                && Directory.EnumerateFileSystemEntries(_createFolder).Any()
                ? $"Not empty: the workgroup goes in {Path.Combine(_createFolder, "MeldeTix Workgroup")}"
                : "The workgroup goes in this folder";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Not reachable";
        }
    }
}
