/*
 * Maps an update phase and its values to the Turkish status line shown to the user. Each phase
 * reads only the parameters it needs; Idle and any undeclared value give an empty string.
 */
namespace CybeZa.WPF.Services;

/// <summary>Güncelleme akışının fazı; Idle: henüz denetlenmedi.</summary>
public enum UpdatePhase { Idle, Checking, UpToDate, Downloading, ReadyToApply, Failed, Disabled, NewerOnServer }

/// <summary>
/// Güncelleme fazına göre kullanıcıya gösterilecek durum metnini üretir.
/// </summary>
public static class UpdateStatusText
{
    /// <summary>
    /// Failed appends the reason only when error is not blank. The version strings get a "v"
    /// prefix, and progressPercent is printed as passed in.
    /// </summary>
    public static string For(UpdatePhase phase, string currentVersion, string newVersion, int progressPercent, string error) => phase switch
    {
        UpdatePhase.Checking => "Güncellemeler aranıyor…",
        UpdatePhase.UpToDate => $"En son sürümü kullanıyorsun (v{currentVersion}).",
        UpdatePhase.Downloading => $"v{newVersion} indiriliyor… %{progressPercent}",
        UpdatePhase.ReadyToApply => $"v{newVersion} indirildi — kurmak ve yeniden başlatmak için tıkla.",
        UpdatePhase.Failed => "Güncelleme alınamadı." + (string.IsNullOrWhiteSpace(error) ? "" : " Sebep: " + error),
        UpdatePhase.Disabled => "Bu derlemede güncelleme kontrolü kapalı.",
        UpdatePhase.NewerOnServer => $"v{newVersion} yayınlanmış, ancak takvim sınırı nedeniyle şu an " +
                              "alınamıyor. Tüm güncellemelerin yüklenmesi için lütfen 01.09.2026 tarihinden " +
                              "sonra yeniden deneyin.",
        _ => "",
    };
}
