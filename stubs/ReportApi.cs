// Stand-in for the MeldeTix report receiver (not the real service): keeps every crash, bug,
// feature request and feedback report posted to /reports, and lists them again on GET /reports.
using System.Collections.Concurrent;
using System.Text.Json;

namespace MeldeTix.Stubs;

public static class ReportApi
{
    private static readonly ConcurrentQueue<JsonElement> Kept = new();

    /// <summary>Every report received so far, oldest first.</summary>
    public static IReadOnlyList<JsonElement> Reports => Kept.ToArray();

    public static void Map(WebApplication app)
    {
        app.MapPost("/reports", (JsonElement report) =>
        {
            if (report.ValueKind != JsonValueKind.Object || !report.TryGetProperty("kind", out var kind)
                || kind.ValueKind != JsonValueKind.String)
                return Results.BadRequest(new { error = "A report needs a kind." });

            Kept.Enqueue(report.Clone());
            Console.WriteLine($"[reports] {kind.GetString()} from {Text(report, "appName")} {Text(report, "version")}: {Text(report, "message")}");
            return Results.Ok(new { received = true });
        });

        // ?kind=crash|bug|featurerequest|feedback narrows the list.
        app.MapGet("/reports", (string? kind) => Results.Json(
            Reports.Where(r => kind is null || string.Equals(Text(r, "kind"), kind, StringComparison.OrdinalIgnoreCase))));
    }

    private static string? Text(JsonElement report, string name) =>
        report.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
