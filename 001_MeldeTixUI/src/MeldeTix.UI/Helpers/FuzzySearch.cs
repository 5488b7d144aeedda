using System.Text;

namespace MeldeTix.UI.Helpers;

/// <summary>
/// Forgiving filter matching: punctuation and spacing don't matter ("MARIO PAR HDMI"
/// finds "Mario-Par-DP+HDMI"), word order doesn't matter, and a subset of the words
/// finds longer titles ("canva mario HDMI" still finds "Canva-Mario-Par-DP+HDMI").
/// Typing more than the title contains ("mario-par-dp+hdmi" vs "Mario-Par-DP") still
/// matches, as long as the title's letters/digits appear contiguously in the query.
/// </summary>
public static class FuzzySearch
{
    /// <summary>
    /// Only these characters separate words. Other punctuation stays inside a word until Normalize
    /// strips it.
    /// </summary>
    static readonly char[] Whitespace = [' ', '\t', '\n', '\r'];

    /// <summary>Lowercased letters and digits only.</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>A query prepared once, for matching a whole collection cheaply.</summary>
    public readonly struct Query
    {
        readonly string _lower;
        readonly string _norm;
        readonly string[] _words;

        internal Query(string? query)
        {
            // _lower keeps punctuation for the raw substring test, and _norm drops it for the
            // normalized tests.
            _lower = query?.Trim().ToLowerInvariant() ?? string.Empty;
            _norm = Normalize(_lower);
            _words = _lower.Length == 0
                ? Array.Empty<string>()
                : _lower.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A query made only of punctuation or spaces, such as "--", counts as empty and matches
        /// every value.
        /// </summary>
        public bool IsEmpty => _norm.Length == 0;

        public bool Matches(string? value)
        {
            if (_norm.Length == 0) return true;
            if (string.IsNullOrEmpty(value)) return false;

            // Fast path 1: an exact case-insensitive substring, punctuation included
            // (so a "-" or "+" typed by the user still works as expected).
            if (value.Contains(_lower, StringComparison.OrdinalIgnoreCase)) return true;

            string nv = Normalize(value);
            // A value with no letters or digits can only match through the raw substring test
            // above.
            if (nv.Length == 0) return false;

            // Fast path 2: one normalized contiguous match ("MARIO PAR HDMI" inside
            // "Mario-Par-HDMI DP+DUAL").
            if (nv.Contains(_norm, StringComparison.Ordinal)) return true;

            // Fast path 3: the value's whole name vs a query that extends it
            // ("mario-par-dp+hdmi" against "Mario-Par-DP"). The length floor
            // keeps short names from matching everything.
            if (nv.Length >= 4 && _norm.Contains(nv, StringComparison.Ordinal)) return true;

            // Subset fallback: "canva mario HDMI" finds "Canva-Mario-Par-DP+HDMI" --
            // every word of a stored name that is present in the search text, as long
            // as there are at least two of them totalling five characters, so one
            // stray letter never matches everything.
            if (AllValueWordsInQuery(value)) return true;

            // Reverse: every word of the query present in the value, in any order.
            if (AllQueryWordsInValue(nv)) return true;
            return false;
        }

        bool AllValueWordsInQuery(string value)
        {
            var words = value.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries);
            // A value that is a single word is handled only by the fast paths. A hyphenated name
            // with no spaces counts as one word here.
            if (words.Length < 2) return false;
            int meaningful = 0, total = 0;
            foreach (var w in words)
            {
                string nw = Normalize(w);
                if (nw.Length < 2) continue;   // never trust a one-letter coincidence
                meaningful++;
                if (!_norm.Contains(nw, StringComparison.Ordinal)) return false;
                total += nw.Length;
            }
            // Two words of at least two characters each must total five or more. For example, "ab
            // cd" totals 4 and fails, while "mario par" totals 8 and passes.
            return meaningful >= 2 && total >= 5;
        }

        bool AllQueryWordsInValue(string normalizedValue)
        {
            // A query that is a single word is covered by fast path 2.
            if (_words.Length < 2) return false;
            int meaningful = 0, total = 0;
            foreach (var w in _words)
            {
                string nw = Normalize(w);
                if (nw.Length < 2) continue;
                meaningful++;
                if (!normalizedValue.Contains(nw, StringComparison.Ordinal)) return false;
                total += nw.Length;
            }
            return meaningful >= 2 && total >= 5;
        }
    }

    /// <summary>
    /// Prepare once and reuse the result across a collection, so the query is trimmed, lowercased
    /// and split only once.
    /// </summary>
    public static Query Prepare(string? query) => new(query);

    /// <summary>
    /// Prepares the query again on every call.
    /// </summary>
    public static bool Matches(string? query, string? value) => new Query(query).Matches(value);
}
