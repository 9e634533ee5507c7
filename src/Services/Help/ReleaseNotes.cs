namespace CybeZa.WPF.Services.Help;

/// <summary>Bir sürümün ana sayfada gösterilen notu.</summary>
public sealed record ReleaseNote(string Version, string Title, string Summary);

/// <summary>Sürüm notları — en yenisi başta.</summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Keep the newest release first; add new entries at the top.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> All { get; } =
    [
        new("1.9.0", "PostgreSQL veritabanı", "Veriler artık PostgreSQL'de tutulur; birden çok kasa aynı veritabanına bağlanabilir."),
        new("1.8.0", "İade ve iade iptali", "Satış geçmişinden kısmi iade, iade fişi ve iade iptali yapılabilir."),
    ];
}
