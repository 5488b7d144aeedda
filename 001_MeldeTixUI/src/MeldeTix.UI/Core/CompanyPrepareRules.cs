using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>
/// The margin kept below a cable's rated amps, as a percentage or a fixed number of amps.
/// </summary>
public sealed class CompanyPowerMargin
{
    /// <summary>
    /// With the default unit, Percent, a new margin means 10%.
    /// </summary>
    [JsonPropertyName("value")] public double Value { get; set; } = 10;
    [JsonPropertyName("unit")] public CompanyPowerMarginUnit Unit { get; set; }
    /// <summary>
    /// Scope is saved with the margin but plays no part in UsableAmps.
    /// </summary>
    [JsonPropertyName("scope")] public CompanyPowerMarginScope Scope { get; set; }

    /// <summary>
    /// For example, a 16 A rating with 10% leaves 14.4 A; with a 20 A margin it would be −4, which
    /// is clamped to 0, so the result is never negative.
    /// </summary>
    public double UsableAmps(double ratingAmps) =>
        Math.Max(0, Unit == CompanyPowerMarginUnit.Percent
            ? ratingAmps * (1 - Value / 100)
            : ratingAmps - Value);

    public CompanyPowerMargin Clone() => new()
    {
        Value = Value,
        Unit = Unit,
        Scope = Scope
    };
}

/// <summary>
/// Values that belong to preparation as a whole rather than one setting: the view direction and
/// the power margin.
/// </summary>
public sealed class CompanyPrepareRules
{
    [JsonPropertyName("viewDirection")]
    public CompanyViewDirection ViewDirection { get; set; }

    /// <summary>
    /// How much of each cable's rated capacity counts as usable.
    /// </summary>
    [JsonPropertyName("powerMargin")]
    public CompanyPowerMargin PowerMargin { get; set; } = new();

    public CompanyPrepareRules Clone() => new()
    {
        ViewDirection = ViewDirection,
        PowerMargin = PowerMargin.Clone()
    };
}

/// <summary>What a power margin's value counts in; saved as a number.</summary>
public enum CompanyPowerMarginUnit { Percent, Amps }

/// <summary>What a power margin is kept free on; saved as a number.</summary>
public enum CompanyPowerMarginScope { PerPhase, PerGroup }

/// <summary>Where left and right are seen from when numbering; saved as a number.</summary>
public enum CompanyViewDirection { FromFrontOfHouse, AroundCenter }
