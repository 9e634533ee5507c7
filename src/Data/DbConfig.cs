namespace CybeZa.WPF.Data;

/// <summary>
/// Servislerin ortak eriştiği veritabanı bağlantı dizesi ve uygulama veri klasörü.
/// </summary>
public static class DbConfig
{
    /// <summary>
    /// Both start empty and can be reassigned from anywhere; set them before use.
    /// </summary>
    public static string ConnectionString { get; set; } = "";
    public static string AppDataDir { get; set; } = "";
}
