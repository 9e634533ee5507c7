/*
 * Reads and writes per-user permission rows, each holding a catalog code and an integer Allowed
 * flag, and checks a discount against a user's limits. Each database method opens its own context
 * from the factory and disposes it. All writes pass through WritePermission, which validates the
 * code, guards the last active manager, upserts the row and adds an audit row without saving.
 * SaveChanges is called by SetPermission and ApplyRoleTemplate, and is left to the caller of
 * StampRoleTemplate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Services.Auth;

public class PermissionService
{
    private readonly Func<EczaDbContext> _dbFactory;

    public PermissionService(Func<EczaDbContext> factory)
    {
        _dbFactory = factory;
    }

    /// <summary>Override'lar: code → allowed (true/false).</summary>
    public Dictionary<string, bool> Load(int userId)
    {
        using var db = _dbFactory();
        // Only stored rows appear in the result, so a code with no row is absent rather than
        // false. Any nonzero Allowed counts as true. ToDictionary throws if the user has two rows
        // with the same code.
        return db.UserPermissionRows
            .Where(p => p.UserId == userId)
            .ToDictionary(p => p.Code, p => p.Allowed != 0);
    }

    public void Grant(int targetUserId, string code, string changedBy)
        => SetPermission(targetUserId, code, true, changedBy);

    public void Revoke(int targetUserId, string code, string changedBy)
        => SetPermission(targetUserId, code, false, changedBy);

    public bool IsLastActiveManager(int userId)
    {
        using var db = _dbFactory();
        return IsLastActiveManagerCore(db, userId);
    }

    /// <summary>
    /// Returns true only when the user exists, is active, holds ManageUsers with Allowed == 1, and
    /// no other active user holds it. Example: user 1 is active with the right and user 2 holds it
    /// while inactive; the result for user 1 is true because the join drops user 2.
    /// </summary>
    private static bool IsLastActiveManagerCore(EczaDbContext db, int userId)
    {
        var user = db.AppUsers.FirstOrDefault(u => u.Id == userId);
        if (user == null || user.IsActive != 1)
            return false;
        bool hasPatron = db.UserPermissionRows.Any(p =>
            p.UserId == userId && p.Code == PermissionCatalog.ManageUsers && p.Allowed == 1);
        if (!hasPatron)
            return false;
        var otherPatrons = from p in db.UserPermissionRows
                           join u in db.AppUsers on p.UserId equals u.Id
                           where p.Code == PermissionCatalog.ManageUsers
                              && p.Allowed == 1
                              && u.Id != userId
                              && u.IsActive == 1
                           select p.UserId;
        return !otherPatrons.Any();
    }

    /// <summary>Rol şablonunu kullanıcı satırlarına yaz. patron = hepsi 1,
    /// diğer roller = temel 7 kod aktif, diğerleri 0.</summary>
    public void ApplyRoleTemplate(int userId, string role, string changedBy)
    {
        using var db = _dbFactory();
        StampRoleTemplate(db, userId, role, changedBy);
        db.SaveChanges();
    }

    /// <summary>Rol şablonunu çağıranın bağlamına yazar; SaveChanges çağıranda.</summary>
    public static void StampRoleTemplate(EczaDbContext db, int userId, string role, string changedBy)
    {
        bool isPatron = role == UserService.Patron;
        foreach (PermissionDef permissionDef in PermissionCatalog.All)
        {
            // For any role other than Patron, ManageUsers is written as denied. If this user is
            // the last active manager, WritePermission throws partway through the loop, and
            // ApplyRoleTemplate then saves nothing.
            bool allowed = isPatron || BaseRoleCodes.Contains(permissionDef.Code);
            WritePermission(db, userId, permissionDef.Code, allowed, changedBy);
        }
    }

    /// <summary>
    /// The template loops over the catalog, so a code listed here but absent from
    /// PermissionCatalog.All is never written.
    /// </summary>
    private static readonly HashSet<string> BaseRoleCodes = new HashSet<string>
    {
        "scr.operations",
        "scr.settings",
        "scr.cash",
        "scr.checks",
        "scr.reports",
        "scr.suppliers",
        "act.stock_w"
    };
    public (bool ok, string? hata) CheckDiscountLimit(UserRow user, decimal discountAmount, decimal cartGross)
    {
        // A null limit skips its check. The percentage check is skipped when cartGross is not
        // positive, which avoids dividing by zero. Example: 30 off a gross of 200 is 15%, which
        // fails a 10% limit.
        if (discountAmount <= 0) return (true, null);
        if (user.MaxDiscountAmount is { } maxAmt && discountAmount > (decimal)maxAmt)
            return (false, $"İskonto limiti aşıldı (maksimum {maxAmt:0.00} ₺).");
        if (user.MaxDiscountPct is { } maxPct && cartGross > 0 && (discountAmount / cartGross * 100m) > (decimal)maxPct)
            return (false, $"İskonto oranı limiti aşıldı (maksimum %{maxPct:0.##}).");
        return (true, null);
    }

    private void SetPermission(int targetUserId, string code, bool allowed, string changedBy)
    {
        using var db = _dbFactory();
        WritePermission(db, targetUserId, code, allowed, changedBy);
        db.SaveChanges();
    }

    private static void WritePermission(EczaDbContext db, int userId, string code, bool allowed, string changedBy)
    {
        if (!PermissionCatalog.All.Any(def => def.Code == code))
            throw new ArgumentException("Bilinmeyen izin kodu: " + code, nameof(code));
        // Both checks run before any row is touched, so a rejected call leaves the context
        // unchanged.
        if (code == PermissionCatalog.ManageUsers && !allowed && IsLastActiveManagerCore(db, userId))
            throw new InvalidOperationException("Son aktif yöneticinin yetkisi geri alınamaz.");
        UserPermissionRow userPermissionRow = db.UserPermissionRows.FirstOrDefault(p => p.UserId == userId && p.Code == code);
        string oldValue = userPermissionRow == null ? null : (userPermissionRow.Allowed == 0) ? "hayır" : "evet";
        string newValue = allowed ? "evet" : "hayır";
        if (userPermissionRow == null)
        {
            db.UserPermissionRows.Add(new UserPermissionRow
            {
                UserId = userId,
                Code = code,
                Allowed = allowed ? 1 : 0
            });
        }
        else
        {
            userPermissionRow.Allowed = allowed ? 1 : 0;
        }
        // An audit row is added on every call, even when the stored value does not change. Its
        // fixed-width timestamp sorts chronologically as text.
        db.PermissionAudits.Add(new PermissionAuditRow
        {
            TargetUserId = userId,
            Code = code,
            OldValue = oldValue,
            NewValue = newValue,
            ChangedBy = changedBy,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });
    }
}
