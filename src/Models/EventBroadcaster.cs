using CybeZa.WPF.Data;

namespace CybeZa.WPF.Models;

/// <summary>Toplu kayıt sırasında olay yayını; yayın altyapısı olmadığından yapılacak iş yok.</summary>
public static class EventBroadcaster
{
    /// <summary>
    /// The body is empty, so calling it changes nothing on db or its tracked entities.
    /// </summary>
    public static void SuppressAll(EczaDbContext db) { }
}
