// Stand-in for the licence API (not the real service): it ALWAYS refuses.
// A code is never found and a device is never released, so no licence can be activated through it.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MeldeTix.Stubs;

public static class LicenseApi
{
    /// <summary>Maps POST /license/validate and POST /license/removeDevice (the calls of LicenseValidator).</summary>
    public static void Map(WebApplication app)
    {
        app.MapPost("/license/validate", (JsonElement body) =>
            !HasCode(body) ? Results.BadRequest(new { error = "INVALID_FORMAT" })
            : string.IsNullOrWhiteSpace(Text(body, "deviceId")) ? Results.BadRequest(new { error = "ERROR" })
            : Results.NotFound(new { error = "NOT_FOUND" }));

        app.MapPost("/license/removeDevice", (JsonElement body) =>
            !HasCode(body) ? Results.BadRequest(new { error = "INVALID_FORMAT" })
            : Results.NotFound(new { error = "NOT_FOUND" }));
    }

    // A code is four groups of four letters or digits: AAAA-BBBB-CCCC-DDDD.
    private static bool HasCode(JsonElement body) =>
        Regex.IsMatch(Text(body, "code") ?? "", "^[A-Z0-9]{4}(-[A-Z0-9]{4}){3}$", RegexOptions.IgnoreCase);

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
