using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

namespace MeldeTix.UI.Core;

/// <summary>
/// The two axes of the appearance setting. Theme mode picks the Avalonia
/// theme variant; the colour look (the palette) is a pluggable resource
/// provider. Only one look is active at a time, and it is merged after the
/// base theme so its keys win lookup — later providers take precedence.
/// </summary>
public static class ThemeApplier
{
    /// <summary>
    /// The look currently merged, kept so the next ApplyLook removes exactly this one.
    /// </summary>
    private static Avalonia.Controls.IResourceProvider? s_look;

    /// <summary>
    /// Apply the theme variant chosen in preferences (startup and every
    /// settings save). A beta build keeps its own; no-op outside a running
    /// Avalonia application.
    /// </summary>
    public static void ApplyThemeMode()
    {
        if (Application.Current is null || AppInfo.IsBeta)
        {
            return;
        }

        // System maps to Default, which follows the OS setting.
        Application.Current.RequestedThemeVariant = PreferencesService.Preferences.ThemeMode switch
        {
            ThemeMode.Dark => ThemeVariant.Dark,
            ThemeMode.Light => ThemeVariant.Light,
            _ => ThemeVariant.Default
        };
    }

    internal static void ApplyBetaColors()
    {
        // Merges Colors-Beta.axaml on top of the active look.
        if (Application.Current is null)
        {
            return;
        }
        try
        {
            var uri = new Uri("avares://MeldeTix.UI/Theme/Colors/Colors-Beta.axaml");
            // The constructor's URI is only the base. Source names the file that is loaded.
            var overlay = new ResourceInclude(uri) { Source = uri };
            // A look applied later is added after this overlay, so the look's keys then win over
            // the beta colours.
            Application.Current.Resources.MergedDictionaries.Add(overlay);
        }
        catch
        {
            // a beta overlay that fails to load should not break startup;
            // stay on the resolved appearance rather than crashing
        }
    }

    /// <summary>
    /// Merge the look at <paramref name="source"/> on the application root,
    /// replacing the previous look; a null source removes the current look.
    /// </summary>
    public static void ApplyLook(Uri? source)
        => ApplyLook(source is null ? null : new ResourceInclude(source) { Source = source });

    /// <summary>
    /// Merge a constructed look <i>object</i> rather than a file. Only one
    /// look is ever active, so the previous one is removed first. Merged
    /// last so its overrides win key lookup.
    /// </summary>
    public static void ApplyLook(IResourceProvider? look)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        if (s_look is not null)
        {
            // Removed by reference, so only the provider added here goes.
            app.Resources.MergedDictionaries.Remove(s_look);
        }
        s_look = look;
        if (look is not null)
        {
            // Added last, so its keys win over everything merged before it.
            app.Resources.MergedDictionaries.Add(look);
        }
    }
}
