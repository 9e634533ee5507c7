namespace CybeZa.WPF.Services;

/// <summary>Kullanıcıya ve günlüğe giden sabit metinler.</summary>
public static class Strings
{
    public const string Calisma_modunu_yalnizca_patron_degistirebilir = "Çalışma modunu yalnızca patron değiştirebilir.";
    public const string Ana_bilgisayar_terminale_cevrilemez = "Ana bilgisayar terminale çevrilemez; veriler bu bilgisayarda duruyor.";
    public const string Terminal_ana_bilgisayara_cevrilemez = "Terminal ana bilgisayara çevrilemez.";
    public const string Haliveri_temizlenemedi = "Ana bilgisayar kaydı temizlenemedi:";
    public const string Heartbeat_atlanddi = "Ana bilgisayar nabzı atlandı:";
    public const string Son_yedekleme_basarisiz = "Son yedekleme başarısız: ";
    public const string Ana_Bilgisayar_sekmesindeki_Hesapla_butonuyla_surucu = " — Ayarlar'da 'Şimdi Yedekle' ile yedeği yeniden alın.";
    public const string Henuz_surucu_yedegi_alinmamis = "Henüz yedek alınmamış.";
    public const string Son_surucu_yedegi = "Son yedek ";
    public const string gun_once_asiri_surucu_yedegi_haftalik_politikadir = " gün önce alındı; yedek her gün alınmalı.";
}

/// <summary>Çalışma modu ve veri klasörü sözleşmesi (WorkModeGuard, NetworkAddressResolver).</summary>
public static class CaytContracts
{
    public const string PgData_Folder = "pgdata";
    public const string PgData_MarkerFile = "PG_VERSION";
    public const string WorkMode_Terminal = "Client";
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
