/*
 * Stores JSON strings under a key, bound to the current license code, through LicenseStorage. The
 * code is read from the delegate on every call, so values follow whichever license is active at
 * that moment.
 */
using MeldeTix.UI.Core;

namespace MeldeTix.Licensing;

/// <summary>
/// Licensing-side implementation of <see cref="ILicenseBoundData"/> over <see cref="LicenseStorage"/>.
/// </summary>
internal sealed class LicenseBoundDataStore : ILicenseBoundData
{
    private readonly LicenseStorage _storage;
    private readonly Func<string?> _currentCode;

    public LicenseBoundDataStore(LicenseStorage storage, Func<string?> currentCode)
    {
        _storage = storage;
        _currentCode = currentCode;
    }

    public bool TryLoad(string key, out string? json)
    {
        json = null;
        var code = _currentCode();
        // With no current code it returns false with json null and never calls the storage.
        return !string.IsNullOrEmpty(code) && _storage.TryLoadBound(code, key, out json);
    }

    public bool TrySave(string key, string json)
    {
        var code = _currentCode();
        return !string.IsNullOrEmpty(code) && _storage.TrySaveBound(code, key, json);
    }
}
