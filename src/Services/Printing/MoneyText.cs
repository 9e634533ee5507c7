/*
 * Spells a decimal amount in Turkish words: Yaziyla rounds it and splits it into lira and
 * hundredths, Yaz breaks each part into groups of three digits, and Ucluk spells each group from
 * the two word tables.
 */
using System.Collections.Generic;
using System.Linq;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// Rakami tam yaziya cevirir - onay ekranlarinda tutari hem rakam hem
/// tam yazi ile gostermek icin.
/// </summary>
public static class MoneyText
{

    private static readonly string[] Bire = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onluk = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };

    private static string Ucluk(int n)
    {
        var parca = new List<string>();
        int yuz = n / 100, kalan = n % 100;
        // One hundred reads "yüz" with no word for one in front of it; 200 reads "iki yüz".
        if (yuz == 1) parca.Add("yüz");
        else if (yuz > 1) { parca.Add(Bire[yuz]); parca.Add("yüz"); }
        if (kalan >= 10) parca.Add(Onluk[kalan / 10]);
        if (kalan % 10 > 0) parca.Add(Bire[kalan % 10]);
        return string.Join(" ", parca);
    }

    private static string Yaz(long n)
    {
        if (n == 0) return "sıfır";
        var parca = new List<string>();
        int milyar = (int)(n / 1_000_000_000);
        int milyon = (int)((n / 1_000_000) % 1000);
        int bin = (int)((n / 1000) % 1000);
        int kalan = (int)(n % 1000);
        if (milyar > 0) { parca.Add(Ucluk(milyar)); parca.Add("milyar"); }
        if (milyon > 0) { parca.Add(Ucluk(milyon)); parca.Add("milyon"); }
        // A thousand reads "bin", while 2000 reads "iki bin"; millions have no such case.
        if (bin == 1) parca.Add("bin");
        else if (bin > 1) { parca.Add(Ucluk(bin)); parca.Add("bin"); }
        if (kalan > 0) parca.Add(Ucluk(kalan));
        return string.Join(" ", parca.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Tutari yaziya cevirir: "üç yüz elli dört TL ella".
    /// </summary>
    public static string Yaziyla(decimal amount)
    {
        // The sign is dropped. For example, 1354.50 gives lira 1354 and kurus 50, which produces
        // "bin üç yüz elli dört TL elli ella".
        var m = System.Math.Abs(decimal.Round(amount, 2, System.MidpointRounding.AwayFromZero));
        long lira = (long)decimal.Truncate(m);
        int kurus = (int)((m - decimal.Truncate(m)) * 100);
        string str = Yaz(lira) + " TL";
        if (kurus > 0) str += " " + Yaz(kurus) + " ella";
        return str;
    }
}
