namespace CybeZa.WPF.Services.Fleet;

/// <summary>
/// Son başarılı nabzın sunucu yanıtının tek kopyası. Push tarafından
/// doldurulur, okuyanlar yalnızca okur. Uygulama-ömrü singleton
/// (static Current üzerinden).
/// </summary>
internal sealed class FleetResponseCache
{
    /// <summary>Uygulama-ömrü tek örnek.</summary>
    public static FleetResponseCache? Current { get; set; }

    public FleetHeartbeatResp? Last
    {
        get { lock (_gate) return _last; }
    }

    /// <summary>Yanıt cache'e yazıldıktan SONRA tetiklenir.</summary>
    public Action? OnUpdated { get; set; }

    public void Store(FleetHeartbeatResp resp)
    {
        lock (_gate) _last = resp;
        // Runs outside the lock and on the thread that called Store, so handlers that read Last
        // see the new value.
        OnUpdated?.Invoke();
    }

    private readonly object _gate = new();
    private FleetHeartbeatResp? _last;
}
