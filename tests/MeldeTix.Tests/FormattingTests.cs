/*
 * Checks the list helpers: natural ordering of embedded numbers, sorting by a text spec such as
 * "Size DESC", parsing a spec with a rule after a bar, word-based fuzzy matching, and the
 * file-size and relative-time formatters.
 */
using System.ComponentModel;
using MeldeTix.UI.Helpers;

namespace MeldeTix.Tests;

// G10: the sort rules, fuzzy search, file size and relative time every list rests on.
public class FormattingTests
{
    private sealed record Row(string Name, int Size);

    [Fact]
    public void Natural_rule_sorts_numbers_by_value_and_spec_sorts_descending()
    {
        Assert.True(NaturalComparer.Instance.Compare("Machine 2", "Machine 10") < 0);
        var rows = new[] { new Row("b", 1), new Row("a", 3), new Row("c", 2) };
        // Sizes 3, 2 and 1 give the names a, c and b in that order; the sorted result comes back
        // untyped, so it is cast back to Row.
        var sorted = SortingService.Instance.Sort(rows, "Size DESC").Cast<Row>().Select(r => r.Name);
        Assert.Equal(["a", "c", "b"], sorted);
        // A spec with one clause parses to exactly one clause; the part after the bar becomes its
        // sort rule.
        var clause = Assert.Single(SortSpec.Parse("Name DESC|Natural"));
        Assert.Equal(("Name", ListSortDirection.Descending, "Natural"), (clause.PropertyName, clause.Direction, clause.SortRule));
    }

    [Theory]
    [InlineData("MARIO PAR HDMI", "Mario-Par-DP+HDMI", true)]
    [InlineData("canva mario HDMI", "Canva-Mario-Par-DP+HDMI", true)]
    [InlineData("mario-par-dp+hdmi", "Mario-Par-DP", true)]
    [InlineData("luigi", "Mario-Par-DP", false)]
    public void Fuzzy_search_ignores_punctuation_and_word_order(string query, string value, bool expected)
        => Assert.Equal(expected, FuzzySearch.Matches(query, value));

    [Fact]
    public void File_size_and_relative_time_format()
    {
        // Zero bytes formats as empty text, and 100 bytes is shown as 1 KB rather than in bytes.
        Assert.Equal("", FileSize.Format(0));
        Assert.Equal("1 KB", FileSize.Format(100));
        Assert.Equal("5.0 MB", FileSize.Format(5L * 1024 * 1024));
        Assert.Equal("just now", RelativeTime.Format(DateTime.UtcNow));
        // Five and a half minutes back reads "5 min", so minutes are cut down, not rounded.
        Assert.Equal("5 min ago", RelativeTime.Format(DateTime.UtcNow.AddMinutes(-5.5)));
        Assert.Equal("yesterday", RelativeTime.Format(DateTime.UtcNow.AddHours(-30)));
        // Anything older than yesterday falls back to a year-month-day date.
        Assert.Equal("2020-01-02", RelativeTime.Format(new DateTime(2020, 1, 2, 12, 0, 0, DateTimeKind.Local)));
    }
}
