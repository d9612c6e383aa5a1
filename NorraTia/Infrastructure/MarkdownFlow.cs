using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace NorraTia.App.Infrastructure;

/// <summary>
/// Turns the plain Markdown NorraTia ships (headings, paragraphs, bulleted and numbered lists,
/// **bold**) into a FlowDocument. Colours are resource references, so the document follows
/// the theme of the window that shows it.
/// </summary>
public static class MarkdownFlow
{
    /// <summary>
    /// Matches "- x", "* x", "+ x", "1. x" and "2) x". Group 1 holds the item text.
    /// </summary>
    private static readonly Regex ListItemPattern = new(@"^\s*(?:[-*+]|\d+[.)])\s+(.*)$");

    public static FlowDocument Build(string markdown)
    {
        var doc = new FlowDocument { PagePadding = new Thickness(4) };
        List? list = null;
        Paragraph? paragraph = null;

        // CRLF is normalized first, so no line keeps a trailing \r after the split.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            var item = ListItemPattern.Match(raw);

            // A blank line ends both the list and the paragraph, so the next line starts a new
            // block.
            if (line.Length == 0)
            {
                list = null;
                paragraph = null;
            }
            else if (line.StartsWith('#'))
            {
                // The level is the count of leading #. "## 1. License" is level 2, set at 16.
                // Level 3 and deeper all get 14.
                int level = line.Length - line.TrimStart('#').Length;
                var heading = new Paragraph { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
                heading.FontSize = level == 1 ? 20 : level == 2 ? 16 : 14;
                heading.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");
                AddInlines(heading.Inlines, line.TrimStart('#').Trim());
                doc.Blocks.Add(heading);
                list = null;
                paragraph = null;
            }
            else if (item.Success)
            {
                if (list == null)
                {
                    list = new List
                    {
                        MarkerStyle = char.IsDigit(line[0]) ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 0, 0, 8),
                    };
                    doc.Blocks.Add(list);
                }
                var itemParagraph = new Paragraph { Margin = new Thickness(0, 0, 0, 2) };
                AddInlines(itemParagraph.Inlines, item.Groups[1].Value);
                list.ListItems.Add(new ListItem(itemParagraph));
                // A plain line after an item starts a new paragraph and ends the list. Items have
                // no continuation lines.
                paragraph = null;
            }
            else if (paragraph != null)
            {
                // A line that continues the paragraph above, as Markdown reads it.
                paragraph.Inlines.Add(new Run(" "));
                AddInlines(paragraph.Inlines, line);
            }
            else
            {
                paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
                AddInlines(paragraph.Inlines, line);
                doc.Blocks.Add(paragraph);
                list = null;
            }
        }
        return doc;
    }

    /// <summary>Plain runs, with the parts between ** and ** in bold.</summary>
    private static void AddInlines(InlineCollection inlines, string text)
    {
        // "a **b** c" splits into "a ", "b" and " c", and the odd indexes are bold. An unpaired **
        // leaves the rest of the line bold.
        var parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            inlines.Add(i % 2 == 1 ? new Bold(new Run(parts[i])) : new Run(parts[i]));
        }
    }
}
