using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Services.Diagnostics;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// <b>Ana-Kasa kilidi.</b> CS modlarında (Client) periyodik sunucu nabız denetimini sarar;
/// sunucuya ulaşılamayınca <see cref="IsLocked"/> = true olur → UI ana-kasayı gösteren
/// HostLockedView'a geçer (eski Safe Mode). Sunucu kendi makinesindeyse (Single/Host) veya
/// erişilirse kilit açılır. Saf mantık: nabız fonksiyonu dışarıdan enjekte edilir (testlenebilir).
/// </summary>
public partial class HostGateViewModel : ObservableObject
{
    /// <summary>Nabız denetim aralığı (ms). Test bu değeri kullanır.</summary>
    internal const int CheckIntervalMs = 60_000;

    private readonly Func<bool> _isHostAlive;
    private System.Threading.Timer? _timer;

    [ObservableProperty]
    private bool _isLocked;

    /// <summary>CS modu (Client) — kilit yalnız bu modda denetlenir.</summary>
    public bool ShouldMonitor { get; }

    /// <summary>Kilidin tersi — XAML Collapsed/Visible bağlaması için kolay taraf.</summary>
    public bool IsUnlocked => !IsLocked;

    public HostGateViewModel(string workMode, Func<bool> isHostAlive)
    {
        // Monitoring is on only when the mode is exactly "Client". Any other value leaves
        // ShouldMonitor false, and then both Tick and Start return without doing anything.
        ShouldMonitor = workMode == "Client";
        _isHostAlive = isHostAlive;
    }

    /// <summary>
    /// IsUnlocked is computed, so it gets no change notification of its own. It must be raised here
    /// on every IsLocked change, or bindings to it stay stale.
    /// </summary>
    partial void OnIsLockedChanged(bool value) => OnPropertyChanged(nameof(IsUnlocked));

    /// <summary>Periyodik denetim: nabız ölçülemezse veya kapalıysa kilitlenir. CS değilse hiçbir şey yapmaz.</summary>
    internal void Tick()
    {
        if (!ShouldMonitor)
            return;
        bool alive;
        try { alive = _isHostAlive(); }
        catch { alive = false; } // nabız kodu patlarsa ana-kasa erişilemez kabul edilir (DENETİMLİ)
        IsLocked = !alive;
    }

    public void Start()
    {
        // A second Start call is a no-op, so only one timer ever runs.
        if (!ShouldMonitor || _timer is not null)
            return;
        // The first check fires after one full interval (60 s), not immediately. Until then
        // IsLocked keeps its default false.
        _timer = new System.Threading.Timer(
            _ =>
            {
                // System.Threading.Timer callback'i işlenmeyen istisnaysa süreci SESSİZ düşürür.
                // Denetim DENETİMLİ — patlarsa süreci düşürmez; bir sonraki tik normal çalışır.
                try { Tick(); }
                catch (Exception ex) { CrashReporter.LogNote("Ana-kasa nabız kontrolü başarısız (yok sayıldı): " + ex.Message); }
            },
            null,
            CheckIntervalMs,
            CheckIntervalMs);
    }
}
