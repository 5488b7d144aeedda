using System.Text.Json.Serialization;

namespace MeldeTix.UI.Models;

/// <summary>
/// How a company's Vectorworks title block fields are filled. MeldeTix
/// keeps its own fields with identifiers, and every stamp writes through
/// whichever title block field the company assigned here.
/// </summary>
public sealed class CompanyFieldMap
{
    /// <summary>One assignment per company-style field. The target may be a
    /// fixed slot (project, author, date…) or a user field.</summary>
    [JsonPropertyName("vectorworks")]
    public List<CompanyFieldMapping> Vectorworks { get; set; } = new();

    /// <summary>What you call your own fields. A user field without a name
    /// stamps nothing, so MeldeTix either fills it or leaves it alone.
    /// Index 0..6 is UserField1..7.</summary>
    [JsonPropertyName("userFieldNames")]
    public List<string> UserFieldNames { get; set; } = new();

    /// <summary>The name a user field stamps under, or null when it has none.</summary>
    public string? UserFieldName(int n)
    {
        // n is 1-based: n = 3 reads UserFieldNames[2]. Out of range or blank gives null.
        if (n < 1 || n > UserFieldNames.Count || string.IsNullOrWhiteSpace(UserFieldNames[n - 1])) return null;
        return UserFieldNames[n - 1].Trim();
    }

    public void SetUserFieldName(int n, string? name)
    {
        // The list is padded with blanks so index n-1 exists. Setting 5 on a list of 2 adds three
        // entries, and the new 3 and 4 stay blank. A null name is stored as empty, which reads
        // back as null.
        if (n < 1 || n > FixtureFields.UserFieldCount) return;
        while (UserFieldNames.Count < n) UserFieldNames.Add(string.Empty);
        UserFieldNames[n - 1] = name?.Trim() ?? string.Empty;
    }

    public CompanyFieldMap Clone() => new()
    {
        Vectorworks = Vectorworks.Select(m => m.Clone()).ToList(),
        UserFieldNames = UserFieldNames.ToList(),
    };
}

public sealed class CompanyFieldMapping
{
    /// <summary>The MeldeTix field that is filled.</summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    /// <summary>The title block's own record: ProjectName, DocumentTitle,
    /// VersionNumber…, or UserField1..UserField7 for a user field.</summary>
    [JsonPropertyName("target")]
    public string Target { get; set; } = string.Empty;

    public CompanyFieldMapping Clone() => new() { Source = Source, Target = Target };
}
