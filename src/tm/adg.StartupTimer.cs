namespace CybeZa.WPF.tm;

/// <summary>Açılış süresi raporunun metin parçaları (StartupTimer).</summary>
public static partial class adg
{
    /// <summary>Özetin başı.</summary>
    public static string MZ() => "Açılış süresi: ";
    /// <summary>Saniye biçimi.</summary>
    public static string Mz() => "0.00";
    /// <summary>Toplamdan sonra gelen metin.</summary>
    public static string mA() => " sn —";
    /// <summary>Sürümün önü.</summary>
    public static string ma() => " (v";
    /// <summary>Yavaş açılış raporunun türü.</summary>
    public static string TP() => "SlowStartup";
}
