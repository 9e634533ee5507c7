/*
 * Reads the Windows service status of the program's PostgreSQL server, found by
 * PgServerManager.ServiceName, and maps it onto ServiceState. Off Windows, or when the service
 * controller throws InvalidOperationException, the state is NotRegistered, and IsRegistered and
 * the install offer rely on that value.
 */
using System.ServiceProcess;

namespace CybeZa.WPF.Services.Data;

/// <summary>PostgreSQL Windows servisinin durumu.</summary>
public enum ServiceState { NotRegistered, Running, Stopped, StartPending, StopPending, Other }

/// <summary>Programın PostgreSQL servisinin Windows servis yöneticisindeki durumu.</summary>
public static class PgServiceManager
{
    public static bool IsRegistered() => QueryState() != ServiceState.NotRegistered;

    public static ServiceState QueryState()
    {
        if (!OperatingSystem.IsWindows()) return ServiceState.NotRegistered;
        try
        {
            using var sc = new ServiceController(PgServerManager.ServiceName);
            // Paused, PausePending and ContinuePending have no case of their own, so they map to
            // Other.
            return sc.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending => ServiceState.StartPending,
                ServiceControllerStatus.StopPending => ServiceState.StopPending,
                _ => ServiceState.Other,
            };
        }
        catch (InvalidOperationException) { return ServiceState.NotRegistered; } // servis yok
    }
}

/// <summary>Ana bilgisayarda servis kurulumu önerisi: terminal değil, servis yok, kullanıcı reddetmemiş.</summary>
public static class PgServiceInstallOffer
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive: only the exact string "Client" blocks the
    /// offer, and "client" would still allow it.
    /// </summary>
    public static bool ShouldOffer(string workMode, bool registered, bool dismissed)
        => workMode != "Client" && !registered && !dismissed;
}
