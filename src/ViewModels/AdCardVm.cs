namespace CybeZa.WPF.ViewModels;

/// <summary>Bir pazaryeri sahibi reklam kartının (görsel + tıklama bağlantısı) sunum-görünümü modeli.</summary>
public sealed record AdCardVm(long Id, string ImagePath, string ClickUrl, string? Title = null)
{
    /// <summary>Başlık yalnız-görsel kartlarda boş olabilir; başlık bölümü yalnız bunda gösterilir.</summary>
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
}
