/*
 * Chooses which IPv4 LAN address the host should publish. It gathers private and link-local
 * addresses from active adapters that are neither loopback nor tunnel, then ranks them.
 * PrimaryLanAddress and OtherLanAddresses run the same scan and ranking, so the first ranked
 * address is the published one and the rest are the alternatives. Adapters are flagged virtual by
 * substrings in their name or description.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CybeZa.WPF.Services.Cluster;

public static class NetworkAddressResolver
{
    /// <summary>
    /// Matched against the lowercased adapter name and description; the entry with a trailing space
    /// matches only when a space follows those two letters.
    /// </summary>
    static readonly string[] VirtualTokens =
    {
        "hyper-v","vethernet","virtualbox","vmware","tap-win","vpn",
        "zerotier","tailscale","bluetooth","virtual",
        "wg ","wireguard"
    };

    public readonly record struct Candidate(string Ip, bool HasGateway, bool IsVirtual, bool IsApipa = false);

    /// <summary>
    /// Returns null for an empty list; ties keep input order because OrderBy is stable.
    /// </summary>
    public static string? SelectBest(IReadOnlyList<Candidate> candidates) =>
        Rank(candidates).Select(c => c.Ip).FirstOrDefault();

    /// Yalnizca ILK best-address host tarafindan yayinlanir; geri kalani ikinci
    /// kart/VMware/Hyper-V adresi olarak teshis icin burada retorna edilir.
    /// Host publish ile ayni Rank siralamasini yeniden kullanir; bos liste = tek aday.
    public static IReadOnlyList<string> OtherLanAddresses() =>
        Rank(CandidatesFromInterfaces()).Select(c => c.Ip).Skip(1).ToList();

    static IOrderedEnumerable<Candidate> Rank(IReadOnlyList<Candidate> candidates) =>
        // APIPA adresleri en sona; sonra gateway'li adaptorler one,
        // sanal adaptorler arkaya.
        candidates.OrderBy(c => c.IsApipa)
         .ThenByDescending(c => c.HasGateway)
         .ThenBy(c => c.IsVirtual);

    /// Adres APIPA onekiyle mi basliyor.
    public static bool IsApipaAddress(string address)
    {
        // A textual prefix check on a string, whereas the private IsApipa compares the first two
        // bytes of a parsed address.
        return address.StartsWith(WorkModeContracts.HostAdres_ApipaPrefix);
    }

    static List<Candidate> CandidatesFromInterfaces()
    {
        var list = new List<Candidate>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel) continue;
            var props = ni.GetIPProperties();
            // A gateway counts only if it is IPv4 and not 0.0.0.0.
            var hasGw = props.GatewayAddresses.Any(
                g => g.Address.AddressFamily == AddressFamily.InterNetwork
                     && !g.Address.Equals(IPAddress.Any));
            var descHay = (ni.Description ?? "").ToLowerInvariant();
            var nameHay = (ni.Name ?? "").ToLowerInvariant();
            var virt = VirtualTokens.Any(t => descHay.Contains(t) || nameHay.Contains(t));
            foreach (var ua in props.UnicastAddresses)
            {
                var addr = ua.Address;
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(addr)) continue;
                var isApipa = IsApipa(addr);
                if (!IsRfc1918(addr) && !isApipa) continue;
                list.Add(new Candidate(addr.ToString(), hasGw, virt, isApipa));
            }
        }
        return list;
    }

    static bool IsRfc1918(IPAddress a)
    {
        var b = a.GetAddressBytes();
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        return false;
    }

    static bool IsApipa(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    /// Ilk best-effort yayimi (host ILK adresi); SelectBest+CandidatesFromInterfaces — TEK kaynak.
    public static string? PrimaryLanAddress() => SelectBest(CandidatesFromInterfaces());
}
