/*
 * Manages application users in the EF Core database: creation with a seeded role template,
 * password checks, activation, role changes, permission flags and discount caps. Each public
 * method opens its own context from the injected factory and disposes it before returning.
 * Permission reads and writes go through a PermissionService built from the same factory.
 * Passwords are stored as a random hex salt plus the lowercase hex SHA-256 of salt followed by
 * password. EnsureDefaultAdmin reuses Add to seed a Patron when no active user exists.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Auth;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace CybeZa.WPF.Services.Data;

public class UserService
{
    /// <summary>
    /// Add and SetRole accept only these two role strings, compared ordinally and case-sensitively.
    /// </summary>
    public const string Patron      = "Patron";
    public const string Tezgahtar   = "Tezgahtar";
    public const string DefaultAdminName = "sytato";
    /// <summary>Lisanstaki en çok aktif kullanıcı sayısı.</summary>
    public const int MaxActiveUsers = 1;

    /// <summary>
    /// Called once per operation; each context is disposed at the end of its method by the using
    /// declaration.
    /// </summary>
    private readonly Func<EczaDbContext> _factory;
    public UserService(Func<EczaDbContext> factory) { _factory = factory; }

    public Func<EczaDbContext> Factory => _factory;

    /// <summary>
    /// A new PermissionService is built on every access; GetAll keeps one in a local so it is not
    /// rebuilt per row.
    /// </summary>
    private PermissionService Perms => new(_factory);

    /// <summary>
    /// Null counts as empty and fails; length is in UTF-16 chars with whitespace included, so
    /// "1234" passes and "123" throws.
    /// </summary>
    private static bool ValidPassword(string? p) => (p ?? "").Length >= 4;

    // ---- users ----
    public int Add(string name, string password, string role)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("Kullanıcı adı gerekli.");
        if (!ValidPassword(password)) throw new InvalidOperationException("Şifre en az 4 karakter olmalı.");
        if (role != Patron && role != Tezgahtar) throw new InvalidOperationException("Geçersiz rol.");

        var salt = NewSalt();
        using var d = _factory();
        // giriş adları büyük/küçük harf ayırmadan eşler: onun ayıramadığı ad da aynı kullanıcıdır
        if (d.AppUsers.Select(x => x.Name).AsEnumerable().Any(n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Bu isimde bir kullanıcı zaten var.");
        // Disposing the transaction without Commit rolls it back, so a throw while stamping the
        // template also discards the inserted user.
        using var tx = d.Database.BeginTransaction();
        var u = new AppUser
        {
            Name = name.Trim(),
            Username = name.Trim(),
            Password = "", // eski şemanın kolonu; şifre pin_salt/pin_hash'te
            Role = role,
            PinSalt = salt,
            PinHash = HashPin(salt, password),
            IsActive = 1,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        d.AppUsers.Add(u);
        // This save lets the database assign u.Id, which StampRoleTemplate needs.
        d.SaveChanges();
        PermissionService.StampRoleTemplate(d, u.Id, role, Session.StampName);
        // Persists whatever StampRoleTemplate added to this same context.
        d.SaveChanges();
        tx.Commit();
        return u.Id;
    }

    /// <summary>Checks the password against the stored salted hash.</summary>
    public bool VerifyPassword(int userId, string password)
    {
        using var d = _factory();
        var u = d.AppUsers.FirstOrDefault(x => x.Id == userId);
        // A missing user or an empty salt or hash yields false instead of throwing.
        if (u == null || string.IsNullOrEmpty(u.PinSalt) || string.IsNullOrEmpty(u.PinHash)) return false;
        var hash = HashPin(u.PinSalt, password ?? "");
        // Both sides are lowercase hex from HashPin, so the case-insensitive compare is equivalent
        // to an exact one here.
        return string.Equals(hash, u.PinHash, StringComparison.OrdinalIgnoreCase);
    }

    public bool VerifyPin(int userId, string pin) => VerifyPassword(userId, pin);

    /// <summary>
    /// The old password is not checked, and a fresh salt replaces the old one; First throws when
    /// the id does not exist.
    /// </summary>
    public void ChangePin(int userId, string newPassword)
    {
        if (!ValidPassword(newPassword)) throw new InvalidOperationException("Şifre en az 4 karakter olmalı.");
        using var d = _factory();
        var u = d.AppUsers.First(x => x.Id == userId);
        var salt = NewSalt();
        u.PinSalt = salt;
        u.PinHash = HashPin(salt, newPassword);
        d.SaveChanges();
    }

    public void SetActive(int userId, bool active)
    {
        using var d = _factory();
        var u = d.AppUsers.First(x => x.Id == userId);
        // Guards run only on an active-to-inactive transition; deactivating an already inactive
        // user skips them.
        if (!active && u.IsActive == 1)
        {
            // Counts other active Patrons; zero means this user is the last one.
            if (u.Role == Patron && d.AppUsers.Count(x => x.Id != userId && x.Role == Patron && x.IsActive == 1) == 0)
                throw new InvalidOperationException("Son aktif müdürü pasifleştiremezsin.");
            if (Perms.IsLastActiveManager(userId))
                throw new InvalidOperationException("Son aktif yöneticiyi pasifleştiremezsin.");
        }
        if (active && u.IsActive != 1)
        {
            // Math.Max keeps the limit at least 1; with one user already active, the count 1 >= 1
            // blocks activating a second.
            var limit = Math.Max(1, MaxActiveUsers);
            if (d.AppUsers.Count(x => x.IsActive == 1) >= limit)
                throw new InvalidOperationException($"Aktif kullanıcı sayısı lisansınızdaki en çok {limit} kişi sınırını aşıyor.");
        }
        u.IsActive = active ? 1 : 0;
        d.SaveChanges();
    }

    public void SetRole(int userId, string role)
    {
        if (role != Patron && role != Tezgahtar) throw new InvalidOperationException("Geçersiz rol.");
        using var d = _factory();
        var u = d.AppUsers.First(x => x.Id == userId);
        // Returning early on an unchanged role avoids reapplying the template and its stamp.
        if (u.Role == role) return;
        if (u.IsActive == 1)
        {
            if (u.Role == Patron && d.AppUsers.Count(x => x.Id != userId && x.Role == Patron && x.IsActive == 1) == 0)
                throw new InvalidOperationException("Son aktif müdürü tezgâhtara çeviremezsin.");
            if (Perms.IsLastActiveManager(userId))
                throw new InvalidOperationException("Son aktif yöneticiyi tezgâhtara çeviremezsin.");
        }
        u.Role = role;
        d.SaveChanges();
        // Runs after the role is saved, so a failure here leaves the new role stored.
        Perms.ApplyRoleTemplate(userId, role, Session.StampName);
    }

    // ---- permissions ----
    public UserPermissions GetPermissions(int userId)
    {
        var map = Perms.Load(userId);
        // A missing key reads as false.
        bool Has(string k) => map.TryGetValue(k, out var v) && v;
        return new UserPermissions(
            Has(PermissionCatalog.ViewReports),
            Has(PermissionCatalog.ChangePrice),
            Has(PermissionCatalog.Discount),
            Has(PermissionCatalog.DeleteRecords),
            Has(PermissionCatalog.Refund),
            Has(PermissionCatalog.ManageSettings),
            Has(PermissionCatalog.ManageUsers));
    }

    public void SetPermissions(int userId, UserPermissions permissions)
    {
        var stamp = Session.StampName;
        // Every flag is explicitly granted or revoked, so all seven stored values follow the
        // passed record.
        void Set(string key, bool on)
        {
            if (on) Perms.Grant(userId, key, stamp);
            else    Perms.Revoke(userId, key, stamp);
        }
        Set(PermissionCatalog.ManageUsers,    permissions.CanManageUsers);
        Set(PermissionCatalog.ViewReports,    permissions.CanViewReports);
        Set(PermissionCatalog.ChangePrice,    permissions.CanChangePrice);
        Set(PermissionCatalog.Discount,       permissions.CanDiscount);
        Set(PermissionCatalog.DeleteRecords,  permissions.CanDeleteRecords);
        Set(PermissionCatalog.Refund,         permissions.CanRefund);
        Set(PermissionCatalog.ManageSettings, permissions.CanManageSettings);
    }

    // Discount caps
    public void SetDiscountLimits(int userId, double? maxDiscountPct, double? maxDiscountAmount)
    {
        // Null passes both checks and means no cap; 0 and 100 are accepted, 150 or -1 throws.
        if (maxDiscountPct is < 0 or > 100)
            throw new InvalidOperationException("Maksimum iskonto yüzdesi 0-100 arasında olmalı.");
        if (maxDiscountAmount is < 0)
            throw new InvalidOperationException("Maksimum iskonto tutarı sıfır veya pozitif olmalı.");
        using var d = _factory();
        var u = d.AppUsers.First(x => x.Id == userId);
        // Passing null clears a previously set cap.
        u.MaxDiscountPct = maxDiscountPct;
        u.MaxDiscountAmount = maxDiscountAmount;
        d.SaveChanges();
    }

    public (double? Pct, double? Amount) GetDiscountLimits(int userId)
    {
        using var d = _factory();
        var u = d.AppUsers.First(x => x.Id == userId);
        return (u.MaxDiscountPct, u.MaxDiscountAmount);
    }

    public List<UserRow> GetAll(bool includeInactive = false)
    {
        using var d = _factory();
        var q = d.AppUsers.AsQueryable();
        if (!includeInactive) q = q.Where(u => u.IsActive == 1);
        // Sorting happens in memory with the default string comparer, after the optional active
        // filter runs in the query.
        var list = q.AsEnumerable().OrderBy(u => u.Name).ToList();
        var perms = Perms;
        return list.Select(u =>
        {
            // One permission load per listed user.
            var map = perms.Load(u.Id);
            bool Has(string k) => map.TryGetValue(k, out var v) && v;
            return new UserRow(u.Id, u.Name, u.Role, u.IsActive == 1,
                Has(PermissionCatalog.ViewReports), Has(PermissionCatalog.ChangePrice), Has(PermissionCatalog.Discount),
                Has(PermissionCatalog.DeleteRecords), Has(PermissionCatalog.Refund), Has(PermissionCatalog.ManageSettings),
                Has(PermissionCatalog.ManageUsers),
                u.MaxDiscountPct, u.MaxDiscountAmount);
        }).ToList();
    }

    public bool AnyActiveUsers()
    {
        using var d = _factory();
        return d.AppUsers.Any(u => u.IsActive == 1);
    }

    /// <summary>Bootstrap default manager if there is no active user yet.</summary>
    public void EnsureDefaultAdmin()
    {
        // Seeding is skipped once any user is active; if only inactive users exist and one already
        // has the default name, Add throws its duplicate error.
        if (AnyActiveUsers()) return;
        // The password is set equal to the name, which IsDefaultAdminPasswordUnchanged later tests
        // for.
        Add(DefaultAdminName, DefaultAdminName, Patron);
    }

    /// <summary>True if the default admin still uses the default password.</summary>
    public bool IsDefaultAdminPasswordUnchanged()
    {
        using var d = _factory();
        // Matches the name exactly in the query, unlike the case-insensitive duplicate check in
        // Add.
        var u = d.AppUsers.FirstOrDefault(x =>
            x.Name == DefaultAdminName && x.Role == Patron && x.IsActive == 1);
        if (u == null || string.IsNullOrEmpty(u.PinSalt) || string.IsNullOrEmpty(u.PinHash)) return false;
        // Rehashes the default name with the stored salt; equality means the seeded password was
        // never changed.
        return string.Equals(HashPin(u.PinSalt, DefaultAdminName), u.PinHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters.
    /// </summary>
    private static string NewSalt() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// The salt text precedes the password before UTF-8 encoding, and the 32-byte digest becomes 64
    /// lowercase hex characters.
    /// </summary>
    private static string HashPin(string salt, string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + password))).ToLowerInvariant();
}
