/*
 * Opens an absolute http or https URL with the system's default shell handler; blank, relative or
 * other-scheme input is ignored, and any launch failure is silently swallowed.
 */
using System;
using System.Diagnostics;

namespace CybeZa.WPF.Services.Fleet;

internal static class AdBrowser
{
    public static void TryOpen(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            }
        }
        catch
        {
            // tarayıcı açılamadıysa sessizce yut
        }
    }
}
