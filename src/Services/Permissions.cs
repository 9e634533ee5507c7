using CybeZa.WPF.Views.Users;

namespace CybeZa.WPF.Services;

/// <summary>
/// Yetki denetimi: kullanıcının yetkisi yoksa işlem patron PIN onayına bırakılır.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// When set, this replaces the patron PIN dialog in Ensure and EnsureCode, so no window opens.
    /// </summary>
    internal static Func<string, bool>? TestOverride;

    public static bool Has(Permission permission) => Session.HasPermission(PermissionCode(permission));

    /// <summary>
    /// An unlisted Permission value throws instead of checking some other code.
    /// </summary>
    private static string PermissionCode(Permission permission) => permission switch
    {
        Permission.PriceOverride => Tm.PC_PriceOverride(),
        Permission.Discount => Tm.PC_Discount(),
        Permission.DeleteRecords => Tm.PC_DeleteRecords(),
        Permission.ViewReports => Tm.PC_ViewReports(),
        Permission.ManageSettings => Tm.PC_ManageSettings(),
        Permission.ManageUsers => Tm.PC_ManageUsers(),
        Permission.Refund => Tm.PC_Refund(),
        _ => throw new ArgumentOutOfRangeException(nameof(permission))
    };

    /// <summary>
    /// Yetki varsa true; yoksa patron PIN onayının sonucunu döndürür.
    /// </summary>
    public static bool Ensure(Permission permission, string actionName)
    {
        if (Has(permission))
        {
            return true;
        }

        // This is reached only without the permission, and the PIN check's answer (or
        // TestOverride's) is returned unchanged.
        return (TestOverride ?? PatronPinWindow.Confirm)(actionName);
    }

    /// <summary>
    /// <see cref="Ensure"/> ile aynı, yetki kodu doğrudan verilir.
    /// </summary>
    public static bool EnsureCode(string code, string actionName)
    {
        if (Session.HasPermission(code))
        {
            return true;
        }

        return (TestOverride ?? PatronPinWindow.Confirm)(actionName);
    }
}
