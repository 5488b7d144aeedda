using System.Text.Json.Serialization;

namespace MeldeTix.UI.Models;

/// <summary>
/// The keys of the fields a label can draw: the fixture fields, plus Plot,
/// which no fixture holds.
/// </summary>
public static class LabelFieldKeys
{
    /// <summary>The plot position a preview slot holds — where the fixture ends up.</summary>
    public const string Plot = "Plot";

    /// <summary>
    /// Plot is not a fixture field, so it is named here rather than looked up.
    /// </summary>
    public static string DisplayName(string key) =>
        key == Plot ? Plot : FixtureFields.NameOf(key);

    /// <summary>Every fixture field a legend can draw.</summary>
    public static IReadOnlyList<string> LegendFields { get; } =
        FixtureFields.All.Select(f => f.Key).ToArray();

    /// <summary>What a rule can test: the fixture's type among them, and the
    /// seven user fields.</summary>
    public static IReadOnlyList<string> RuleFields { get; } = new[]
    {
        "Model", "Purpose", "Universe",
        Plot, "PositionName", "FixtureId",
        "CircuitName", "Layer",
        "Class", "System", "Mode",
    }.Concat(Enumerable.Range(1, FixtureFields.UserFieldCount).Select(FixtureFields.UserField)).ToArray();
}

/// <summary>
/// What falls between two fields when a label stamps them.
/// </summary>
public static class LabelSeparators
{
    /// <summary>Value first, the separator as written, its reading word. The
    /// dot joins an address to its name ("138.Top Left Wash").</summary>
    public static IReadOnlyList<(string Value, string Display)> All { get; } = new[]
    {
        (".", "."), (" ", "Space"), (" / ", "/"), ("-", "-"),
        (" - ", "- with spaces"), (" · ", "·"), (":", ":"), (" | ", "|"), ("", "None")
    };
}

/// <summary>
/// The fields one row of a legend's label carries, how they are joined, and
/// how the row is lettered.
/// </summary>
public sealed class CompanyLabelRow
{
    /// <summary>The fields in reading order.</summary>
    [JsonPropertyName("fields")]
    public List<string> Fields { get; set; } = new();

    /// <summary>What comes between two fields.</summary>
    [JsonPropertyName("separator")]
    public string Separator { get; set; } = ".";

    /// <summary>The row's text size.</summary>
    [JsonPropertyName("size")]
    public LabelFieldSize Size { get; set; } = LabelFieldSize.Normal;

    /// <summary>The colour of the row's text.</summary>
    [JsonPropertyName("textColor")]
    public string TextColor { get; set; } = "#1A1A1A";

    /// <summary>The colour behind the row's text.</summary>
    [JsonPropertyName("fill")]
    public string Fill { get; set; } = "#FFFFFF";

    /// <summary>What the designer's table calls the row: the field names,
    /// joined by the separator as written.</summary>
    [JsonIgnore]
    public string FieldsText => string.Join(Separator,
                                            Fields.Select(LabelFieldKeys.DisplayName));

    /// <summary>The field names, leaving out any that begins with one already
    /// taken, joined by the trimmed separator (a space when it is blank).</summary>
    [JsonIgnore]
    public string ShortName
    {
        get
        {
            var names = new List<string>();
            foreach (var name in Fields.Select(LabelFieldKeys.DisplayName))
            {
                // Only earlier names are tested, case-insensitively. With "Unit", "Unit Number",
                // "Purpose" the middle one is dropped. In the order "Unit Number", "Unit", both
                // are kept.
                if (!names.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase))) names.Add(name);
            }
            // A separator of " " or "" becomes one space, and " - " becomes "-". The example above
            // with " / " gives "Unit/Purpose".
            return string.Join(string.IsNullOrWhiteSpace(Separator) ? " " : Separator.Trim(), names);
        }
    }

    /// <summary>
    /// The row, copied: a legend is cloned before it is edited, so that an
    /// unsaved change can be thrown away without taking the saved one with it.
    /// </summary>
    public CompanyLabelRow Clone() => new()
    {
        Fields = Fields.ToList(),
        Separator = Separator,
        Size = Size,
        TextColor = TextColor,
        Fill = Fill,
    };
}

/// <summary>
/// One legend on a company's labels: the rows of fields a fixture is named
/// by on a drawing. A legend whose rows name no field draws the fallback rows.
/// </summary>
public sealed class CompanyLabelLegend
{
    /// <summary>A GUID, because the name is what the user edits.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>The legend's name, as the designer shows it.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>One label per row.</summary>
    [JsonPropertyName("rows")]
    public List<CompanyLabelRow> Rows { get; set; } = new();

    /// <summary>
    /// A name of only spaces also shows as "Unnamed legend".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Unnamed legend" : Name;

    /// <summary>What the lists say: the rows' fields, joined.</summary>
    [JsonIgnore]
    public string FieldsText => string.Join(", ", Rows.Where(r => r.Fields.Count > 0).Select(r => r.FieldsText));

    /// <summary>Whether any row names the field.</summary>
    public bool Contains(string key) => Rows.Any(r => r.Fields.Contains(key));

    /// <summary>No row names a field.</summary>
    [JsonIgnore]
    public bool IsEmpty => Rows.All(r => r.Fields.Count == 0);

    /// <summary>What a legend drawing prints: the rows when any of them names
    /// a field, and the fallback rows when none does.</summary>
    [JsonIgnore]
    public IReadOnlyList<CompanyLabelRow> DrawnRows =>
        IsEmpty ? CompanyLabels.Fallback.Rows : Rows;

    /// <summary>The legend, copied — the designer edits a clone, so an unsaved
    /// change can be thrown away without taking the saved rows with it.</summary>
    public CompanyLabelLegend Clone() => new()
    {
        Id = Id,
        Name = Name,
        Rows = Rows.Select(r => r.Clone()).ToList(),
    };

    /// <summary>
    /// Lists that show the legend get its display name, never an empty string.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>The text size of a label row; saved as a number.</summary>
public enum LabelFieldSize { Large, Normal, Small }
