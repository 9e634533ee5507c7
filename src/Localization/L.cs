namespace CybeZa.WPF.Localization;

/// <summary>Hata metinleri tablosu (anahtar → Türkçe metin); bilinmeyen anahtar kendisini döndürür.</summary>
public static class L
{
    /// <summary>
    /// An unknown key comes back as itself, so a missing entry shows the key instead of throwing.
    /// The duplicate-name text starts with a space because it follows a category name.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["category.err_empty"] = "Kategori adı boş olamaz.",
        ["category.err_dup_suffix"] = " adlı kategori zaten var.",
        ["category.err_same"] = "Kaynak ve hedef kategori aynı olamaz.",
    };

    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
