using System.Text.Json.Serialization;

namespace MeldeTix.UI.Core;

/// <summary>
/// One way to choose a legend: a fixture's value for <see cref="Field"/>, either an exact
/// value or an inclusive range (an empty bound is open ended).
/// </summary>
public sealed class CompanyLabelRule
{
    /// <summary>
    /// Every new rule gets a fresh id; Clone keeps the same id, so a copy and its original share
    /// it.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("field")] public string Field { get; set; } = FixtureFields.UserField(1);
    [JsonPropertyName("op")] public CompanyLabelRuleOp Op { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; }
    [JsonPropertyName("from")] public string From { get; set; }
    [JsonPropertyName("to")] public string To { get; set; }
    [JsonPropertyName("legend")] public string LegendId { get; set; }

    public bool Matches(string value)
    {
        // A blank fixture value never matches, not even a range with one open end.
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value.Trim();
        if (Op == CompanyLabelRuleOp.Is)
            return !string.IsNullOrWhiteSpace(Value)
                && string.Equals(value, Value.Trim(), StringComparison.OrdinalIgnoreCase);
        // A range with both bounds blank matches nothing, rather than every fixture.
        if (string.IsNullOrWhiteSpace(From) && string.IsNullOrWhiteSpace(To)) return false;
        return AtLeast(value, From) && AtMost(value, To);
    }

    static bool AtLeast(string value, string bound) =>
        string.IsNullOrWhiteSpace(bound) || Compare(value, bound.Trim()) >= 0;

    static bool AtMost(string value, string bound) =>
        string.IsNullOrWhiteSpace(bound) || Compare(value, bound.Trim()) <= 0;

    /// <summary>Numeric when both sides are numbers, otherwise alphabetical.</summary>
    static int Compare(string a, string b)
    {
        // Numbers compare as numbers only when both sides parse, so "9" comes before "10"; if
        // either side is text, as with "A" against "10", both are compared as letters and "10"
        // comes before "9".
        if (double.TryParse(a, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double x)
            && double.TryParse(b, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double y))
            return x.CompareTo(y);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public string Description => Op == CompanyLabelRuleOp.Is
        ? $"{LabelFieldKeys.DisplayName(Field)} is \"" + Value + "\""
        : $"{LabelFieldKeys.DisplayName(Field)} {From} to {To}";

    /// <summary>
    /// Every property is a string or an enum, so this copy shares nothing with the original that
    /// can change.
    /// </summary>
    public CompanyLabelRule Clone() => new()
    {
        Id = Id, Field = Field, Op = Op, Value = Value, From = From, To = To, LegendId = LegendId
    };
}

/// <summary>
/// The whole label setup: any number of legends (each its own layout), the rules that pick one
/// per fixture, and which legend is used when none matches.
/// </summary>
public sealed class CompanyLabels
{
    [JsonPropertyName("legends")] public List<CompanyLabelLegend> Legends { get; set; } = new();
    [JsonPropertyName("rules")] public List<CompanyLabelRule> Rules { get; set; } = new();
    [JsonPropertyName("default")] public string DefaultLegendId { get; set; }

    /// <summary>The legend used when no rule matches.</summary>
    [JsonIgnore]
    public CompanyLabelLegend DefaultLegend =>
        Find(DefaultLegendId) ?? Legends.FirstOrDefault() ?? Fallback;

    public CompanyLabelLegend? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null : Legends.FirstOrDefault(l => l.Id == id);

    /// <summary>The label a fresh setup opens with: the classic three lines.</summary>
    public static CompanyLabelLegend Fallback { get; } = new()
    {
        Id = "default",
        Name = "Standard",
        Rows = NewRows()
    };

    public static List<CompanyLabelRow> NewRows() => new()
    {
        new CompanyLabelRow { Fields = { "FixtureId" }, TextColor = "#1A1A1A" },
        new CompanyLabelRow { Fields = { "Universe", "Address" }, Separator = "-", TextColor = "#C8323A" },
        new CompanyLabelRow { Fields = { "CircuitName", "CircuitNumber" }, Separator = "-", TextColor = "#1F5FBF" }
    };

    /// <summary>
    /// The legends and rules are copied one by one, so editing the copy leaves this setup as it
    /// was.
    /// </summary>
    public CompanyLabels Clone() => new()
    {
        Legends = Legends.Select(l => l.Clone()).ToList(),
        Rules = Rules.Select(r => r.Clone()).ToList(),
        DefaultLegendId = DefaultLegendId
    };
}

/// <summary>How a rule tests its field; saved as a number.</summary>
public enum CompanyLabelRuleOp { Is, Range }
