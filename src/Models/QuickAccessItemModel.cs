namespace CybeZa.WPF.Models;

/// <summary>
/// Hızlı erişim karosu: bir ekrana doğrudan ulaşmak için kullanılan kayıt.
/// </summary>
public class QuickAccessItemModel
{
    /// <summary>
    /// Not observable: every member is init-only, so a bound view never needs change updates.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Icon { get; init; }

    /// <summary>
    /// Karo arka plan fırçasının kaynak anahtarı.
    /// </summary>
    public required string TileBrushKey { get; init; }

    /// <summary>
    /// İsteğe bağlı açıklama.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>Arama anahtar kelimeleri.</summary>
    public string Keywords { get; init; } = "";
}
