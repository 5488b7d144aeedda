using System;
using System.Reflection;

namespace MeldeTix.Installer.ViewModels;

/// <summary>
/// The root view-model: the window title, the version shown, and the licence state.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private string _title = "MeldeTix Installer";
    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    private string _versionText = $"v{Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"}";
    public string VersionText
    {
        get => _versionText;
        set => SetField(ref _versionText, value);
    }

    private bool _isLicensed;
    public bool IsLicensed
    {
        get => _isLicensed;
        set => SetField(ref _isLicensed, value);
    }

    /// <summary>True while the server is checking the licence.</summary>
    private bool _isValidating;
    public bool IsValidating { get => _isValidating; set => SetField(ref _isValidating, value); }

    private string _licenseCode = string.Empty;
    public string LicenseCode
    {
        get => _licenseCode;
        set => SetField(ref _licenseCode, value);
    }

    private string _licenseName = string.Empty;
    public string LicenseName
    {
        get => _licenseName;
        set => SetField(ref _licenseName, value);
    }

    /// <summary>"release" or "beta".</summary>
    private string _licenseType = string.Empty;
    public string LicenseType
    {
        get => _licenseType;
        set => SetField(ref _licenseType, value);
    }

    /// <summary>
    /// Compared ignoring case, so "Beta" counts; any other value, including empty, is not beta.
    /// </summary>
    public bool IsBetaLicense => string.Equals(LicenseType, "beta", StringComparison.OrdinalIgnoreCase);

    /// <summary>What the server said when the entered licence was not valid.</summary>
    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        // HasError is recomputed on every assignment, even an unchanged one; null or empty clears
        // it.
        set { SetField(ref _errorMessage, value); HasError = !string.IsNullOrEmpty(value); }
    }

    private bool _hasError;
    public bool HasError { get => _hasError; set => SetField(ref _hasError, value); }

    /// <summary>
    /// Products the API reported that this licence includes — empty until a code has
    /// been validated.
    /// </summary>
    private string[] _licenseProducts = Array.Empty<string>();

    /// <summary>
    /// Arrays compare by reference in SetField, so assigning a new array with the same contents
    /// still notifies, while changing elements in place notifies nothing.
    /// </summary>
    public string[] LicenseProducts { get => _licenseProducts; set => SetField(ref _licenseProducts, value); }
}
