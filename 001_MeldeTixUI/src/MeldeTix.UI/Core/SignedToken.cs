using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeldeTix.UI.Core;

/// <summary>
/// Offline ECDSA P-256 verifier for the two token shapes (spec §4.2/§7.2). Pure
/// crypto + JSON — no network. Token = base64url(payload-bytes) + "." +
/// base64url(raw r||s). Verified against our KEY REGISTRY (unknown kid → invalid).
/// </summary>
public static class SignedToken
{
    /// <summary>Registry: unknown kid → invalid. Seeded with the PRODUCTION
    /// key so every token we have ever shipped verifies offline; further
    /// keys are added via <see cref="AddKeyForTests"/> in tests.</summary>
    private static readonly ConcurrentDictionary<string, byte[]> Keys =
        new(StringComparer.Ordinal) { [ProductionKeyId] = Convert.FromBase64String(ProductionPublicKey) };
    public const string ProductionKeyId = "fp-2026-10";
    /// <summary>Tokens signed with this key are embedded in shipped
    /// binaries — never rotate it.</summary>
    private const string ProductionPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFLuIRJiEaxhIq1MaUMa63aZ4z9ubiwmEeMNxldtCdtMt5/vaM1K1d57uBGu20VAIZsVGGQRFKKXu970k0y9YMQ==";
    internal static void AddKeyForTests(string kid, string spkiBase64) => Keys[kid] = Convert.FromBase64String(spkiBase64);
    public const int Version = 1;

    /// <summary>Verify signature + version + typ + kid; return the payload element
    /// (caller reads claims), else null (no-license → invalid).</summary>
    public static JsonElement? Verify(string? token, string expectedType)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        int dot = token.IndexOf('.');
        // A dot at either end means an empty payload or signature. Only the first dot splits, so a
        // signature containing another dot fails decoding.
        if (dot <= 0 || dot == token.Length - 1) return null;
        // base64url is ASCII by definition, but the input is UNTRUSTED: a
        // payload with any other character is refused up front.
        string payload = token.Substring(0, dot);
        // Encoding.ASCII turns other characters into '?', so different strings could otherwise map
        // to the same signed bytes.
        foreach (char c in payload)
            if (c >= 128) return null;
        byte[] sig;
        try
        {
            sig = Base64Url.DecodeFromChars(token.AsSpan(dot + 1));
        }
        catch (FormatException) { return null; }
        // P-256 r and s are 32 bytes each. VerifyData on a byte array expects this fixed-width
        // form, not DER.
        if (sig.Length != 64) return null;                       // raw r||s

        // The payload's kid is an ATTACKER-controlled hint, so it does not
        // choose the key: the first registered key that verifies the
        // signature decides, and the claimed kid must then match it.
        var signed = Encoding.ASCII.GetBytes(payload);
        string? signingKid = null;
        foreach (var (kid, spki) in Keys)
        {
            try
            {
                // A registry key that fails to import or verify is skipped rather than ending the
                // search.
                using var p = ECDsa.Create();
                p.ImportSubjectPublicKeyInfo(spki, out _);
                if (p.VerifyData(signed, sig, HashAlgorithmName.SHA256))
                { signingKid = kid; break; }
            }
            catch (CryptographicException) { }
        }
        // The payload is decoded and parsed only after a signature matches, so the JSON parser
        // only ever sees signed bytes.
        if (signingKid is null) return null;

        // Payload: v, typ, kid match → claims. A payload that is not valid
        // base64url or JSON yields null. The root is cloned because the
        // document is disposed.
        try
        {
            var bytes = Base64Url.DecodeFromChars(payload.AsSpan());
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // v must be a JSON number that fits an int and equals Version; "1" as a string is
            // refused.
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int ver) || ver != Version) return null;
            if (!string.Equals(GetString(root, "typ"), expectedType, StringComparison.Ordinal)) return null;
            // typ and kid must both be JSON strings. A missing or non-string value reads as null
            // and fails the match.
            if (!string.Equals(GetString(root, "kid"), signingKid, StringComparison.Ordinal)) return null;
            return root.Clone();
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    private static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
