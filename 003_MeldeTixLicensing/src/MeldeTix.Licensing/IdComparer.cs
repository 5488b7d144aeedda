namespace MeldeTix.Licensing;

/// <summary>
/// Compares product ids case-insensitively.
/// </summary>
internal static class IdComparer
{
    /// <summary>
    /// Compares ordinally while ignoring case, without culture rules: "ABC" equals "abc".
    /// </summary>
    public static bool EqualsOrdinal(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
