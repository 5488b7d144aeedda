using System.Collections.Generic;
using System.Threading.Tasks;
using MeldeTix.UI.Tracking;

namespace MeldeTix.UI.Models;

/// <summary>
/// One of a fixture's own types, held by its key and shown by its name.
/// The list is read when needed rather than copied, so a type added later
/// shows up too.
/// </summary>
public sealed record CompanyFixtureType(string Key, string Name)
{
    /// <summary>
    /// A list that shows the record shows its name rather than the record's generated text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Where the type list comes from. Injected so the models never reference
/// the engine that supplies it directly.
/// </summary>
public static class CompanyFixtureTypes
{
    public static Func<Task<IReadOnlyList<CompanyFixtureType>>>? Provider { get; set; }

    public static async Task<IReadOnlyList<CompanyFixtureType>> LoadAsync()
    {
        // Copied first, so a Provider cleared between the check and the call cannot be invoked as
        // null.
        var provider = Provider;
        if (provider == null) return Array.Empty<CompanyFixtureType>();
        // Both a provider that throws and a task that faults or is cancelled end in the catch
        // below.
        try { return await provider(); }
        catch (Exception ex)
        {
            // A failed type list yields an empty one rather than an error.
            AppLogger.Log("[Company] fixture types failed: " + ex.Message);
            return Array.Empty<CompanyFixtureType>();
        }
    }

    /// <summary>The general fixture kinds, for use where no type list is loaded.</summary>
    public static IReadOnlyList<string> Kinds { get; } = new[]
    {
        "Spot", "Wash", "Beam", "Hybrid", "Profile", "PAR", "Pixel",
        "Strobe", "Blinder", "Fresnel", "Batten", "Laser", "Effect",
    };
}
