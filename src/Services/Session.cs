namespace CybeZa.WPF.Services;



/// <summary>

/// Oturum açmış kullanıcıyı (login'den set edilir, logout'ta temizlenir) ve fişteki

/// "Personel" damgasını verir. Kurucu kullanıcı Role="Patron" ile tanınır.

/// </summary>

public static class Session

{

    /// <summary>
    /// No logged-in user means full access: IsPatron and HasPermission both return true while this
    /// is null.
    /// </summary>
    private static Data.UserRow? _current;



    /// <summary>Şu an oturum açık kullanıcı; oturum yoksa null.</summary>

    public static Data.UserRow? CurrentUser { get => _current; set => _current = value; }



    /// <summary>O kullanıcının izin kodları.

    /// Oturum yoksa boş.</summary>

    public static System.Collections.Generic.Dictionary<string, bool> Permissions { get; set; } = new();



    /// <summary>Oturum yoksa ya da kullanıcının rolü "Patron" ise true.</summary>

    public static bool IsPatron => _current is null || _current.Role == Data.UserService.Patron;



    /// <summary>Fişte görünen kullanıcı adı — oturum yoksa "Patron".</summary>

    public static string StampName => _current?.Name ?? "Patron";



    /// <summary>Oturum yoksa true; varsa <paramref name="code"/> iznine bakar.</summary>

    public static bool HasPermission(string code)

        => _current is null || (Permissions.TryGetValue(code, out bool verildi) && verildi);



    /// <summary>
    /// A new dictionary replaces the old one, so a reference taken before Reset keeps the previous
    /// codes. The dictionary created here compares codes case-sensitively.
    /// </summary>
    public static void Reset()

    {

        _current = null;

        Permissions = new();

    }

}
