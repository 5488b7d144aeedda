/*
 * Defines the records that describe a data-table cell edit and a fill operation, plus a helper
 * that moves the trailing number or trailing letter of a string forward or back by an offset,
 * returning null when the string has no usable suffix.
 */
using Avalonia.Controls;
using System.Collections.Generic;

namespace MeldeTix.UI.Controls;

public sealed record DataTableCellEdit(
    object? Row,
    DataTableColumn Column,
    IReadOnlyList<object> AffectedRows)
{
    /// <summary>
    /// The label falls back to plain "Edit" when the header is null or renders as empty text.
    /// </summary>
    public string Label => Column.Header?.ToString() is { Length: > 0 } header
        ? $"Edit {header}"
        : "Edit";
}

public sealed record DataTableFillContext(
    DataTableColumn Column,
    object? EditedItem,
    IReadOnlyList<object> SelectedItems);

public static class TextSeries
{
    public static string? Step(string? value, int offset)
    {
        if (string.IsNullOrEmpty(value))
            return null;

        var end = value.Length;
        var start = end;
        // Scanning back over trailing digits, "Item 09" with offset 1 gives start 5, number 9 and
        // next 10, padded to width 2 as "Item 10". Padding keeps leading zeros but never trims a
        // wider result.
        while (start > 0 && char.IsDigit(value[start - 1]))
            start--;
        if (start < end)
        {
            if (!long.TryParse(value[start..], out var number))
                return null;

            var next = number + offset;
            return next < 0
                ? null
                : value[..start] + next.ToString().PadLeft(end - start, '0');
        }

        var suffix = value[^1];
        // A letter only steps when it stands alone or follows a space, so "Row B" steps but "AB"
        // returns null.
        if (!char.IsLetter(suffix) || value.Length > 1 && value[^2] != ' ')
            return null;

        var upper = char.IsUpper(suffix);
        var index = char.ToUpperInvariant(suffix) - 'A' + offset;
        if (index < 0 || char.ToUpperInvariant(suffix) is < 'A' or > 'Z')
            return null;

        var result = string.Empty;
        // Builds letters in spreadsheet-column style. For "Row Z" with offset 1, index 26 yields
        // 'A', then index 0 yields 'A', giving "Row AA".
        for (; index >= 0; index = index / 26 - 1)
        {
            var character = (char)('A' + index % 26);
            result = character + result;
        }
        return value[..^1] + (upper ? result : result.ToLowerInvariant());
    }
}
