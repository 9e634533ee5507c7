/*
 * Holds fixed Turkish texts for users and the log, plus small groups of constants: work-mode and
 * data-folder names, the product name and a release-channel name.
 */
namespace CybeZa.WPF.Services;

/// <summary>Kullanıcıya ve günlüğe giden sabit metinler.</summary>
public static class Strings
{
    public const string Calisma_modunu_yalnizca_patron_degistirebilir = "Çalışma modunu yalnızca patron değiştirebilir.";
    public const string Ana_bilgisayar_terminale_cevrilemez = "Ana bilgisayar terminale çevrilemez; veriler bu bilgisayarda duruyor.";
    public const string Terminal_ana_bilgisayara_cevrilemez = "Terminal ana bilgisayara çevrilemez.";
    public const string Ana_bilgisayar_kaydi_temizlenemedi = "Ana bilgisayar kaydı temizlenemedi:";
    public const string Ana_bilgisayar_nabzi_atlandi = "Ana bilgisayar nabzı atlandı:";
    public const string Son_yedekleme_basarisiz = "Son yedekleme başarısız: ";
    public const string Simdi_Yedekle_ile_yeniden_alin = " — Ayarlar'da 'Şimdi Yedekle' ile yedeği yeniden alın.";
    public const string Henuz_yedek_alinmamis = "Henüz yedek alınmamış.";
    /// <summary>
    /// Son_yedek and gun_once_alindi_her_gun_alinmali are the two halves around a day count, and
    /// their spaces belong to the text.
    /// </summary>
    public const string Son_yedek = "Son yedek ";
    public const string gun_once_alindi_her_gun_alinmali = " gün önce alındı; yedek her gün alınmalı.";
}

/// <summary>Çalışma modu ve veri klasörü sözleşmesi (WorkModeGuard, NetworkAddressResolver).</summary>
public static class WorkModeContracts
{
    public const string PgData_Folder = "pgdata";
    public const string PgData_MarkerFile = "PG_VERSION";
    /// <summary>
    /// This is the same literal that PgServiceInstallOffer.ShouldOffer compares the work mode with.
    /// It is written separately there, so editing one does not update the other.
    /// </summary>
    public const string WorkMode_Terminal = "Client";
    /// <summary>
    /// 169.254. begins the IPv4 link-local range, which APIPA assigns when no DHCP address is
    /// obtained.
    /// </summary>
    public const string HostAdres_ApipaPrefix = "169.254.";
}

public static class Branding
{
    public const string ProductName = "DraleNia";
}

public static partial class FleetService
{
    public const string ChannelStable = "stable";
}
