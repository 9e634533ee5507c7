/*
 * Chooses the print path from the printer name: raw thermal output for a named printer that isn't
 * a document printer, otherwise a preview window or nothing. The data overload formats the text
 * itself only for previews and passes it to the text overload, which resolves the same route
 * again.
 */
namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// Yazıcı türüne göre termal şerit (<see cref="ReceiptPrinter"/>)
/// veya belge yazıcı (<see cref="ReceiptDocumentPrinter"/>) yoluna yönlendirir.
/// </summary>
public static class ReceiptRouter
{
    /// <summary>Belge yazıcı sayılan adlarda aranan parçalar; diğer her yazıcı termal şerit sayılır.</summary>
    private static readonly string[] DocumentPrinterPatterns = { "Microsoft Print to PDF", "PDF Creator", "XPS Writer", "PDF24" };

    public static bool IsDocumentPrinter(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return false;
        // The match is a case-insensitive substring check, so a name like "PDF24 Printer" counts
        // as a document printer.
        return DocumentPrinterPatterns.Any(p => printerName.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank names and document printers both fall through to the fallback flag: true gives
    /// Interactive and false gives None.
    /// </summary>
    internal static RouteStrategy ResolveRoute(string? printerName, bool interactiveFallback) =>
        (!string.IsNullOrWhiteSpace(printerName) && !IsDocumentPrinter(printerName)) ? RouteStrategy.Thermal
        : !interactiveFallback ? RouteStrategy.None
        : RouteStrategy.Interactive;

    public static bool Print(ReceiptData data, string printerName, bool interactiveFallback, string title)
        => ResolveRoute(printerName, interactiveFallback) switch
        {
            RouteStrategy.Thermal => ReceiptPrinter.Print(data, printerName!),
            RouteStrategy.Interactive => Print(ReceiptFormatter.Format(data), printerName!, interactiveFallback, title),
            _ => false,
        };

    public static bool Print(string receiptText, string printerName, bool interactiveFallback, string title)
    {
        switch (ResolveRoute(printerName, interactiveFallback))
        {
            case RouteStrategy.Thermal:
                return ReceiptPrinter.Print(receiptText, printerName);
            case RouteStrategy.Interactive:
                // A blank name opens a preview whose action shows a print dialog; a named document
                // printer opens a preview whose action prints straight to that queue.
                if (string.IsNullOrWhiteSpace(printerName))
                    Views.Sales.ReceiptPreviewWindow.Show(receiptText, title, () => ReceiptDocumentPrinter.PrintViaDialog(receiptText, title));
                else
                    Views.Sales.ReceiptPreviewWindow.Show(receiptText, title, () => ReceiptDocumentPrinter.PrintToQueue(receiptText, printerName!, title));
                // True means the preview was opened, not that anything was printed.
                return true;
            default:
                return false;
        }
    }

    internal enum RouteStrategy
    {
        Thermal = 0,
        Interactive = 1,
        None = 2,
    }
}
