/*
 * A table of fixed strings for backups: file name parts, pg_dump and psql argument fragments,
 * Npgsql connection string pieces and user messages. Most are joined together elsewhere with
 * values placed between them, so each fragment's leading or trailing spaces, separators and quotes
 * matter.
 */
namespace CybeZa.WPF.tm;

// BackupService'in metin tablosu (dosya adları, araç argümanları, bağlantı parçaları, iletiler).
public static partial class adg
{
    public static string sA() => "sytato-yedek-";
    public static string sb() => "sytato-yedek-restore-oncesi-";
    /// <summary>
    /// Has no colons, so a stamp made with it can be used in a Windows file name, unlike Tz.
    /// </summary>
    public static string sa() => "yyyyMMdd-HHmmss";
    public static string sB() => ".zip";
    /// <summary>
    /// The wildcard matches sA + stamp + sB; the sb prefix also starts with sA's text, so
    /// pre-restore backups match this pattern too.
    /// </summary>
    public static string sF() => "sytato-yedek-*.zip";
    public static string FM() => "sytato";
    public static string sC() => "pelmedex";
    /// <summary>
    /// Picks the executable name with .exe on Windows; TZ and tH give the bare names on every OS.
    /// </summary>
    public static string Tw() => OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump";
    public static string tG() => OperatingSystem.IsWindows() ? "psql.exe" : "psql";
    public static string TZ() => "pg_dump";
    public static string tH() => "psql";
    /// <summary>
    /// The environment variable from which PostgreSQL client tools read a password.
    /// </summary>
    public static string tK() => "PGPASSWORD";
    /// <summary>
    /// The messages tc and td name these same archive entries literally, so renaming TX or tA means
    /// changing them too.
    /// </summary>
    public static string TX() => "db.sql";
    public static string Fd() => "images";
    public static string tA() => "manifest.json";
    public static string Tz() => "yyyy-MM-dd HH:mm:ss";
    public static string MX() => "N";
    public static string TW() => "sytato-yedek-";
    public static string tb() => "sytato-geri-";
    // pg_dump / psql: -h 127.0.0.1 -p {port} -U {user} -d {db} -f "{dosya}"
    public static string Pe() => "-h 127.0.0.1 -p ";
    public static string Tx() => " -U ";
    public static string TY() => " -d ";
    /// <summary>
    /// Leaves ownership and grant statements out of the dump and ends with an opening quote for the
    /// output path.
    /// </summary>
    public static string Ty() => " --no-owner --no-privileges -f \"";
    /// <summary>
    /// ON_ERROR_STOP=1 makes psql stop at the first failing statement and exit with an error code;
    /// -q quiets its output.
    /// </summary>
    public static string tg() => " -v ON_ERROR_STOP=1 -q -f \"";
    /// <summary>
    /// Closes the quote opened by Ty or tg, so a path containing spaces stays one argument.
    /// </summary>
    public static string Oe() => "\"";
    // Npgsql bağlantısı: Host=127.0.0.1;Port=..;Username=..;Password=..;Database=..;Pooling=false
    public static string te() => "Host=127.0.0.1;Port=";
    public static string Pt() => ";Username=";
    public static string PU() => ";Password=";
    public static string Pu() => ";Database=";
    public static string tF() => ";Pooling=false";
    /// <summary>
    /// Drops the public schema with everything in it and recreates it empty.
    /// </summary>
    public static string tf() => "DROP SCHEMA public CASCADE; CREATE SCHEMA public;";
    public static string TV() => "Veritabanı parolası (pg.cred) bulunamadı; yedek alınamadı.";
    public static string Tv() => "Yedekleme başarısız: ";
    public static string ta() => "Yedekleme başarısız: ";
    public static string tj() => "Geri yükleme başarısız: ";
    public static string tB() => "Yedek dosyası bulunamadı: ";
    public static string tC() => "Yedek dosyası bozuk (zip açılamadı): ";
    public static string tc() => "Yedekte manifest.json yok — bu bir program yedeği değil.";
    public static string tD() => "Yedeğin manifest.json dosyası okunamadı.";
    public static string td() => "Yedekte veritabanı dökümü (db.sql) yok.";
    public static string tE() => "Geri yükleme öncesi güvenlik yedeği alınamadı, geri yükleme yapılmadı: ";
    public static string th() => "Veritabanı geri yüklenemedi: ";
    public static string tI() => " — geri yükleme öncesi yedek: ";
    public static string ti() => "Veritabanı geri yüklendi ama ürün görselleri yazılamadı: ";
    public static string tJ() => "Geri yükleme başarısız: ";
    /// <summary>
    /// These start with a space so they join directly after a preceding word.
    /// </summary>
    public static string tk() => " başlatılamadı.";
    public static string tL() => " zaman aşımına uğradı ve durduruldu.";
    public static string tl() => " hata verdi: ";
    public static string sc() => "Bu yedek başka bir veritabanına ait; geri yüklenemez.";
    /// <summary>
    /// Joined as sD, backup version, sd, sE, current version, se to form one message.
    /// </summary>
    public static string sD() => "Bu yedek programın daha yeni bir sürümüyle (v";
    public static string sd() => ") alınmış";
    public static string sE() => "; şu anki sürüm v";
    public static string se() => ". Önce programı güncelleyin.";
    public static string sf() => "Yedek ikinci klasöre kopyalanamadı: ";
}
