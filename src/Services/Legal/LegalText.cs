namespace CybeZa.WPF.Services.Legal;

/// <summary>Kullanım sözleşmesinin sürümü ve yeniden onay kuralı.</summary>
public static class LegalText
{
    public const string CurrentVersion = "1.3";

    /// <summary>Bu sürümden eski bir onay esaslı değişiklikten öncedir: yeniden onay gerekir.</summary>
    public const string LastMaterialVersion = "1.3";

    public static bool NeedsAcceptance(string accepted) => accepted != CurrentVersion;

    /// <summary>
    /// Text that Version cannot parse returns false. With the 1.3 threshold, "1.3" and "2.0" pass
    /// and "1.2" does not.
    /// </summary>
    public static bool CanSilentlyUpgrade(string accepted)
        => Version.TryParse(accepted, out var v) && v >= Version.Parse(LastMaterialVersion);
}
