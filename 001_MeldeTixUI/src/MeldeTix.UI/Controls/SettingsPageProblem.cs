namespace MeldeTix.UI.Controls;

/// <summary>Probleem dat een instellingenpagina in de navigatie meldt.</summary>
public enum SettingsPageProblem
{
    None
}

/// <summary>
/// Inhoud van een instellingenpagina die zelf haar minimumhoogte bij een gegeven breedte opgeeft,
/// in plaats van <see cref="SettingsFillMinimum"/> te laten meten.
/// </summary>
public interface ISettingsFillMinimum
{
    double GetMinimumHeight(double width);
}
