/*
 * Stores a shop id and API key in one file under the given folder. The two values are joined by a
 * control-character separator and encrypted with DPAPI, bound to the current Windows user. Save
 * writes the file, TryLoad reads and splits it back, and Delete removes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services;

/// <summary>
/// Windows DPAPI (CurrentUser) ile şifrelenmiş mobil bağlantı kimlik bilgisi
/// deposu. Dosya verilen uygulama veri klasöründe mobile.cred adıyla tutulur.
/// </summary>
public static class MobileCredentialStore
{
    private const string FileName = "mobile.cred";
    private const char Separator = '\x01';

    public static bool TryLoad(string appDataDir, out string shopId, out string apiKey)
    {
        shopId = ""; apiKey = "";
        string path = Path.Combine(appDataDir, FileName);
        if (!File.Exists(path)) return false;
        // Any read, decrypt or decode failure returns false, and both outputs stay empty.
        try
        {
            byte[] enc = File.ReadAllBytes(path);
            byte[] plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            string s = Encoding.UTF8.GetString(plain);
            int sep = s.IndexOf(Separator);
            // Rejects content with no separator, an empty shop id (separator at index 0) or an
            // empty key (separator as the last character).
            if (sep <= 0 || sep == s.Length - 1) return false;
            shopId = s[..sep];
            apiKey = s[(sep + 1)..];
            return true;
        }
        catch { return false; }
    }

    public static void Save(string appDataDir, string shopId, string apiKey)
    {
        Directory.CreateDirectory(appDataDir);
        byte[] plain = Encoding.UTF8.GetBytes(shopId + Separator + apiKey);
        byte[] enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(appDataDir, FileName), enc);
    }

    public static void Delete(string appDataDir)
    {
        try
        {
            string path = Path.Combine(appDataDir, FileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
