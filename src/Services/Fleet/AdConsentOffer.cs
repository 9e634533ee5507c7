namespace CybeZa.WPF.Services.Fleet;

// Reklam rizasi sorusunun karar mantigi. Saf static.
internal static class AdConsentOffer
{
    // Reklamlar acik, riza henuz sorulmamis ve verilmemisken — Client modunda
    // degilse — musteriye sorulur.
    public static bool ShouldAsk(string? workMode, bool adsEnabled, bool adConsentAsked, bool adConsent)
        => workMode != "Client" && adsEnabled && !adConsentAsked && !adConsent;
}
