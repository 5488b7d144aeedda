/*
 * Defines a company's document style: its title block fields, list header and plot layouts, plot
 * scale rounding and extra logos, saved as JSON under the names in JsonPropertyName. Built-in
 * fields are known by fixed ids, and a field whose id is not among them counts as custom.
 * Normalize repairs a loaded field list, and Clone gives a copy whose fields can be edited apart
 * from the original.
 */
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Models;

/// <summary>
/// One field of a company's title block: what it shows, the label printed
/// before it, and whether it is shown at all.
/// </summary>
public sealed class TitleBlockField
{
    /// <summary>
    /// Each new field gets a fresh 32-character GUID; the built-in fields overwrite it with one of
    /// the fixed ids.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Saved as the enum member's name, not its number.
    /// </summary>
    [JsonPropertyName("kind")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TitleBlockFieldKind Kind { get; set; }

    [JsonPropertyName("label")]
    public string Label { get; set; } = string.Empty;

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("visible")]
    public bool IsVisible { get; set; } = true;

    /// <summary>A field the company added itself rather than one of the built-in ones.</summary>
    [JsonIgnore]
    public bool IsCustom => !CompanyDocumentStyle.BuiltInIds.Contains(Id);

    /// <summary>
    /// The Id is kept, so the copy is custom exactly when the original is.
    /// </summary>
    public TitleBlockField Clone() => new()
    {
        Id = Id,
        Kind = Kind,
        Label = Label,
        Value = Value,
        IsVisible = IsVisible,
    };
}

/// <summary>
/// How a company's documents look: the title block's fields, the list header
/// and plot title block layouts, and the extra logos.
/// </summary>
public sealed class CompanyDocumentStyle
{
    /// <summary>
    /// Saved fields carry these ids. If one of these values changes, a stored field with the old id
    /// counts as custom, and Normalize adds the renamed built-in field again.
    /// </summary>
    public const string ProjectId = "project";
    public const string DocumentId = "document";
    public const string VenueId = "venue";
    public const string ClientId = "client";
    public const string DesignId = "design";
    public const string DrawnById = "drawnBy";
    public const string PreparedById = "preparedBy";
    public const string DateId = "date";
    public const string RevisionId = "revision";
    public const string PaperId = "paper";
    public const string CompanyId = "company";

    /// <summary>
    /// The comparison is ordinal, so "Project" with a capital letter is not the built-in "project"
    /// and counts as custom.
    /// </summary>
    internal static readonly HashSet<string> BuiltInIds = new(StringComparer.Ordinal)
    {
        ProjectId, DocumentId, VenueId, ClientId, DesignId, DrawnById,
        PreparedById, DateId, RevisionId, PaperId, CompanyId,
    };

    /// <summary>
    /// A style built in code, or read from JSON without "fields", starts with the defaults. A JSON
    /// null leaves Fields null until Normalize runs.
    /// </summary>
    [JsonPropertyName("fields")]
    public List<TitleBlockField> Fields { get; set; } = DefaultFields();

