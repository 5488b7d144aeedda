/*
 * Sends licence codes to the licence server and turns every outcome into a LicenseResult instead
 * of an exception. ValidateAsync posts the code, product and this device, reads the JSON body into
 * ValidateResponse, and maps a refusal code to a LicenseStatus. A licence is accepted only after
 * LicenseSignature verifies its signed token against the code, device, product and
 * MachineIdentity. Refused builds each failed result, with MessageFor as the fallback text.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using MeldeTix.UI.Core;

namespace MeldeTix.Licensing;

/// <summary>
/// Talks to the licence API. Endpoints are POST-only (JSON, camelCase): validate answers with
/// the licence and its signed token, or with a refusal code (NOT_FOUND, EXPIRED, ...);
/// removeDevice frees this device's slot.
/// </summary>
public class LicenseValidator
{
    /// <summary>
    /// One client is shared by every instance and call; a request that runs past 30 seconds is
    /// cancelled and surfaces as TaskCanceledException, which ValidateAsync reports as
    /// NetworkError.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Used only for reading answers, so "License" and "license" fill the same property; request
    /// bodies use default options and keep the anonymous objects' camelCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _baseUrl;

    /// <summary>
    /// Trailing slashes are cut, so a base ending in "/license/" becomes "/license" and the
    /// appended "/validate" never gives a double slash.
    /// </summary>
    public LicenseValidator(string licenseApiBaseUrl) => _baseUrl = licenseApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// Validates the code for this device. Only a licence whose signed token verifies for this
    /// code, device and product counts; an unreachable server gives <see cref="LicenseStatus.NetworkError"/>.
    /// </summary>
    public async Task<LicenseResult> ValidateAsync(string code, string? productId, string deviceId, string deviceName, bool @explicit)
    {
        ValidateResponse? parsed;
        try
        {
            var body = JsonSerializer.Serialize(new { code = code.Trim(), productId, deviceId, deviceName, @explicit });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // The status code is not checked: a refusal body is read the same way as a success,
            // and its Error field decides the outcome.
            using var response = await Http.PostAsync(_baseUrl + "/validate", content);
            // A body that is not JSON of this shape throws here and lands in the second catch as
            // Error.
            parsed = JsonSerializer.Deserialize<ValidateResponse>(await response.Content.ReadAsStringAsync(), JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Reached on connection failures and on the 30-second timeout.
            PackageLog.Warn("License", $"License server not reachable: {ex.Message}");
            return Refused(LicenseStatus.NetworkError);
        }
        catch (Exception ex)
        {
            // Any other exception, such as a JsonException from a malformed body, counts as a
            // server error rather than as being offline.
            PackageLog.Warn("License", $"License server answer unreadable: {ex.Message}");
            return Refused(LicenseStatus.Error);
        }

        // A body of literal JSON null deserializes to null without throwing.
        if (parsed == null)
            return Refused(LicenseStatus.Error);
        // A refusal wins even when a licence comes with it. StatusFor strips the underscores from
        // "PRODUCT_NOT_LICENSED" and parses the rest case-insensitively to ProductNotLicensed; a
        // null or unknown code, an undefined number, Valid or Unknown all become Error, so a
        // refusal can never report Valid.
        if (!string.IsNullOrWhiteSpace(parsed.Error) || parsed.License == null)
            return Refused(StatusFor(parsed.Error), parsed.Message, parsed.LicensedApps);

        // The signed token is the proof: it must name this code, this device and this product
        var license = parsed.License;
        // A missing or "*" product id is passed as null, so the token is checked without a
        // specific product.
        var signed = LicenseSignature.VerifyFor(license, productId is null or "*" ? null : productId, deviceId, MachineIdentity.Get());
        if (signed == null)
        {
            PackageLog.Warn("License", "License server answer has no valid signature for this code/device/product");
            return Refused(LicenseStatus.Error, LicenseSignature.UnverifiableResponseMessage);
        }
        LicenseSignature.Apply(license, signed);
        return new LicenseResult { HasLicense = true, Status = LicenseStatus.Valid, License = license };
    }

    /// <summary>Frees this device's slot on the licence; false when the server did not release it.</summary>
    public async Task<bool> RemoveDeviceAsync(string code, string deviceId)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { code = code.Trim(), deviceId });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(_baseUrl + "/removeDevice", content);
            // Any non-success status counts as not released; the body is not read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Every exception, timeouts included, becomes false, so callers need no try/catch.
            PackageLog.Warn("License", $"Device not released: {ex.Message}");
            return false;
        }
    }

    /// <summary>Plain-English explanation of a licence status.</summary>
    public static string MessageFor(LicenseStatus status) => status switch
    {
        LicenseStatus.Valid => "Your license is active.",
        LicenseStatus.Expired => "This license has expired.",
        LicenseStatus.Inactive => "This license has been deactivated.",
        LicenseStatus.ProductNotLicensed => "Your license does not include this app.",
        LicenseStatus.MaxDevices => "This license is in use on the maximum number of devices. Remove a device on the manage page first.",
        LicenseStatus.NotFound => "This license code does not exist. Check the code and try again.",
        LicenseStatus.InvalidFormat => "This is not a valid license code.",
        LicenseStatus.UserInactive => "Your account has been deactivated.",
        LicenseStatus.BuildTypeMismatch => "This version needs a different license (beta or release).",
        LicenseStatus.NetworkError => "Could not reach the license server. Check your internet connection and try again.",
        LicenseStatus.DeviceCooldown => "This license was recently moved to another device. This computer can be activated again after 24 hours.",
        LicenseStatus.DeviceRevoked => "This computer was removed from the license.",
        LicenseStatus.DeviceMismatch => "This license is registered to another device.",
        LicenseStatus.DemoOffline => "This demo license needs an internet connection when the app starts. Connect to the internet and try again.",
        LicenseStatus.DemoEnded => "This demo has ended. Thank you for joining!",
        LicenseStatus.AppUpdateRequired => "This version of the app is no longer supported. Update the app to continue.",
        LicenseStatus.VerificationRequired => "This license has to be verified first. Check your email and try again.",
        LicenseStatus.ValidationFailed => "Your license could not be verified right now. Try again later.",
        _ => "Your license could not be checked. Please try again later.",
    };

    /// <summary>Demo codes start with the group "DEMO".</summary>
    public static bool IsDemoCode(string? code) =>
        code?.Trim().StartsWith("DEMO-", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Refusal code ("NOT_FOUND", "PRODUCT_NOT_LICENSED", ...) to status; anything else is an error.</summary>
    private static LicenseStatus StatusFor(string? error) =>
        Enum.TryParse(error?.Replace("_", ""), ignoreCase: true, out LicenseStatus status)
        && Enum.IsDefined(status) && status is not (LicenseStatus.Valid or LicenseStatus.Unknown)
            ? status
            : LicenseStatus.Error;

    /// <summary>
    /// A blank server message falls back to MessageFor's text; apps default to an empty list, so
    /// LicensedApps is never null.
    /// </summary>
    private static LicenseResult Refused(LicenseStatus status, string? message = null, List<LicensedApp>? apps = null) => new()
    {
        Status = status,
        ErrorMessage = string.IsNullOrWhiteSpace(message) ? MessageFor(status) : message,
        LicensedApps = apps ?? [],
    };

    /// <summary>
    /// The shape of a validate answer: either License, or Error with an optional Message and, for
    /// ProductNotLicensed, the LicensedApps the server names.
    /// </summary>
    private sealed class ValidateResponse
    {
        public LicenseInfo? License { get; set; }
        public List<LicensedApp>? LicensedApps { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }
}
