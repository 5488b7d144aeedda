using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldeTix.UI.Core;

/// <summary>One selectable Patch list column: an internal identifier plus the default display name.
/// The name is what the user sees; the key never changes.</summary>
public sealed record FixtureField(string Key, string DefaultName)
{
    /// <summary>The column's display name right now: the selected company's name for a user field,
    /// the default otherwise.</summary>
    public string Name => FixtureFields.NameOf(Key);

    /// <summary>True for UserField1–7.</summary>
    public bool IsUserField => FixtureFields.UserFieldNumber(Key) > 0;

    /// <summary>
    /// List controls show the current display name, so a company's user-field name shows without
    /// extra binding.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>The whole list of fields the Patch list knows, each with its default display name.</summary>
public static class FixtureFields
{
    public const string FixtureId = "FixtureId";
    public const string Model = "Model";
    public const string Manufacturer = "Manufacturer";
    public const string Mode = "Mode";
    public const string Universe = "Universe";
    public const string Address = "Address";
    public const string UniverseAddress = "UniverseAddress";
    public const string Footprint = "Footprint";
    public const string Position = "PositionName";
    public const string Purpose = "Purpose";
    public const string Circuit = "CircuitName";
    public const string CircuitNumber = "CircuitNumber";
    public const string Wattage = "Wattage";
    public const string Amperage = "Amperage";
    public const string IpAddress = "IpAddress";
    public const string Layer = "Layer";
    public const string Class = "Class";
    /// <summary>
    /// Keys are the string values, not the constant names: Position is "PositionName" and Circuit
    /// is "CircuitName".
    /// </summary>
    public const string System = "System";

    /// <summary>How many custom fields a company gets (UserField1–UserField7); their names are company data.</summary>
    public const int UserFieldCount = 7;

    /// <summary>
    /// Gives "UserField3" for 3. The class's own System constant hides the System namespace here,
    /// so the culture needs the global:: prefix. Invariant culture keeps the digit ASCII.
    /// </summary>
    public static string UserField(int n) => "UserField" + n.ToString(global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>1–7 for UserField1–UserField7, 0 for everything else.</summary>
    public static int UserFieldNumber(string key) =>
        key != null && key.Length == 10 && key.StartsWith("UserField", StringComparison.Ordinal) && key[9] is >= '1' and <= '7' ? key[9] - '0' : 0;

    /// <summary>
    /// For 3 this gives "User field 3", shown when no company supplies a name.
    /// </summary>
    public static string DefaultUserFieldName(int n) => "User field " + n.ToString(global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Built-in fields come first, then UserField1–7 in number order. Keys must be unique, because
    /// ToDictionary below throws on a duplicate while the type is being initialized.
    /// </summary>
    public static IReadOnlyList<FixtureField> All { get; } =
        new[]
        {
            new FixtureField(FixtureId, "FID"),
            new FixtureField(Model, "Type"),
            new FixtureField(Manufacturer, Manufacturer),
            new FixtureField(Mode, Mode),
            new FixtureField(Universe, Universe),
            new FixtureField(Address, Address),
            new FixtureField(UniverseAddress, "U.A"),
            new FixtureField(Footprint, Footprint),
            new FixtureField(Position, "Position"),
            new FixtureField(Purpose, Purpose),
            new FixtureField(Circuit, "Circuit"),
            new FixtureField(CircuitNumber, "Circuit #"),
            new FixtureField(Wattage, Wattage),
            new FixtureField(Amperage, Amperage),
            new FixtureField(IpAddress, "IP address"),
            new FixtureField(Layer, Layer),
            new FixtureField(Class, Class),
            new FixtureField(System, System),
        }.Concat(Enumerable.Range(1, UserFieldCount).Select(n => new FixtureField(UserField(n), DefaultUserFieldName(n)))).ToArray();

    /// <summary>
    /// Ordinal comparison makes keys case-sensitive, so "fixtureid" is not found.
    /// </summary>
    private static readonly Dictionary<string, FixtureField> ByKey = All.ToDictionary(f => f.Key, StringComparer.Ordinal);

    public static FixtureField? Find(string key) => key != null && ByKey.TryGetValue(key, out var field) ? field : null;

    /// <summary>Alternative property names that map onto a canonical field key.</summary>
    private static readonly Dictionary<string, string> PropertyAliases = new(StringComparer.Ordinal)
    {
        ["FootprintDisplay"] = Footprint,
        ["SystemDisplay"] = System,
        ["SystemName"] = System,
        ["NetworkAddress"] = IpAddress,
    };

    /// <summary>
    /// Maps a property name to its field key: a field key returns itself and an alias returns its
    /// target ("SystemName" gives "System"). Null, empty or unknown names give null.
    /// </summary>
    public static string? KeyForProperty(string? property)
    {
        if (string.IsNullOrEmpty(property)) return null;
        if (ByKey.ContainsKey(property)) return property;
        return PropertyAliases.TryGetValue(property, out var canonical) ? canonical : null;
    }

    /// <summary>The display name for a field key under the selected company; the key itself for an
    /// unknown key, and for a UserField the company's own name or the default.</summary>
    public static string NameOf(string key)
    {
        // A null key gives an empty name instead of throwing.
        if (key == null) return string.Empty;
        var user = UserFieldNumber(key);
        // With no company selected, or no company name for that field, UserField3 reads "User
        // field 3". A key that is not a field is shown as is.
        return user > 0
            ? CompanyService.Company?.FieldMap.UserFieldName(user) ?? DefaultUserFieldName(user)
            : ByKey.TryGetValue(key, out var field) ? field.DefaultName : key;
    }

    /// <summary>Universe.Address as "1.001", zero-padded address; empty when either value isn't set.</summary>
    public static string FormatUniverseAddress(int universe, int address) =>
        universe <= 0 || address <= 0 ? string.Empty : universe.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + "." + address.ToString("000", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Fires when the company changes, so field names can be re-read.</summary>
    public static event Action? NamesChanged;

    static FixtureFields()
    {
        // Runs once, before the first use of any member, and the subscription stays for the
        // process. NamesChanged only relays company changes after that first use.
        CompanyService.Changed += () => NamesChanged?.Invoke();
    }
}
