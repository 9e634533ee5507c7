/*
 * Returns true to prompt for detail consent only outside Client mode, with mobile sync on, when
 * not yet asked or consented.
 */
using System.Runtime.CompilerServices;

namespace CybeZa.WPF.Services.Mobile;

public static class MobileConsentOffer
{
    public static bool ShouldAsk(string workMode, bool mobileSyncEnabled, bool detailAsked, bool detailConsent)
        => workMode != "Client" && mobileSyncEnabled && !detailAsked && !detailConsent;
}
