using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MeldeTix.UI.Tracking;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace MeldeTix.UI.Helpers;

/// <summary>
/// Natuurlijke sorteerregel ("Natural"): tekst wordt teken voor teken zonder hoofdlettergevoeligheid
/// vergeleken, maar reeksen cijfers worden als getal vergeleken, zodat "Machine 2" vóór
/// "Machine 10" komt in plaats van de lexicografische volgorde "Machine 10", "Machine 2".
/// </summary>
public sealed class NaturalComparer : IComparer<object?>
{
    /// <summary>
    /// Stateless, so one shared instance serves all sorts.
    /// </summary>
    public static readonly NaturalComparer Instance = new();

    public int Compare(object? x, object? y)
    {
        // Null sorts before any non-null value; a ToString that returns null compares as empty
        // text.
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        return CompareStrings(x.ToString() ?? string.Empty, y.ToString() ?? string.Empty);
    }

    private static int CompareStrings(string a, string b)
    {
        int ia = 0, ib = 0;

        while (ia < a.Length && ib < b.Length)
        {
            char ca = a[ia], cb = b[ib];

            // When both positions start a digit run, the whole runs are compared as numbers
            // instead of char by char.
            if (char.IsDigit(ca) && char.IsDigit(cb))
            {
                int ea = ia; while (ea < a.Length && char.IsDigit(a[ea])) ea++;
                int eb = ib; while (eb < b.Length && char.IsDigit(b[eb])) eb++;

                // Leading zeros are dropped, so "007" and "7" compare equal here. After that a
                // longer run is the larger number: "10" (2 digits) beats "2" (1 digit). Comparing
                // length and then digits avoids parsing, so runs of any length cannot overflow.
                var na = a.AsSpan(ia, ea - ia).TrimStart('0');
                var nb = b.AsSpan(ib, eb - ib).TrimStart('0');

                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);

                int cmp = na.CompareTo(nb, StringComparison.Ordinal);
                if (cmp != 0) return cmp;

                ia = ea; ib = eb;
                continue;
            }

            // Outside digit runs, characters compare case-insensitively through their invariant
            // upper-case form.
            int cmpChar = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
            if (cmpChar != 0) return cmpChar;
            ia++; ib++;
        }

        // If one string runs out first, the shorter whole string sorts first. So "a1" precedes
        // "a01", even though their digit runs compared equal.
        return a.Length.CompareTo(b.Length);
    }
}

/// <summary>
/// Vergelijkt twee items aan de hand van een eigenschappenpad (bijvoorbeeld "Name"
/// of "Task.DurationMinutes"). Vergeleken wordt de uitkomst van het pad; een leeg pad vergelijkt
/// het item zelf. Een onbekende eigenschap levert null op, en null sorteert vóór andere waarden.
/// </summary>
public sealed class PropertyValueComparer : IComparer<object?>, IComparer
{
    private readonly string[]? _segments;
    private readonly IComparer<object?> _inner;
    private static readonly ConcurrentDictionary<(Type type, string name), PropertyInfo?> _propertyCache = new();

