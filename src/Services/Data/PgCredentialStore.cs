using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// PostgreSQL host rolü şifresini verilen klasördeki <c>pg.cred</c> dosyasında saklar.
/// Windows DPAPI (CurrentUser) ile şifrelenmiş — elle okunamaz.
/// </summary>
public static class PgCredentialStore
{
    private const string FileName = "pg.cred";
    private const string ClientFileName = "pg-client.cred";

    /// <summary>Şifreyi döner. Dosya yoksa false, var ama açılamazsa da false.</summary>
    public static bool TryLoad(string appDataDir, out string password)
        => TryLoadFile(Path.Combine(appDataDir, FileName), out password);

    /// <summary>Yeni rastgele şifre üretir, DPAPI ile şifreleyip kaydeder.</summary>
    public static string CreateAndSave(string appDataDir)
    {
        string pwd = GeneratePassword();
        Save(appDataDir, FileName, pwd);
        return pwd;
    }

    /// <summary>
    /// Kaydedilmiş istemci şifresini (<c>pg-client.cred</c>) okur.
    /// </summary>
    public static bool TryLoadClientPassword(string appDataDir, out string password)
        => TryLoadFile(Path.Combine(appDataDir, ClientFileName), out password);

    public static void SaveClientPassword(string appDataDir, string password)
        => Save(appDataDir, ClientFileName, password);

    private static bool TryLoadFile(string path, out string password)
    {
        // Set before any early return so the out value is empty on every false path.
        password = string.Empty;
        if (!File.Exists(path)) return false;
        try
        {
            byte[] enc = File.ReadAllBytes(path);
            // CurrentUser scope means only the same Windows user account can decrypt. A file
            // copied from another account or machine fails here and is reported as false, like a
            // corrupt file.
            byte[] raw = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            password = Encoding.UTF8.GetString(raw);
            return true;
        }
        catch { return false; }
    }

    private static void Save(string appDataDir, string fileName, string password)
    {
        // Does nothing if the folder already exists, and lets the first save work on a fresh
        // install.
        Directory.CreateDirectory(appDataDir);
        byte[] raw = Encoding.UTF8.GetBytes(password);
        byte[] enc = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
        // Overwrites any previous file, so saving again replaces the old password.
        File.WriteAllBytes(Path.Combine(appDataDir, fileName), enc);
    }

    // 32 karakter; karışmaya açık I/l/O/0/1 hariç.
    private const int Len = 32;
    private const string Alpha = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";

    private static string GeneratePassword()
    {
        var bytes = RandomNumberGenerator.GetBytes(Len);
        var sb = new StringBuilder(Len);
        // Each random byte picks one character, so 32 bytes give exactly 32 characters. For
        // example, byte 200 maps to index 200 % 57 = 29.
        foreach (var b in bytes) sb.Append(Alpha[b % Alpha.Length]);
        return sb.ToString();
    }
}
