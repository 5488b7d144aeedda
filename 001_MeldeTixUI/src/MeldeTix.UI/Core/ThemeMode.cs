namespace MeldeTix.UI.Core;

/// <summary>The theme setting: dark, light, or whatever the system uses.</summary>
public enum ThemeMode
{
    Dark,
    Light,
    System
}