    public PropertyValueComparer(string propertyPath, IComparer<object?> inner)
    {
        // An empty or whitespace path, or one made only of dots, leaves _segments null, and the
        // items themselves are compared.
        _segments = string.IsNullOrWhiteSpace(propertyPath)
            ? null
            : propertyPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (_segments is { Length: 0 }) _segments = null;
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public int Compare(object? x, object? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        var vx = ResolveValue(x);
        var vy = ResolveValue(y);

        if (vx is null && vy is null) return 0;
        // Like null items, a null resolved value (a null property or an unknown name) sorts first
        // and never reaches _inner.
        if (vx is null) return -1;
        if (vy is null) return 1;

        return _inner.Compare(vx, vy);
    }

    private object? ResolveValue(object item)
    {
        if (_segments is null) return item;

        object? current = item;
        foreach (var segment in _segments)
        {
            if (current is null) return null;
            // The lookup uses the runtime type at each step, so lists that mix item types resolve
            // the property per type. Only public instance properties are found.
            var pi = GetCachedProperty(current.GetType(), segment);
            if (pi is null) return null;
            current = pi.GetValue(current);
        }

        return current;
    }

    /// <summary>
    /// A missing property is cached as null too, so an unknown name is not reflected on again.
    /// </summary>
    private static PropertyInfo? GetCachedProperty(Type type, string name)
        => _propertyCache.GetOrAdd((type, name),
            key => key.type.GetProperty(key.name, BindingFlags.Public | BindingFlags.Instance));
}

/// <summary>
/// Centrale sortering van lijsten en raster-views. Sort-spec-strings hebben de vorm
/// <c>"Naam DESC|Rule, Code"</c> (een property-pad, een optioneel ASC/DESC en een optioneel
/// <c>|RuleNaam</c>), met komma's voor meerdere niveaus. Per item wordt de waarde van het pad
/// vergeleken via de geregistreerde sorteerregel.
/// </summary>
public class SortingService
{
    public static SortingService Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, IComparer<object?>> _comparers = new(StringComparer.OrdinalIgnoreCase);

    // Rule-namen die al één keer gewaarschuwd zijn, zodat een ontbrekende registratie het
    // logbestand niet bij elke sortering opnieuw vult.
    private readonly HashSet<string> _warnedUnknownRules = new(StringComparer.OrdinalIgnoreCase);

    // De ingebouwde rules "Default" en "Natural" (getal-bewust, zie NaturalComparer)
    // zijn altijd beschikbaar.
    public SortingService()
    {
        // Registered in the constructor so both built-in names always resolve; a later Register
        // with the same name replaces them.
        Register("Default", Comparer<object?>.Default);
        Register("Natural", NaturalComparer.Instance);
    }

    public void Register(string name, IComparer<object?> comparer)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Rule name mag niet leeg zijn", nameof(name));
        ArgumentNullException.ThrowIfNull(comparer);

        // The last registration for a name wins; names compare case-insensitively.
        lock (_lock) _comparers[name] = comparer;
    }

    /// <summary>
    /// Geeft de geregistreerde comparer terug, of <c>null</c> als de rule-naam onbekend is.
    /// Een onbekende naam wordt in het logbestand gewaarschuwd — eens per rule-naam per sessie.
    /// </summary>
    public IComparer<object?>? Get(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        lock (_lock)
        {
            if (_comparers.TryGetValue(name, out var comparer)) return comparer;
        }

        WarnUnknownRule(name);
        return null;
    }

    private void WarnUnknownRule(string name)
    {
        lock (_lock)
        {
            // The lock is released before logging, so the log write does not hold up Register or
            // Get on other threads.
            if (!_warnedUnknownRules.Add(name)) return; // al gewaarschuwd
        }

        AppLogger.Log($"WARN: SortingService - onbekende sort-rule '{name}'. " +
                      $"Bekende: {string.Join(", ", RegisteredRules)}. " +
                      $"Registreer in app-startup: SortingService.Instance.Register(\"{name}\", ...).");
    }

    public IReadOnlyCollection<string> RegisteredRules
    {
        get
        {
            lock (_lock) return new ReadOnlyCollection<string>(_comparers.Keys.ToList());
        }
    }

