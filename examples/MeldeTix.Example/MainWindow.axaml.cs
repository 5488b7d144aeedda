using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MeldeTix.Licensing;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Core.Updates;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Theme;
using MeldeTix.UI.Tracking;

namespace MeldeTix.Example;

/// <summary>The example's main window: one page per library job the installer does not reach.</summary>
public partial class MainWindow : FpWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Sections.Pages.Add(new ControlsPage());
        Add(OverlayButtons, "Show a toast", () =>
            MeldeTixApp.ToastManager.CreateToast("Saved").WithContent("The example saved nothing, quickly.").ShowSuccess());
        Add(OverlayButtons, "Open a sheet", () =>
        {
            var text = new TextBlock { Text = "A sheet. Close it with Esc, the close button or a click beside it." };
            Sheet.SetTitle(text, "Example sheet");
            SheetService.Instance.ShowSheet(text).Dismissible().OnClosed(() => Show("Sheet closed")).Show();
        });
        Add(OverlayButtons, "Message", async () =>
        {
            await DialogService.Instance.AlertAsync("Message", "Something worth knowing.");
            Show("Message closed");
        });
        Add(OverlayButtons, "Confirm", async () =>
            Show($"Confirm: {await DialogService.Instance.ConfirmAsync("Confirm", "Go on?")}"));
        Add(OverlayButtons, "Destructive", async () =>
            Show($"Delete: {await DialogService.Instance.ConfirmDestructiveAsync("Delete everything?", "This cannot be undone.")}"));
        Add(OverlayButtons, "Save, discard or cancel", async () =>
            Show($"Save changes: {await DialogService.Instance.SaveChangesAsync("Save changes?", "You have unsaved changes.")}"));
        Add(OverlayButtons, "Prompt", async () =>
            Show($"Name: {await DialogService.Instance.PromptTextAsync("Rename", "Stage left") ?? "(cancelled)"}"));
        Add(OverlayButtons, "Pick one", async () =>
            Show($"Picked: {await DialogService.Instance.PickAsync("Pick a colour", ["Red", "Green", "Blue"], s => s) ?? "(cancelled)"}"));
        Add(OverlayButtons, "Sign in", async () =>
        {
            CredentialStorage.Instance.TryGet("example", out string user, out _);
            LoginResult login = await DialogService.Instance.LoginAsync("Sign in", $"Remembered user: {(user.Length > 0 ? user : "none")}", rememberMeOption: true);
            if (login.Success && login.RememberMe) CredentialStorage.Instance.TrySave("example", login.Username, login.Password);
            Show(login.Success ? $"Signed in as {login.Username}" : "Sign-in cancelled");
        });
        Add(OverlayButtons, "Report a bug", ShowBugReport);
        Add(OverlayButtons, "Check for updates", () => UpdateFlow.CheckNowAsync());

        Add(LicenseButtons, "Open the licence sheet", () => LicenseService.Instance.ShowSheet());
        Add(LicenseButtons, "App no longer on the licence", () =>
        {
            var sheet = new AppSwitchedSheet
            {
                AppName = AppInfo.AppName,
                LicensedApps = [new LicensedApp { ProductName = "MeldeTix Other" }],
                OpenInstallerAsync = () => UpdateService.OpenInstallerForSwitchAsync(App.ProductId),
            };
            sheet.UseAnotherLicense = () => { SheetService.Instance.Close(sheet); LicenseService.Instance.ShowSheet(); };
            Sheet.SetShowCloseButton(sheet, true);
            SheetService.Instance.ShowSheet(sheet).Dismissible().Show();
        });

        Add(CompanyButtons, "Save", async () =>
        {
            CompanyProfile draft = WithSavedStyle();
            // Off the UI thread: saving over somebody's later save asks on it first.
            await Task.Run(() => CompanyService.Commit(draft));
            CompanyLogos.Save();
            LoadCompany();
            CompanyLogos.Load();
            MeldeTixApp.ToastManager.CreateToast("Company saved").ShowSuccess();
        });
        Add(CompanyButtons, "House style", () => CompanyStyleSheet.Show(CompanyButtons));
        Add(CompanyButtons, "Export", async () =>
        {
            if (await FilePicker.SaveFileAsync(this, "Export company") is { } path) CompanyService.ExportFile(WithSavedStyle(), path);
        });
        Add(CompanyButtons, "Import", async () =>
        {
            if (await FilePicker.OpenFileAsync(this, "Import company") is not { } path) return;
            try
            {
                // Into the page's draft: the company being edited keeps its id and place, and Save commits it.
                CompanyProfile imported = CompanyService.ImportFile(path);
                (imported.Id, imported.CreatedAt) = (_draft.Id, _draft.CreatedAt);
                // A file without a logo clears the one stored.
                imported.PendingLogo ??= "";
                imported.PendingSquareLogo ??= "";
                ShowCompany(imported, styleImported: true);
            }
            catch (Exception e) when (e is JsonException or InvalidDataException)
            {
                MeldeTixApp.ToastManager.CreateToast("Not imported").WithContent("This file is not a company profile file.").ShowError();
            }
        });
        ApplyWorkgroup.Click += async (_, _) =>
        {
            if (WorkgroupHost.Content is WorkgroupLocationView view && await view.ApplyAsync()) LoadWorkgroup();
        };
        LoadWorkgroup();

        ShortcutService.Instance.Register("Ctrl+Shift+B", "Report a bug", ShowBugReport, alwaysActive: true);
        WindowLifecycle.HasUnsavedChangesCallback = () => UnsavedBox.IsChecked == true;
        WindowLifecycle.SaveOnCloseCallback = () =>
        {
            AppLogger.Log("[EXAMPLE] saved before closing");
            UnsavedBox.IsChecked = false;
            return Task.CompletedTask;
        };
        WindowLifecycle.StartupSheetsCallback = async _ =>
        {
            await OnboardingService.ShowIfNeededAsync();
            // The preferences loaded before the setup show what it saved and copied; the company page loads after it,
            // on the open window, where the edit lock can say who else is editing.
            Preferences.Load();
            LoadCompany();
            CompanyLogos.Load();
            if (App.RequireLicense) await LicenseService.Instance.ShowAsync();
            else await LicenseService.Instance.VerifyOnStartupAsync();
            if (await UpdateService.RunStartupCheckAsync() is not null) UpdateFlow.ShowUpdateSheet();
            Updates.Load();
        };
        // Preferences are kept when the window closes.
        Closing += (_, _) =>
        {
            Preferences.Save();
            PreferencesService.Save();
        };
        Closed += (_, _) => _companyEdit.End();
        // A company saved elsewhere (the house style sheet, the setup, another user) shows here while the page has no edits of its own.
        CompanyService.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            if (_loaded is not null && !_styleImported && Snapshot() == _loaded) LoadCompany();
        });
        Loaded += (_, _) =>
        {
            CrashReporter.NotifyIfCrashed();
            Preferences.Load();
        };
    }

    private CompanyProfile _draft = null!;

    // Others on the workgroup see who has the company open, and a save over their later one asks first.
    private readonly ItemEditTracker _companyEdit = new(() => CompanyService.Store, "company");

    private void LoadCompany()
    {
        // With no company yet, the page edits a draft that Save commits; the first-run setup still asks for one.
        ShowCompany(CompanyService.Company?.Clone() ?? new CompanyProfile { Name = "My company" });
        _loaded = Snapshot();
        // Begun again, so the version a save is checked against is the one the page shows.
        _companyEdit.End();
        _companyEdit.Begin(CompanyService.Company?.Id);
    }

    // The draft as the page loaded it, to tell whether it has edits of its own.
    private string? _loaded;

    private string Snapshot() => JsonSerializer.Serialize(new { _draft, _draft.PendingLogo, _draft.PendingSquareLogo });

    private void ShowCompany(CompanyProfile draft, bool styleImported = false)
    {
        _draft = draft;
        _styleImported = styleImported;
        CompanyFields.Load(_draft);
        CompanyLabels.Load(_draft.Labels);
        CompanyFieldNames.Load(_draft.FieldMap);
        CompanyPrepare.Load(_draft.Prepare);
    }

    // The house style is saved by its own sheet; the page keeps that one, unless a file was imported.
    private bool _styleImported;

    private CompanyProfile WithSavedStyle()
    {
        if (!_styleImported) _draft.Style = CompanyService.Company?.Style.Clone() ?? _draft.Style;
        return _draft;
    }

    // The view fills its list once, so a new one is made after each change.
    private void LoadWorkgroup()
    {
        var view = new WorkgroupLocationView();
        view.CanApplyChanged += () => ApplyWorkgroup.IsEnabled = view.CanApply && view.IsChange;
        WorkgroupHost.Content = view;
        ApplyWorkgroup.IsEnabled = false;
    }

    private static void ShowBugReport() =>
        SheetService.Instance.ShowSheet(new BugReportSheet()).Dismissible().Show();

    private void Show(string result) => LastResult.Text = result;

    private static void Add(Panel panel, string text, Action click) => Add(panel, text, () => { click(); return Task.CompletedTask; });

    private static void Add(Panel panel, string text, Func<Task> click)
    {
        var button = new Button { Content = text, Classes = { "Outline" }, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
        button.Click += async (_, _) => await click();
        panel.Children.Add(button);
    }
}
