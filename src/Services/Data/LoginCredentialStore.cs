using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Giriş kimlik bilgilerini Windows DPAPI (CurrentUser) ile şifreleyerek saklar.
/// Kimlik bilgileri: <c>{appDataDir}\\login.cred</c>.
/// Sonraki çalıştırmalarda isteğe bağlı olarak otomatik giriş yapmak için kullanılır.
/// </summary>
public static class LoginCredentialStore
{
    private const string FileName = "login.cred";
    /// <summary>
    /// Control character used as the field break; the username must not contain it, but the
    /// password may.
    /// </summary>
    private const char Separator = '\x01';

    public static bool TryLoad(string appDataDir, out string username, out string password)
    {
        // Outputs stay empty on every false return.
        username = "";
        password = "";
        var path = Path.Combine(appDataDir, FileName);
        if (!File.Exists(path)) return false;

        try
        {
            var bytes = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            // Splitting into at most two parts keeps any separator inside the password.
            var parts = Encoding.UTF8.GetString(plain).Split(Separator, 2);
            if (parts.Length != 2) return false;
            username = parts[0];
            password = parts[1];
            return true;
        }
        catch
        {
            // Dosya başka bir Windows kullanıcısına ait
            // (DPAPI CurrentUser) veya bozulmuş.
            return false;
        }
    }

    public static void Save(string appDataDir, string username, string password)
    {
        // WriteAllBytes fails when the folder is missing.
        Directory.CreateDirectory(appDataDir);
        var plain = Encoding.UTF8.GetBytes(username + Separator + password);
        // CurrentUser scope means only the same Windows account can read the file back.
        var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(appDataDir, FileName), protectedBytes);
    }

    public static void Delete(string appDataDir)
    {
        try
        {
            var path = Path.Combine(appDataDir, FileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Silinemezse yok sayılır.
        }
    }
}
