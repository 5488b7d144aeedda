namespace MeldeTix.UI.Controls;

/// <summary>A section of the settings page: reads its values when shown, writes them on save.</summary>
public interface IPreferenceSection
{
    void Load();
    void Save();
}
