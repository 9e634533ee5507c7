/*
 * Keeps one install id and key pair in a single file under the given app data directory, encrypted
 * with Windows DPAPI for the current user. Save joins both strings with a control-character
 * separator, protects the UTF-8 bytes and overwrites the file, while TryLoad reverses these steps
 * and Delete removes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services;

/// <summary>
/// Havuz agent'ının kendi kimliğini (install_id + install_key) diskte tutan depo.
/// DPAPI ile korunur (CurrentUser kapsamı).
/// <para><c>appDataDir</c> parametre olarak alınır.</para>
/// </summary>
public static class FleetCredentialStore
{
    private const string FileName = "install.cred";
    private const char Separator = '\x01';

    /// <summary>Kaydedilmiş kimliği okur. Yoksa veya çözülemezse <c>false</c>.</summary>
    public static bool TryLoad(string appDataDir, out string installId, out string installKey)
    {
        installId = installKey = string.Empty;
        var path = Path.Combine(appDataDir, FileName);
        if (!File.Exists(path)) return false;
        try
        {
            var sealedBytes = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(sealedBytes, null, DataProtectionScope.CurrentUser);
            var text = Encoding.UTF8.GetString(plain);
            var i = text.IndexOf(Separator);
            // Both parts must be non-empty, so a separator at the start or end fails the load; for
            // example "abc\x01" gives i = 3 = Length - 1 and returns false. Only the first
            // separator splits, so any later separators stay in the key.
            if (i <= 0 || i == text.Length - 1) return false;
            installId = text[..i];
            installKey = text[(i + 1)..];
            return true;
        }
        catch
        {
            // A read or unprotect failure, such as a file sealed under another Windows user,
            // counts the same as having no stored identity.
            return false;
        }
    }

    /// <summary>Kimliği DPAPI ile korunmuş halde diske yazar.</summary>
    public static void Save(string appDataDir, string installId, string installKey)
    {
        Directory.CreateDirectory(appDataDir);
        var plain = Encoding.UTF8.GetBytes(installId + Separator + installKey);
        var sealedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        var path = Path.Combine(appDataDir, FileName);
        File.WriteAllBytes(path, sealedBytes);
    }

    /// <summary>Kayıtlı kimliği siler.</summary>
    public static void Delete(string appDataDir)
    {
        // Delete failures are swallowed, so callers are not told when the file remains.
        try
        {
            var path = Path.Combine(appDataDir, FileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // sessiz
        }
    }
}
