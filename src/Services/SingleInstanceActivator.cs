/*
 * Looks for another running process with this process's name that has a main window, restores that
 * window if it is minimized, and brings it to the foreground. Only the first matching window is
 * activated, and every error is ignored.
 */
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
            using Process current = Process.GetCurrentProcess();
            string processName = current.ProcessName;
            foreach (Process other in Process.GetProcessesByName(processName))
            {
                // Each process returned by the lookup is disposed, including skipped ones, because
                // the whole loop body sits inside the using.
                using (other)
                {
                    if (other.Id == current.Id) continue;
                    nint handle = other.MainWindowHandle;
                    // Processes without a main window are skipped, and the search moves on to the
                    // next.
                    if (handle == nint.Zero) continue;
                    if (IsIconic(handle)) ShowWindow(handle, SwRestore);
					SetForegroundWindow(handle);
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
