using System.Text;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// Termal (ESC/POS) yazıcıya ham baytla fiş gönderir.
/// </summary>
public static class ReceiptPrinter
{
    /// <summary>
    /// Any exception from formatting becomes false, the same result as a printer failure.
    /// </summary>
    public static bool Print(ReceiptData data, string printerName)
    {
        try
        {
            return Print(ReceiptFormatter.Format(data, 32), printerName);
        }
        catch
        {
            return false;
        }
    }

    public static bool Print(string receiptText, string printerName)
    {
        // Fails fast without touching the spooler.
        if (string.IsNullOrWhiteSpace(printerName))
            return false;

        try
        {
            // CP857 = Türkçe — ESC/POS Türkçe yazıcıların yerleşik kod
            // sayfası (kodlanamayan karakter '?' olur).
            var enc = CodePagesEncodingProvider.Instance.GetEncoding(857)!;
            var bytes = new List<byte>();
            // ESC @ resets the printer, including its code table, so it must come before ESC t.
            bytes.AddRange(new byte[] { 0x1B, 0x40 });       // ESC @ — init
            bytes.AddRange(new byte[] { 0x1B, 0x74, 13 });   // ESC t 13 — CP857
            bytes.AddRange(enc.GetBytes(receiptText));
            // Four line feeds move the last printed line past the cutter before GS V B cuts with
            // no extra feed (n = 0).
            bytes.AddRange(new byte[] { 0x0A, 0x0A, 0x0A, 0x0A }); // besleme
            bytes.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // GS V B — kes
            return RawPrinterHelper.SendBytes(printerName, bytes.ToArray());
        }
        catch
        {
            return false;
        }
    }
}
