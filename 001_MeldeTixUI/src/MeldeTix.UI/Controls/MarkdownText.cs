/*
 * Renders a small subset of Markdown as Avalonia controls. Each change to Markdown triggers a
 * rebuild that parses the text into heading, list and paragraph blocks and replaces the panel's
 * children with one control per block. Parsing runs line by line, gathering paragraph lines and
 * list items and flushing them on a blank line or when a different kind of line begins. All text
 * becomes wrapping TextBlocks with style classes, and text between paired double asterisks is
 * shown semi-bold. Spacings come from resources looked up by key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace MeldeTix.UI.Controls;

public class MarkdownText : StackPanel
{
    public static readonly StyledProperty<string?> MarkdownProperty =
        AvaloniaProperty.Register<MarkdownText, string?>(nameof(Markdown));

    public string? Markdown
    {
        get => GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    static MarkdownText()
    {
        // Registering here, once for the class, makes every change of the property on any instance
        // rebuild that instance.
        MarkdownProperty.Changed.AddClassHandler<MarkdownText>((control, _) => control.Rebuild());
    }

    public MarkdownText()
    {
        this.Bind(SpacingProperty, this.GetResourceObservable("SpacingFieldGap"));
    }

    private void Rebuild()
    {
        // Each rebuild starts from an empty panel, so null or whitespace-only Markdown leaves it
        // empty.
        Children.Clear();

        foreach (var block in Parse(Markdown))
        {
            // Children.Count is read before the Add below, so only a heading that is the very
            // first block skips the top margin.
            Control child = block switch
            {
                HeadingBlock { Text: var text } => BuildHeading(text, Children.Count == 0),
                ListBlock { Items: var items } => BuildList(items),
                ParagraphBlock { Text: var text } => BuildText(text, "Small"),
                _ => new Panel()
            };
            Children.Add(child);
        }
    }

    private static TextBlock BuildHeading(string text, bool isFirst)
    {
        var block = BuildText(text, "Small", "SemiBold");
        if (!isFirst)
            block.Bind(MarginProperty, block.GetResourceObservable("SpacingTopXs"));
        return block;
    }

    private static StackPanel BuildList(IReadOnlyList<string> items)
    {
        var list = new StackPanel();
        list.Bind(SpacingProperty, list.GetResourceObservable("SpacingMini"));

        foreach (var item in items)
        {
            // The bullet sits in the auto-width column 0, and the item text fills column 1, where
            // it wraps beside the bullet.
            var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*") };
            row.Bind(Grid.ColumnSpacingProperty, row.GetResourceObservable("SpacingGap"));

            var text = BuildText(item, "Small");
            Grid.SetColumn(text, 1);
            row.Children.Add(BuildText("•", "Small"));
            row.Children.Add(text);

            list.Children.Add(row);
        }

        return list;
    }

    private static TextBlock BuildText(string text, params string[] classes)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap };
        block.Classes.AddRange(classes);

        var segments = text.Split("**");
        // An even segment count means an odd number of "**" markers, so the raw text is shown with
        // its markers. For example, "a **b** c" splits into 3 segments, and index 1, "b", becomes
        // bold.
        if (segments.Length % 2 == 0)
        {
            block.Text = text;
            return block;
        }

        var inlines = new InlineCollection();
        for (var index = 0; index < segments.Length; index++)
        {
            // Markers at the start, at the end or back to back leave empty segments. Skipping them
            // keeps the odd-index-is-bold pattern intact.
            if (segments[index].Length == 0)
                continue;

            var run = new Run(segments[index]);
            if (index % 2 == 1)
                run.FontWeight = FontWeight.SemiBold;
            inlines.Add(run);
        }
        block.Inlines = inlines;

        return block;
    }

    private static List<Block> Parse(string? markdown)
    {
        var blocks = new List<Block>();
        if (string.IsNullOrWhiteSpace(markdown))
            return blocks;

        var paragraph = new StringBuilder();
        List<string>? list = null;

        void flushParagraph()
        {
            if (paragraph.Length > 0)
            {
                blocks.Add(new ParagraphBlock(paragraph.ToString()));
                paragraph.Clear();
            }
        }
        void flushList()
        {
            if (list != null)
            {
                blocks.Add(new ListBlock(list));
                list = null;
            }
        }

        foreach (var rawLine in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                flushParagraph();
                flushList();
                continue;
            }

            // A heading needs 1 to 6 '#' characters followed by a space, so "#Title" or "#######
            // x" is treated as paragraph text.
            var headingLevel = line.TakeWhile(c => c == '#').Count();
            if (headingLevel > 0 && headingLevel <= 6 && line.Length > headingLevel && line[headingLevel] == ' ')
            {
                flushParagraph();
                flushList();
                blocks.Add(new HeadingBlock(line[(headingLevel + 1)..].Trim()));
                continue;
            }

            // A list item needs '*' or '-', a space and more text. Consecutive items collect into
            // one list until another kind of line appears.
            if (line.Length > 2 && line[0] is '*' or '-' && line[1] == ' ')
            {
                flushParagraph();
                (list ??= new List<string>()).Add(line[2..].Trim());
                continue;
            }

            flushList();
            // Consecutive plain lines join with single spaces into one paragraph.
            if (paragraph.Length > 0)
                paragraph.Append(' ');
            paragraph.Append(line);
        }
        // Emits whatever paragraph or list is still open when the input ends.
        flushParagraph();
        flushList();

        return blocks;
    }

    private abstract record Block;

    private sealed record HeadingBlock(string Text) : Block;

    private sealed record ParagraphBlock(string Text) : Block;

    private sealed record ListBlock(List<string> Items) : Block;
}