    /// <summary>
    /// Sorteert de meegegeven items via één of meer <see cref="SortClause"/>-onderdelen.
    /// Een lege of onherkenbare spec geeft de items ongewijzigd terug.
    /// </summary>
    public IEnumerable<object?> Sort(IEnumerable source, string? sortSpec)
    {
        // Materialized once, so the source is enumerated a single time, and the unsorted path
        // returns this same list.
        var items = source.Cast<object?>().ToList();

        var clauses = SortSpec.Parse(sortSpec);
        if (clauses.Count == 0) return items;

        IOrderedEnumerable<object?>? ordered = null;

        foreach (var clause in clauses)
        {
            // Zonder (bekende) sorteerregel valt het niveau terug op de standaardvergelijking.
            var baseComparer = clause.SortRule != null ? Get(clause.SortRule) : null;
            // An unknown rule was already logged by Get. The level still sorts with
            // Comparer<object?>.Default, which needs values that implement IComparable.
            if (baseComparer == null)
                baseComparer = Comparer<object?>.Default;
            var propertyComparer = new PropertyValueComparer(clause.PropertyName, baseComparer);

            // The first clause starts the ordering and later clauses only break its ties. The
            // result is lazy: comparisons run when the caller enumerates it.
            ordered = ordered == null
                ? (clause.Direction == ListSortDirection.Ascending
                    ? items.OrderBy(x => x, propertyComparer)
                    : items.OrderByDescending(x => x, propertyComparer))
                : (clause.Direction == ListSortDirection.Ascending
                    ? ordered.ThenBy(x => x, propertyComparer)
                    : ordered.ThenByDescending(x => x, propertyComparer));
        }

        return ordered ?? (IEnumerable<object?>)items;
    }
}

/// <summary>
/// Eén onderdeel van een sort-spec: het property-pad om op te sorteren, de sorteerrichting en
/// optioneel de naam van een geregistreerde sorteerregel.
/// </summary>
public readonly record struct SortClause(string PropertyName, ListSortDirection Direction, string? SortRule)
{
    /// <summary>
    /// Geeft de sorteerrichting terug.
    /// </summary>
    public ListSortDirection ToListSortDirection() => Direction;
}

/// <summary>
/// Parser voor sort-spec-strings. Vorm: <c>"Artikel DESC|Rule, Code, Metaal|RuleA"</c> — per
/// komma-onderdeel een property-pad, een optioneel <c>ASC</c>/<c>DESC</c>-suffix (ook
/// <c>ASCENDING</c>/<c>DESCENDING</c>, zonder hoofdlettergevoeligheid) en een optioneel
/// <c>|RuleNaam</c> die naar een regel in de <c>SortingService</c> verwijst.
/// </summary>
public static class SortSpec
{
    public static IReadOnlyList<SortClause> Parse(string? spec)
    {
        // Null, empty or whitespace gives an empty list, and Sort then returns the items
        // unchanged.
        if (string.IsNullOrWhiteSpace(spec)) return Array.Empty<SortClause>();

        var result = new List<SortClause>();

        // Commas are split first, so neither a property path nor a rule name can contain a comma.
        foreach (var raw in spec.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var token = raw.Trim();
            if (token.Length == 0) continue;

            string? rule = null;
            // The rule is cut off before the direction is read, so "Artikel DESC|Natural" gives
            // ("Artikel", Descending, "Natural").
            var pipe = token.IndexOf('|');
            if (pipe >= 0)
            {
                rule = token[(pipe + 1)..].Trim();
                // A trailing pipe with nothing after it means no rule, not a rule with an empty
                // name.
                if (rule.Length == 0) rule = null;
                token = token[..pipe].Trim();
            }

            var direction = ListSortDirection.Ascending;
            var parts = token.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the last word is checked, and only when there are at least two words. "DESC" on
            // its own is taken as a property named DESC, sorted ascending.
            if (parts.Length >= 2)
            {
                var last = parts[^1];
                if (string.Equals(last, "DESC", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(last, "DESCENDING", StringComparison.OrdinalIgnoreCase))
                {
                    direction = ListSortDirection.Descending;
                    token = string.Join(' ', parts, 0, parts.Length - 1);
                }
                else if (string.Equals(last, "ASC", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(last, "ASCENDING", StringComparison.OrdinalIgnoreCase))
                {
                    token = string.Join(' ', parts, 0, parts.Length - 1);
                }
            }

            var property = token.Trim();
            // A token that is empty once the rule and direction are removed, such as "|Natural",
            // is dropped.
            if (property.Length > 0)
                result.Add(new SortClause(property, direction, rule));
        }

        return result;
    }
}
