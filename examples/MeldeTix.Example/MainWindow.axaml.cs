using Avalonia.Controls;
using Avalonia.Interactivity;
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

        Add(CompanyButtons, "Save", () =>
        {
            // The house style is saved by its own sheet; the page keeps that one.
            _draft.Style = CompanyService.Company?.Style.Clone() ?? _draft.Style;
            CompanyService.Commit(_draft);
            CompanyLogos.Save();
            LoadCompany();
            MeldeTixApp.ToastManager.CreateToast("Company saved").ShowSuccess();
        });
        Add(CompanyButtons, "House style", () => CompanyStyleSheet.Show(CompanyButtons));
        Add(CompanyButtons, "Export", async () =>
        {
            if (await FilePicker.SaveFileAsync(this, "Export company") is { } path) CompanyService.ExportFile(_draft, path);
        });
        Add(CompanyButtons, "Import", async () =>
        {
            if (await FilePicker.OpenFileAsync(this, "Import company") is not { } path) return;
            CompanyService.Commit(CompanyService.ImportFile(path));
            LoadCompany();
        });
        ApplyWorkgroup.Click += async (_, _) =>
        {
            if (WorkgroupHost.Content is WorkgroupLocationView view && await view.ApplyAsync()) LoadWorkgroup();
        };
        LoadCompany();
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
            if (App.RequireLicense) await LicenseService.Instance.ShowAsync();
            else await LicenseService.Instance.VerifyOnStartupAsync();
        };
        // Preferences are kept when the window closes.
        Closing += (_, _) =>
        {
            Preferences.Save();
            PreferencesService.Save();
        };
        Loaded += (_, _) =>
        {
            CrashReporter.NotifyIfCrashed();
            Preferences.Load();
        };
    }

    private CompanyProfile _draft = null!;

    private void LoadCompany()
    {
        _draft = (CompanyService.Company ?? CompanyService.Create("My company")).Clone();
        CompanyFields.Load(_draft);
        CompanyLogos.Load();
        CompanyLabels.Load(_draft.Labels);
        CompanyFieldNames.Load(_draft.FieldMap);
        CompanyPrepare.Load(_draft.Prepare);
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
