using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;
using MeldeTix.UI.Core;

namespace MeldeTix.UI.Controls;

public partial class CompanyFieldsView : UserControl
{
    CompanyProfile? _draft;
    bool _loading;
    IReadOnlyList<string> _suggested = Array.Empty<string>();

    public CompanyFieldsView()
    {
        InitializeComponent();
        ColorBox.ColorChanged += OnColorPicked;
        WideLogo.Changed += OnLogoChanged;
        SquareLogo.Changed += OnLogoChanged;
        WideLogo.LogoChosen += OnLogoChosen;
        SquareLogo.LogoChosen += OnLogoChosen;
    }

    public event Action? Changed;

    // Filled in by Load, read back on save.
    public CompanyProfile? Draft => _draft;

    // A new profile over the current one only when there is something to put in it.
    public bool HasContent =>
        _draft != null && (!string.IsNullOrWhiteSpace(_draft.Name)
                        || _draft.EffectiveLogoPath != null
                        || _draft.EffectiveSquareLogoPath != null);

    // `draft` is altered in place.
    public void Load(CompanyProfile draft)
    {
        // Setting NameBox.Text below would otherwise come back through OnNameChanged and raise
        // Changed during Load.
        _loading = true;
        try
        {
            _draft = draft;
            NameBox.Text = draft.Name;
            WideLogo.Load(draft);
            SquareLogo.Load(draft);

            var chosen = draft.EffectiveLogoPath ?? draft.EffectiveSquareLogoPath;
            _suggested = chosen == null ? Array.Empty<string>() : CompanyService.SuggestColors(chosen, 3);
            ShowColor();
        }
        finally { _loading = false; }
    }

    public void FocusName() => NameBox.Focus();

    void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        if (_loading || _draft == null) return;
        // A null box text becomes empty, never null.
        _draft.Name = NameBox.Text?.Trim() ?? string.Empty;
        Changed?.Invoke();
    }

    // A newly chosen logo brings the colours to suggest again, preferring the wide logo.
    void OnLogoChosen(string path)
    {
        if (_draft == null) return;
        // The path just chosen is used only when there is no effective wide logo.
        var chosen = _draft.EffectiveLogoPath ?? path;
        _suggested = CompanyService.SuggestColors(chosen, 3);
        if (string.IsNullOrEmpty(_draft.AccentColor) && _suggested.Count > 0)
            _draft.AccentColor = _suggested[0];   // the first adoption offers it straight away
        ShowColor();
        Changed?.Invoke();
    }

    void OnLogoChanged()
    {
        if (_draft == null) return;
        // Suggestions are cleared only when both logos are gone; removing one keeps them.
        if (_draft.EffectiveLogoPath == null && _draft.EffectiveSquareLogoPath == null)
        {
            _suggested = Array.Empty<string>();
            ShowColor();
        }
        Changed?.Invoke();
    }

    // A swatch is a readymade colour: picking one is choosing a colour, nothing else.
    void OnSwatchClick(object? sender, RoutedEventArgs e)
    {
        if (_draft == null || (sender as Control)?.DataContext is not CompanySwatch swatch) return;
        SetColor(swatch.Hex);
    }

    // Any colour, picked here.
    void OnColorPicked(object? sender, ColorChangedEventArgs e)
    {
        if (_loading) return;
        var c = e.NewColor;
        // Alpha is dropped; the stored form is six hex digits.
        SetColor($"#{c.R:X2}{c.G:X2}{c.B:X2}");
    }

    void OnNoColor(object? sender, RoutedEventArgs e) => SetColor(null);

    void SetColor(string? hex)
    {
        // Case is ignored and null matches null, so an equal colour or a second "no colour" raises
        // no Changed.
        if (_draft == null || string.Equals(_draft.AccentColor, hex, StringComparison.OrdinalIgnoreCase)) return;
        _draft.AccentColor = hex;
        ShowColor();
        Changed?.Invoke();
    }

    void ShowColor()
    {
        var current = _draft?.AccentColor;

        // Colours the logo offers, marked when one of them is the current colour; a custom colour shows in the box.
        var swatches = _suggested.Select(hex => new CompanySwatch(
            hex, "From your logo",
            string.Equals(hex, current, StringComparison.OrdinalIgnoreCase))).ToList();
        SwatchList.ItemsSource = swatches;
        SwatchList.IsVisible = swatches.Count > 0;
        NoColorButton.IsVisible = !string.IsNullOrEmpty(current);

        // Setting the box would otherwise come back as a colour chosen by hand.
        var wasLoading = _loading;
        _loading = true;
        // With no accent the box shows the neutral accent; text that doesn't parse shows gray and
        // leaves AccentColor as it is.
        try { ColorBox.Color = Color.TryParse(current ?? CompanyProfile.NeutralAccent, out var c) ? c : Colors.Gray; }
        finally { _loading = wasLoading; }
    }
}
