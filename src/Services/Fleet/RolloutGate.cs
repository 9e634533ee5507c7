using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services.Fleet;

/// <summary>Rollout kapısı — hold açıksa kapalı, pct ≥ 100 koşulsuz geçiş,
/// pct ≤ 0 kapalı; arada install_key'in SHA256 ilk 4 baytından türetilen
/// deterministik kova (0..99) pct'nin altındaysa geçiş.</summary>
internal static class RolloutGate
{
    public static bool IzinVar(string installKey, int rolloutPct, bool hold)
    {
        if (hold)
            return false;
        if (rolloutPct >= 100)
            return true;
        if (rolloutPct <= 0)
            return false;
        return DeterministikKova(installKey) < rolloutPct;
    }

    public static int DeterministikKova(string installKey)
    {
        // A null key hashes like an empty string, so both always land in the same bucket.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(installKey ?? ""));
        // Big-endian read of the first 4 bytes. The result can be negative as an int, so the uint
        // cast keeps it non-negative: 0xFFFFFFFF gives 4294967295 % 100 = 95.
        var bucket = (hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3];
        return (int)((uint)bucket % 100);
    }
}
