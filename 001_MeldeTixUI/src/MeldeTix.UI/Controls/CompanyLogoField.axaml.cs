using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using MeldeTix.UI.Core;
using MeldeTix.UI.Theme;

namespace MeldeTix.UI.Controls;

/// <summary>
/// One logo slot: a company's wide or square logo in a draft
/// (<see cref="Load"/>), optimised as it is picked, or your own logo
/// (<see cref="LoadYourLogo"/>), kept as picked until the owner saves it.
/// </summary>
public partial class CompanyLogoField : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<CompanyLogoField, string?>(nameof(Title));

    public static readonly StyledProperty<string?> InfoProperty =
        AvaloniaProperty.Register<CompanyLogoField, string?>(nameof(Info));

    public static readonly StyledProperty<CompanyLogoKind> KindProperty =
        AvaloniaProperty.Register<CompanyLogoField, CompanyLogoKind>(nameof(Kind));

    private CompanyProfile? _draft;
    private string? _yourLogo;
    private string? _yourChoice;
    private Bitmap? _preview;

    public CompanyLogoField()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => Show();
        DetachedFromVisualTree += (_, _) => ShowPreview(null);
    }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? Info { get => GetValue(InfoProperty); set => SetValue(InfoProperty, value); }

    public CompanyLogoKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>The logo was picked or removed.</summary>
    public event Action? Changed;

    /// <summary>A file was picked, with its path as picked.</summary>
    public event Action<string>? LogoChosen;

    /// <summary>Your logo as picked here: null when unchanged, empty when removed.</summary>
    public string? YourLogoChoice => _yourChoice;

    /// <summary>The path of the logo shown, or null.</summary>
    public object? Current => _draft is null
        ? _yourChoice is null ? _yourLogo : _yourChoice.Length == 0 ? null : _yourChoice
        : Kind == CompanyLogoKind.Square ? _draft.EffectiveSquareLogoPath : _draft.EffectiveLogoPath;

    /// <summary>Shows the draft's logo of this <see cref="Kind"/>; a pick goes into the draft.</summary>
    public void Load(CompanyProfile draft)
    {
        _draft = draft;
        SummaryText.IsVisible = false;
        Show();
    }

    /// <summary>Shows your stored logo; a pick is kept in <see cref="YourLogoChoice"/>.</summary>
    public void LoadYourLogo(string? path)
    {
        _draft = null;
        _yourLogo = path;
        _yourChoice = null;
        Show();
    }

    private void OnDropped(object? sender, FileDropEventArgs e)
    {
        if (e.Files.FirstOrDefault() is not { } path) return;
        if (_draft is null)
        {
            _yourChoice = path;
        }
        else
        {
            var result = CompanyService.UseLogo(_draft, Kind, path);
            SummaryText.Text = result is { TooSmall: true } ? result.Summary + ": may print soft" : result?.Summary;
            SummaryText.IsVisible = result is not null;
        }
        Show();
        LogoChosen?.Invoke(path);
        Changed?.Invoke();
    }

    private void OnCleared(object? sender, RoutedEventArgs e)
    {
        if (_draft is null)
            _yourChoice = string.Empty;
        else if (Kind == CompanyLogoKind.Square)
            (_draft.PendingSquareLogo, _draft.PendingSquareLogoSource) = (string.Empty, null);
        else
            (_draft.PendingLogo, _draft.PendingLogoSource) = (string.Empty, null);
        SummaryText.IsVisible = false;
        Show();
        Changed?.Invoke();
    }

    private void OnRejected(object? sender, FileRejectEventArgs e) =>
        MeldeTixApp.ToastManager.CreateToast(e.Reason).ShowWarning();

    private void Show()
    {
        var path = Current as string;
        ShowPreview(path);
        if (path is null) Zone.Clear();
        else Zone.SetFile(path);
    }

    // The zone lets go of the old picture before it is disposed.
    private void ShowPreview(string? path)
    {
        Zone.PreviewSource = null;
        _preview?.Dispose();
        _preview = path is null ? null : LogoImage.LoadBitmap(path, 512);
        Zone.PreviewSource = _preview;
    }
}
