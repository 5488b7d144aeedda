using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MeldeTix.UI.Core;

namespace MeldeTix.Licensing;

/// <summary>
/// Server-signed license token:
/// base64url(payload JSON) "." base64url(signature).
/// The signed payload is the ground truth for product access, expiry, and the device the
/// license is bound to.
/// </summary>
internal sealed record SignedLicense(
    string Kid,
    string Code,
    string ProductId,
    string? Type,
    string? Role,
    string[] Products,
    DateTime? ExpiresAt,
    string DeviceId,
    string? MachineId,
    bool Demo,
    string? Channel,
    DateTime IssuedAt,
    DateTime OfflineUntil);

internal static class LicenseSignature
{
    public static SignedLicense? Verify(string token)
    {
        if (SignedToken.Verify(token, "license") is not { } el) return null;

        try
        {
            // Missing "products" throws KeyNotFoundException and a non-array throws
            // InvalidOperationException, both caught below. Non-string entries are dropped
            // silently.
            var products = el.GetProperty("products").EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!).ToArray();
            return new SignedLicense(
                Kid: el.GetProperty("kid").GetString()!,
                Code: Required(el, "code"),
                ProductId: Required(el, "productId"),
                Type: OptionalString(el, "type"),
                Role: OptionalString(el, "role"),
                Products: products,
                ExpiresAt: OptionalDate(el, "expiresAt"),
                DeviceId: Required(el, "deviceId"),
                MachineId: OptionalString(el, "machineId"),
                Demo: el.TryGetProperty("demo", out var d) && d.ValueKind == JsonValueKind.True,
                Channel: OptionalString(el, "channel"),
                IssuedAt: el.GetProperty("iat").GetDateTimeOffset().UtcDateTime,
                OfflineUntil: el.GetProperty("offlineUntil").GetDateTimeOffset().UtcDateTime);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Missing or malformed kid, iat or offlineUntil also land here, so an incomplete
            // payload yields null rather than a partial license.
            PackageLog.Warn("License", $"Signed license is incomplete: {ex.Message}");
            return null;
        }
    }

    public const string ConnectOnceMessage = "Connect to the internet once to verify your license.";
    public const string UnverifiableResponseMessage = "License response could not be verified.";

    /// <summary>
    /// Verify the signature and that the token belongs to this license and device
    /// (code and device must match; machine must match when bound to one).
    /// Null means "no trustworthy signed proof": unverifiable, or the wrong service.
    /// </summary>
    /// <remarks>
    /// <paramref name="productId"/> is a *product-only* gate for unsigned services
    /// (no device/code binding, so a token can't be transplanted). For *licensed* services
    /// pass <see langword="null"/> to verify the base license (code + device) and then use
    /// <see cref="CoversProduct"/> per service: a license issued for one service is
    /// non-transferable by design, so binding its token to a second service would make that
    /// service's cache unverifiable and strand a paying user offline.
    /// </remarks>
    public static SignedLicense? VerifyFor(LicenseInfo license, string? productId, string deviceId, string? machineId)
    {
        if (Verify(license.Signed) is not { } signed) return null;
        // Only the stored code is trimmed. The signed code must match it exactly, ordinal.
        if (!IdComparer.EqualsOrdinal(signed.Code, license.Code.Trim())) return null;
        // case-insensitive: a re-emitted registration must never be orphaned by normalisation
        if (!string.Equals(signed.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) return null;
        // Machine binding is enforced only when both sides carry a machine id. An unbound token is
        // accepted on any machine.
        if (signed.MachineId is not null && machineId is not null
            && !string.Equals(signed.MachineId, machineId, StringComparison.OrdinalIgnoreCase)) return null;
        // A null productId skips the product gate entirely.
        if (productId is not null && !CoversProduct(signed, productId)) return null;
        return signed;
    }

    /// <summary>True when the signed license grants the given service or module.</summary>
    internal static bool CoversProduct(SignedLicense signed, string productId) =>
        // Ordinal: ids are case-significant, and the token is signature-protected, so a raw
        // product key like "printpilot" must NOT unlock "PrintPilot".
        IdComparer.EqualsOrdinal(signed.ProductId, productId) ||
        signed.Products.Any(p => p == "*" || IdComparer.EqualsOrdinal(p, productId));

    public static void Apply(LicenseInfo license, SignedLicense signed)
    {
        license.Verified = signed;
        license.Products = signed.Products;
        license.ExpiresAt = signed.ExpiresAt;
        // Demo status is the union of the signed flag and the local code check.
        license.IsDemo = signed.Demo || LicenseValidator.IsDemoCode(license.Code);
        // Type keeps its previous value when the token has none, while Role and Channel are
        // overwritten even with null.
        license.Type = signed.Type ?? license.Type;
        license.Role = signed.Role;
        license.Channel = signed.Channel;
        // ValidatedAt is the server's issue time, not the local clock.
        license.ValidatedAt = signed.IssuedAt;
    }

    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Without ExpiresAt the license never expires. The comparison is strict, so at exactly the
    /// expiry instant it is still valid.
    /// </summary>
    public static bool IsExpired(SignedLicense signed, DateTime nowUtc) =>
        signed.ExpiresAt is { } exp && exp < nowUtc;

    /// <summary>
    /// The wall clock is before this license was issued (tamper) or before anything we've seen
    /// (a clock wound back to un-expire a time-limited license).
    /// </summary>
    public static bool IsClockBehind(SignedLicense signed, DateTime nowUtc, DateTime? lastSeenUtc = null) =>
        nowUtc < signed.IssuedAt - ClockSkew || (lastSeenUtc is { } seen && nowUtc < seen - ClockSkew);

    public static OfflineAccess CheckOffline(SignedLicense? signed, DateTime nowUtc, int maxOfflineDays,
        DateTime? lastSeenUtc = null)
    {
        if (signed is null) return OfflineAccess.Unverified;
        // Order matters: demo is checked first, so a demo license never reports Expired or
        // ClockBehind, and expiry wins over a wound-back clock.
        if (signed.Demo) return OfflineAccess.Demo; // demo codes never expire
        if (IsExpired(signed, nowUtc)) return OfflineAccess.Expired;
        if (IsClockBehind(signed, nowUtc, lastSeenUtc)) return OfflineAccess.ClockBehind;
        // Two limits apply and whichever ends first wins: the server's OfflineUntil and
        // maxOfflineDays counted from IssuedAt. Issued on day 0 with OfflineUntil on day 30 and
        // maxOfflineDays 14, offline use ends after day 14.
        if (nowUtc > signed.OfflineUntil || nowUtc > signed.IssuedAt.AddDays(maxOfflineDays))
            return OfflineAccess.OfflinePeriodOver;
        return OfflineAccess.Ok;
    }

    // True when we've validated online recently; we only hit the server at this cadence.
    public static bool IsFresh(SignedLicense signed, DateTime nowUtc, int onlineRecheckHours,
        int maxOfflineDays, DateTime? lastSeenUtc = null) =>
        CheckOffline(signed, nowUtc, maxOfflineDays, lastSeenUtc) == OfflineAccess.Ok &&
        nowUtc - signed.IssuedAt <= TimeSpan.FromHours(onlineRecheckHours);

    private static string Required(JsonElement el, string name)
    {
        // An empty string counts as missing.
        if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String
                                                || v.GetString() is not { Length: > 0 } s)
            throw new KeyNotFoundException($"'{name}' is missing");
        return s;
    }

    private static string? OptionalString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTime? OptionalDate(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetDateTimeOffset().UtcDateTime : null;
}
