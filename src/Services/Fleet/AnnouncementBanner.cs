/*
 * Filters announcements against a locally stored JSON array of dismissed ids and adds ids to that
 * array. Neither method reads or writes storage, so the caller must persist the string that Kapat
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CybeZa.WPF.Services.Fleet;

// Ust bantta gosterilecek duyurular (id sirasiyla) ve yerel kapatma state'i. Saf static.
internal record BannerItem(long Id, string Title, string Body, string Severity);

internal static class AnnouncementBanner
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // Kapatilmamis duyurulari id sirasiyla doner.
    public static List<BannerItem> Gorunur(IReadOnlyList<FleetAnnouncement> announcements, string? dismissedJson)
    {
        if (announcements is null || announcements.Count == 0) return new List<BannerItem>();

        // Blank or corrupt dismissed state counts as nothing dismissed, so every announcement
        // shows again.
        var dismissed = ParseDismissed(dismissedJson);

        return announcements
            .Where(a => !dismissed.Contains(a.Id))
            .OrderBy(a => a.Id)
            .Select(a => new BannerItem(a.Id, a.Title, a.Body, a.Severity))
            .ToList();
    }

    // Tek duyuru kapat: state + id ekle, sort, dedup.
    public static string Kapat(string? dismissedJson, long id)
    {
        var list = ParseDismissed(dismissedJson);
        list.Add(id);
        // Example: state "[5,2]" plus id 2 gives "[2,5]". Unreadable state restarts from just the
        // new id.
        return JsonSerializer.Serialize(list.Distinct().OrderBy(x => x).ToList());
    }

    private static List<long> ParseDismissed(string? dismissedJson)
    {
        if (string.IsNullOrWhiteSpace(dismissedJson)) return [];
        try { return JsonSerializer.Deserialize<List<long>>(dismissedJson, JsonOpts) ?? []; }
        catch { return []; }
    }
}
