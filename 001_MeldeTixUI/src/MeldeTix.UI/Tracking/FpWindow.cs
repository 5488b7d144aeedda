using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Helpers;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Tracking;

/// <summary>
/// Base of every app window. Its template lays the window's content under three layers: sheets
/// (<see cref="Controls.SheetOverlay"/>, unless the content brings its own), dialogs
/// (<see cref="DialogOverlay"/>) and toasts (<see cref="ToastHost"/>). It remembers its position
/// and size (<see cref="SaveWindowBounds"/>; the main window is done by <see cref="WindowLifecycle"/>)
/// and hands key presses nobody handled to <see cref="ShortcutService"/>.
/// </summary>
public class FpWindow : Window
{
    public static readonly StyledProperty<bool> SaveWindowBoundsProperty =
        AvaloniaProperty.Register<FpWindow, bool>(nameof(SaveWindowBounds), true);

    /// <summary>Whether the window opens where and as large as it was last closed.</summary>
    public bool SaveWindowBounds
    {
        get => GetValue(SaveWindowBoundsProperty);
        set => SetValue(SaveWindowBoundsProperty, value);
    }

    private static readonly List<FpWindow> s_open = [];

    // Named like its type, so the call reads the same whether Register is static or not.
    private SheetOverlay? SheetOverlay;

    protected override Type StyleKeyOverride => typeof(Window);

    public FpWindow()
    {
        Template = new FuncControlTemplate<FpWindow>(BuildLayers);
        Opened += (_, _) => s_open.Add(this);
        Closed += (_, _) => s_open.Remove(this);
        Loaded += (_, _) =>
        {
            if (SheetOverlay is null)
                return;
            var isMain = IsMainWindow;
            SheetOverlay.WindowName = isMain ? "Main" : GetType().Name;
            SheetOverlay.Register(SheetOverlay.WindowName, isMain);
        };
    }

    private bool IsMainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow == this;

    private static bool Remembers(FpWindow w) =>
        w.SaveWindowBounds && PreferencesService.Preferences.RememberWindowPositions && !w.IsMainWindow;

    private Control BuildLayers(FpWindow window, INameScope scope)
    {
        var content = new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentProperty),
            [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentTemplateProperty),
            [!Layoutable.MarginProperty] = new TemplateBinding(PaddingProperty),
            [!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(HorizontalContentAlignmentProperty),
            [!ContentPresenter.VerticalContentAlignmentProperty] = new TemplateBinding(VerticalContentAlignmentProperty),
        };
        scope.Register(content.Name, content);

        var layers = new Panel { Children = { content } };
        var hasOwnSheets = (Content as ILogical)?.GetSelfAndLogicalDescendants().OfType<SheetOverlay>().Any() == true;
        SheetOverlay = hasOwnSheets ? null : new SheetOverlay();
        if (SheetOverlay is not null)
            layers.Children.Add(SheetOverlay);
        layers.Children.Add(new DialogOverlay());
        layers.Children.Add(new ToastHost());

        return new Panel
        {
            Children =
            {
                new Border { [!Border.BackgroundProperty] = new TemplateBinding(BackgroundProperty), IsHitTestVisible = false },
                new VisualLayerManager { Child = layers }
            }
        };
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        if (Remembers(this))
            WindowPositionService.LoadWindowPosition(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel && Remembers(this))
            WindowPositionService.SaveWindowPosition(this);
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        await ShortcutService.Instance.TryHandleAsync(e, this);
    }

    /// <summary>Closes every window except the main one (report, tutorial, ...).</summary>
    public static void CloseAllSecondaryWindows()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;
        foreach (var window in desktop.Windows.Where(w => w != desktop.MainWindow).ToList())
            window.Close();
    }

    /// <summary>Saves where the open windows are, for the ones that remember it.</summary>
    public static void SaveAllOpenWindowPositions()
    {
        foreach (var window in s_open.Where(Remembers).ToList())
            WindowPositionService.SaveWindowPosition(window);
    }
}
