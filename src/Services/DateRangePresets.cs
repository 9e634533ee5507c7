/*
 * Turns a preset into an inclusive from–to date pair relative to a given today, formats any range
 * as short pill text, and finds which preset a range matches by recomputing every preset for that
 * same today.
 */
namespace CybeZa.WPF.Services;

/// <summary>
/// Tarih aralığı hazır seçenekleri ve aralığın pill metni.
/// </summary>
public static class DateRangePresets
{
    public static (DateTime from, DateTime to) Hesapla(DateRangePreset p, DateTime today)
    {
        var ay = new DateTime(today.Year, today.Month, 1);
        // (DayOfWeek + 6) % 7 counts days since Monday, so Sunday gives 6 and Monday 0, making
        // weeks start on Monday; Son30Gun goes back 29 days so that today is the 30th day.
        return p switch
        {
            DateRangePreset.Bugun => (today, today),
            DateRangePreset.Dun => (today.AddDays(-1), today.AddDays(-1)),
            DateRangePreset.BuHafta => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            DateRangePreset.BuAy => (ay, today),
            DateRangePreset.GecenAy => GecenAy(today),
            DateRangePreset.Son30Gun => (today.AddDays(-29), today),
            DateRangePreset.Tumu => (DateTime.MinValue, DateTime.MaxValue.Date),
            _ => throw new ArgumentOutOfRangeException(nameof(p)),
        };
    }

    // Geçen Ay: önceki takvim ayının ilk ve son günü.
    private static (DateTime from, DateTime to) GecenAy(DateTime today)
    {
        var baslangic = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        // One month after the first day, minus one day, is the last day of that month, so leap
        // years and 30-day months need no special case.
        return (baslangic, baslangic.AddMonths(1).AddDays(-1));
    }

    public static string PillMetni(DateTime from, DateTime to)
    {
        if (from.Date == DateTime.MinValue.Date && to.Date == DateTime.MaxValue.Date)
            return Tm.W_Tumu();

        if (from.Date == to.Date)
            return to.ToString("dd.MM.yyyy");

        if (from.Year == to.Year && from.Month == to.Month)
            return $"{from.Day} – {to.ToString("dd.MM.yyyy")}";

        if (from.Year == to.Year)
            return $"{from.ToString("dd.MM.yyyy")} – {to.ToString("dd.MM.yyyy")}";

        return $"{from.ToString("dd.MM.yyyy")} – {to.ToString("dd.MM.yyyy")}";
    }

    /// <summary>Aralık hangi hazır preset'e denk geliyorsa onu döndürür;
    /// hiçbirine denk gelmiyorsa null.</summary>
    public static DateRangePreset? Eslesen(DateTime from, DateTime to, DateTime today)
    {
        foreach (var p in Enum.GetValues<DateRangePreset>())
        {
            var (pfrom, pto) = Hesapla(p, today);
            // Only the Date parts are compared, and the first preset in enum value order wins, so
            // on a Monday, where BuHafta also yields (today, today), the answer depends on whether
            // Bugun comes first.
            if (pfrom.Date == from.Date && pto.Date == to.Date)
                return p;
        }
        return null;
    }
}
