namespace MeldeTix.UI.Core;

/// <summary>
/// JSON values stored with the active licence: they follow the licence code, not the app.
/// </summary>
public interface ILicenseBoundData
{
    /// <summary>False when no licence is active or the licence is not stored.</summary>
    bool TryLoad(string key, out string? json);

    /// <summary>False when no licence is active or the value could not be stored.</summary>
    bool TrySave(string key, string json);
}
