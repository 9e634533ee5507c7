/*
 * Turns manual body text into a WPF FlowDocument one line at a time, keeping a single List open
 * across consecutive bullet lines.
 */
using System.Windows;
using System.Windows.Documents;

namespace CybeZa.WPF.Services.Help;

/// <summary>
/// Kılavuz metnini FlowDocument'a çevirir: "# " ile başlayan satır başlık, "- " ile başlayan
/// satırlar madde listesi, diğer satırlar paragraf olur.
/// </summary>
public static class ManualRenderer
{
    public static FlowDocument Render(string body)
    {
        var doc = new FlowDocument { PagePadding = new Thickness(16) };
        List? list = null;
        // Splitting on '\n' alone also handles "\r\n" text, because Trim then removes the leftover
        // '\r'.
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("- "))
            {
                if (list == null) doc.Blocks.Add(list = new List());
                list.ListItems.Add(new ListItem(new Paragraph(new Run(line[2..]))));
                continue;
            }
            // Any other line closes the open list, including a blank one, so bullets separated by
            // a blank line make two lists.
            list = null;
            if (line.Length == 0) continue;
            doc.Blocks.Add(line.StartsWith("# ")
                ? new Paragraph(new Run(line[2..])) { FontSize = 18, FontWeight = FontWeights.Bold }
                : new Paragraph(new Run(line)));
        }
        return doc;
    }
}
