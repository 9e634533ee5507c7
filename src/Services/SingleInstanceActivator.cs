using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CybeZa.WPF.Services;

/// <summary>
/// Ayni process adiyla calisan diger ornegin penceresini bulur; simge
/// durumundaysa geri yukler ve SetForegroundWindow ile one getirir.
/// </summary>
internal static class SingleInstanceActivator
{
    private const int SwRestore = 9; // SW_RESTORE
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    public static void BringExistingToFront()
    {
        try
        {
            using Process c = Process.GetCurrentProcess();
            string d = c.ProcessName;
            foreach (Process i in Process.GetProcessesByName(d))
            {
                using (i)
                {
                    if (i.Id == c.Id) continue;
                    nint h = i.MainWindowHandle;
                    if (h == nint.Zero) continue;
                    if (IsIconic(h)) ShowWindow(h, SwRestore);
					SetForegroundWindow(h);
                    break;
                }
            }
        }
        catch
        {
        }
    }
	[DllImport("user32.dll")]
	private static extern bool IsIconic(nint hWnd);
}