    /// <summary>
    /// Defaults to Full, the first enum value; PlotTitleBlock likewise defaults to Block.
    /// </summary>
    [JsonPropertyName("listHeader")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ListHeaderLayout ListHeader { get; set; }

    [JsonPropertyName("frameOnLists")]
    public bool FrameOnLists { get; set; }

    [JsonPropertyName("plotTitleBlock")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlotTitleBlockLayout PlotTitleBlock { get; set; }

    [JsonPropertyName("roundPlotScale")]
    public bool RoundPlotScale { get; set; } = true;

    [JsonPropertyName("extraLogos")]
    public List<DocumentLogo> ExtraLogos { get; set; } = new();

    /// <summary>
    /// Returns the first field with that id, or null.
    /// </summary>
    public TitleBlockField? Field(string id) => Fields.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// A missing field counts as not shown.
    /// </summary>
    public bool Shows(string id) => Field(id)?.IsVisible ?? false;

    /// <summary>Drops empty and repeated fields, and adds any built-in field
    /// that is missing, hidden.</summary>
    public void Normalize()
    {
        // Either list can be null after JSON gives it null, so both are reset before use.
        Fields ??= new List<TitleBlockField>();
        ExtraLogos ??= new List<DocumentLogo>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // seen.Add runs only for fields that have an id, so the first field of each id stays and
        // later ones go. For example, [project, custom, project] becomes [project, custom].
        Fields.RemoveAll(f => f == null || string.IsNullOrEmpty(f.Id) || !seen.Add(f.Id));
        // Each pass takes a fresh default list, so hiding the added fields never changes another
        // style. A style missing paper gets Paper appended last, hidden, and its other fields keep
        // their order.
        foreach (var field in DefaultFields())
        {
            if (seen.Contains(field.Id)) continue;
            field.IsVisible = false;
            Fields.Add(field);
        }
    }

    /// <summary>
    /// Fields are copied one by one, so editing the clone's fields leaves this style's fields
    /// untouched; logos go through their own Clone.
    /// </summary>
    public CompanyDocumentStyle Clone() => new()
    {
        Fields = Fields.Select(f => f.Clone()).ToList(),
        ListHeader = ListHeader,
        FrameOnLists = FrameOnLists,
        PlotTitleBlock = PlotTitleBlock,
        RoundPlotScale = RoundPlotScale,
        ExtraLogos = ExtraLogos.Select(l => l.Clone()).ToList(),
    };

    /// <summary>
    /// Returns a new list on each call, so callers may change it. Every field is visible except
    /// Company.
    /// </summary>
    public static List<TitleBlockField> DefaultFields() => new()
    {
        new TitleBlockField { Id = ProjectId, Kind = TitleBlockFieldKind.ProjectName, Label = "Project" },
        new TitleBlockField { Id = DocumentId, Kind = TitleBlockFieldKind.DocumentTitle, Label = "Drawing" },
        new TitleBlockField { Id = VenueId, Kind = TitleBlockFieldKind.ProjectText, Label = "Venue" },
        new TitleBlockField { Id = ClientId, Kind = TitleBlockFieldKind.ProjectText, Label = "Client" },
        new TitleBlockField { Id = DesignId, Kind = TitleBlockFieldKind.ProjectText, Label = "Design" },
        new TitleBlockField { Id = DrawnById, Kind = TitleBlockFieldKind.DrawnBy, Label = "Drawn by" },
        new TitleBlockField { Id = PreparedById, Kind = TitleBlockFieldKind.PreparedBy, Label = "Prepared by" },
        new TitleBlockField { Id = DateId, Kind = TitleBlockFieldKind.Date, Label = "Date" },
        new TitleBlockField { Id = RevisionId, Kind = TitleBlockFieldKind.Revision, Label = "Version" },
        new TitleBlockField { Id = PaperId, Kind = TitleBlockFieldKind.Paper, Label = "Paper" },
        new TitleBlockField { Id = CompanyId, Kind = TitleBlockFieldKind.Company, Label = "Company", IsVisible = false },
    };

    /// <summary>What a field of this kind is filled with, as the designer says it.</summary>
    public static string KindLabel(TitleBlockFieldKind kind) => kind switch
    {
        TitleBlockFieldKind.ProjectName => "Project name",
        TitleBlockFieldKind.DocumentTitle => "Drawing or list name",
        TitleBlockFieldKind.ProjectText => "Filled in per project",
        TitleBlockFieldKind.DrawnBy => "Filled in per project, else your name",
        TitleBlockFieldKind.Date => "Export date",
        TitleBlockFieldKind.Revision => "Version number",
        TitleBlockFieldKind.Paper => "Paper size (on a drawing with the scale next to it)",
        TitleBlockFieldKind.Company => "Company name",
        TitleBlockFieldKind.PreparedBy => "Your name (Settings › Company › Logos)",
        TitleBlockFieldKind.FixedText => "Fixed text",
        _ => kind.ToString(),
    };
}

/// <summary>What a title block field is filled with.</summary>
public enum TitleBlockFieldKind { ProjectName, DocumentTitle, ProjectText, DrawnBy, Date, Revision, Paper, Company, PreparedBy, FixedText }

/// <summary>The header of a list page.</summary>
public enum ListHeaderLayout { Full, Compact }

/// <summary>Where a plot's title block sits.</summary>
public enum PlotTitleBlockLayout { Block, Strip }
