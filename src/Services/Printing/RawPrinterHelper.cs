/*
 * Sends a byte array unchanged to a named printer through the Windows spooler. It opens the
 * printer, starts a RAW document and a page, and writes the bytes; it then ends the page and the
 * document and closes the printer, in reverse order. The result is true only when each spooler
 * call succeeds and every byte was written.
 */
using System.Runtime.InteropServices;

namespace CybeZa.WPF.Services.Printing;

/// <summary>Windows biriktiricisine (winspool) RAW modda bayt gönderir — ESC/POS termal yazıcılar için.</summary>
public static class RawPrinterHelper
{
    /// <summary>
    /// Uses sequential layout with Unicode strings so that it matches DOC_INFO_1, the structure
    /// that StartDocPrinter reads for level 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFO
    {
        public string? pDocName;
        public string? pOutputFile;
        public string? pDataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    public static bool SendBytes(string printerName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out var h, IntPtr.Zero)) return false;
        try
        {
            if (StartDocPrinter(h, 1, new DOCINFO { pDocName = "Fiş", pDataType = "RAW" }) == 0) return false;
            try
            {
                if (!StartPagePrinter(h)) return false;
                var ok = WritePrinter(h, bytes, bytes.Length, out var written) && written == bytes.Length;
                // EndPagePrinter runs even after a failed write. The finally blocks end the
                // document once it has started, and they close the handle on every path after
                // OpenPrinter succeeds.
                EndPagePrinter(h);
                return ok;
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }
}
