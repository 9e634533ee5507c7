/*
 * Prints plain receipt text by wrapping it in a single-paragraph FlowDocument and sending that
 * document's paginator through a PrintDialog. PrintViaDialog lets the user choose the printer,
 * while PrintToQueue finds a queue by name and prints without showing the dialog. Both give the
 * document and the paginator the same page size, and both return false instead of throwing on any
 * failure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;
using System.Runtime.Versioning;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// Recu metnini WPF FlowDocument ile gercek dokumana cevirip yazici kuyruguna
/// verir.
/// </summary>
public static class ReceiptDocumentPrinter
{
    /// <summary>
    /// Standart print dialogu acar - HAM export (test/onizleme) ve gercek
    /// print yollari icin. Sessiz baski istenirse PrintToQueue kullan.
    /// </summary>
    public static bool PrintViaDialog(string receiptText, string title)
    {
        try
        {
            var dlg = new PrintDialog();
            if (dlg.ShowDialog() != true)
                return false;

            // If the dialog reports no printable area, a 384 x 600 DIP page is used.
            double pageWidth = dlg.PrintableAreaWidth > 0 ? dlg.PrintableAreaWidth : 384;
            double pageHeight = dlg.PrintableAreaHeight > 0 ? dlg.PrintableAreaHeight : 600;

            var doc = BuildDocument(receiptText, pageWidth, pageHeight);
            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(pageWidth, pageHeight);
            dlg.PrintDocument(paginator, title);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool PrintToQueue(string receiptText, string printerName, string title)
    {
        try
        {
            var server = new LocalPrintServer();

            // The printer name is matched against FullName or Name of local and connected queues,
            // ignoring case; if nothing matches, a queue is built directly from the name, and any
            // failure ends in the catch.
            var queue = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            })
            .FirstOrDefault(q =>
                string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase))
                ?? new PrintQueue(server, printerName);

            var dlg = new PrintDialog();
            dlg.PrintQueue = queue;

            // These sizes are used only when the printer reports no imageable area.
            double pageWidth = 793, pageHeight = 1122;
            var caps = queue.GetPrintCapabilities();
            if (caps.PageImageableArea is { } area)
            {
                pageWidth = area.ExtentWidth;
                pageHeight = area.ExtentHeight;
            }

            var doc = BuildDocument(receiptText, pageWidth, pageHeight);

            var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator;
            paginator.PageSize = new Size(pageWidth, pageHeight);

            // The dialog is never shown here; it only sends the job to the queue assigned above.
            dlg.PrintDocument(paginator, title);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static FlowDocument BuildDocument(string receiptText, double pageWidth, double pageHeight)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            PagePadding = new Thickness(20),
            PageWidth = pageWidth,
            PageHeight = pageHeight
        };

        var paragraph = new Paragraph { Margin = new Thickness(0) };
        // Converting CRLF to LF before the split keeps stray carriage returns out; for example,
        // "A\r\nB" becomes the Runs A and B with one LineBreak between them and none after the
        // last line.
        var lines = receiptText.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            paragraph.Inlines.Add(new Run(lines[i]));
            if (i < lines.Length - 1)
                paragraph.Inlines.Add(new LineBreak());
        }
        doc.Blocks.Add(paragraph);
        return doc;
    }
}
