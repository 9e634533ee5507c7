namespace CybeZa.WPF.Services;

/// <summary>
/// Görünüm modellerinden kabuğa köprü: sekme açma, ayarlar penceresi ve açılan sekmenin
/// alacağı bekleyen kayıt. Kabuk OpenTab / OpenSettings'i atar; sekme bekleyen kimliği okuyup temizler.
/// </summary>
public static class ShellNav
{
    /// <summary>(sekme kimliği, başlık)</summary>
    public static Action<string, string>? OpenTab { get; set; }
    /// <summary>
    /// Stays null until the shell assigns it, so callers must check before invoking.
    /// </summary>
    public static Action? OpenSettings { get; set; }
    /// <summary>
    /// Set a pending id before calling OpenTab so the opened tab can read it; the tab clears it
    /// after reading.
    /// </summary>
    public static int? PendingProductId { get; set; }
    public static int? PendingCustomerId { get; set; }
    public static int? PendingLabelProductId { get; set; }
}
