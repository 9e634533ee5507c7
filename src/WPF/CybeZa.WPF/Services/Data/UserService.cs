using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Auth;
using CybeZa.WPF.Services.Utils;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record UserRow(
    int Id,
    string Name,
    string Role,
    string Salt,
    bool IsActive,
    bool HasPin);

public class UserService
{
    private readonly System.Func<EczaDbContext> _newContext;

    public UserService(System.Func<EczaDbContext>? newContext = null)
    {
        _newContext = newContext ?? (() => new EczaDbContext());
    }

    public IReadOnlyList<UserRow> GetAll(bool includeInactive)
    {
        using var db = _newContext();
        var rows = db.Kisiler
            .AsNoTracking()
            .Where(k => includeInactive || k.Aktif)
            .OrderByDescending(k => k.Aktif)
            .ThenBy(k => k.Ad)
            .Select(k => new
            {
                k.ID,
                k.Ad,
                k.Rol,
                k.Tuz,
                k.Aktif,
                HasHash = k.SifreHash != null && k.SifreHash != "",
            })
            .ToList();

        return rows
            .Select(r => new UserRow(
                r.ID,
                r.Ad ?? string.Empty,
                r.Rol ?? "Tezgahtar",
                r.Tuz ?? UserConstants.NoSaltSentinel,
                r.Aktif,
                r.HasHash))
            .ToList();
    }

    public void Add(string name, string password, string role)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new System.InvalidOperationException("Kullanıcı adı boş olamaz.");
        if (string.IsNullOrWhiteSpace(password))
            throw new System.InvalidOperationException("Şifre boş olamaz.");
        if (password.Length != PinHasher.PinLength || password.Any(c => c < '0' || c > '9'))
            throw new System.InvalidOperationException("Şifre 6 rakamlı olmalı.");

        using var db = _newContext();
        if (db.Kisiler.Any(k => k.Ad == name))
            throw new System.InvalidOperationException("Bu isimde bir kullanıcı zaten var.");

        var codePresets = PermissionTemplates.PresetsForRole(role);

        var value = new Kisi
        {
            Ad = name,
            Rol = role,
            Aktif = true,
        };
        System.Span<byte> salt = stackalloc byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(salt);
        var saltB64 = System.Convert.ToBase64String(salt);
        value.Tuz = saltB64;
        value.SifreHash = PinHasher.HmacSha256Base64Stable(password, saltB64);

        using var tx = db.Database.BeginTransaction();
        db.Kisiler.Add(value);
        db.SaveChanges();

        if (codePresets.Count > 0)
        {
            foreach (var code in codePresets)
            {
                db.Add(new Yetki
                {
                    KisiID = value.ID,
                    IzinKodu = code,
                    Verildi = true,
                    VerilisTarihi = System.DateTime.Now,
                    KaydedenKisi = Session.StampName,
                    KaydedenKisiID = Session.StampId,
                });
            }
            db.SaveChanges();
        }

        tx.Commit();
    }

    public void SetActive(int id, bool active)
    {
        using var db = _newContext();
        var k = db.Kisiler.FirstOrDefault(x => x.ID == id);
        if (k is null) return;

        if (active && !k.Aktif)
        {
            var limit = System.Math.Max(1, SettingsStore.Current.MaxActiveUsers);
            var currentActive = db.Kisiler.Count(x => x.Aktif);
            if (currentActive >= limit)
                throw new System.InvalidOperationException($"Aktif kullanıcı sayısı lisansınızdaki en çok {limit} kişi sınırını aşıyor.");
        }
        k.Aktif = active;
        db.Kisiler.Update(k);
        db.SaveChanges();
    }

    public void SetRole(int id, string role)
    {
        using var db = _newContext();
        var k = db.Kisiler.FirstOrDefault(x => x.ID == id);
        if (k is null) return;
        if (k.Ad == "Patron" && role != "Patron")
            throw new System.InvalidOperationException("Patron hesabının rolü değiştirilemez.");

        k.Rol = role;
        db.Kisiler.Update(k);

        var presets = PermissionTemplates.PresetsForRole(role);
        var existing = db.Yetkiler.Where(y => y.KisiID == id).ToList();
        var presetSet = new System.Collections.Generic.HashSet<string>(presets);

        foreach (var y in existing)
        {
            var shouldKeep = presetSet.Contains(y.IzinKodu);
            if (shouldKeep && !y.Verildi)
            {
                y.Verildi = true;
                y.VerilisTarihi = System.DateTime.Now;
                y.KaydedenKisi = Session.StampName;
                y.KaydedenKisiID = Session.StampId;
            }
            else if (!shouldKeep && y.Verildi)
            {
                y.Verildi = false;
                y.KaldirilmaTarihi = System.DateTime.Now;
            }
            db.Yetkiler.Update(y);
        }
        foreach (var code in presets)
        {
            if (existing.Any(y => y.IzinKodu == code)) continue;
            db.Add(new Yetki
            {
                KisiID = id,
                IzinKodu = code,
                Verildi = true,
                VerilisTarihi = System.DateTime.Now,
                KaydedenKisi = Session.StampName,
                KaydedenKisiID = Session.StampId,
            });
        }

        db.SaveChanges();
    }

    public void UpdatePIN(int id, string newPlainPIN)
    {
        if (string.IsNullOrWhiteSpace(newPlainPIN) || newPlainPIN.Length != PinHasher.PinLength
            || newPlainPIN.Any(c => c < '0' || c > '9'))
            throw new System.InvalidOperationException("Şifre 6 rakamlı olmalı.");

        using var db = _newContext();
        var k = db.Kisiler.FirstOrDefault(x => x.ID == id);
        if (k is null) return;
        System.Span<byte> salt = stackalloc byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(salt);
        var saltB64 = System.Convert.ToBase64String(salt);
        k.Tuz = saltB64;
        k.SifreHash = PinHasher.HmacSha256Base64Stable(newPlainPIN, saltB64);
        db.Kisiler.Update(k);
        db.SaveChanges();
    }

    public (double? MaxDiscountPct, double? MaxDiscountAmount) GetDiscountLimits(int id)
    {
        using var db = _newContext();
        var k = db.Kisiler.AsNoTracking().FirstOrDefault(x => x.ID == id);
        return (k?.MaxIskontoYuzde, k?.MaxIskontoTutar);
    }

    public void SetDiscountLimits(int id, double? maxDiscountPct, double? maxDiscountAmount)
    {
        if (maxDiscountPct is < 0 or > 100)
            throw new System.InvalidOperationException("Maksimum iskonto yüzdesi 0-100 arasında olmalı.");
        if (maxDiscountAmount is < 0)
            throw new System.InvalidOperationException("Maksimum iskonto tutarı sıfır veya pozitif olmalı.");

        using var db = _newContext();
        var k = db.Kisiler.FirstOrDefault(x => x.ID == id);
        if (k is null) return;
        k.MaxIskontoYuzde = maxDiscountPct;
        k.MaxIskontoTutar = maxDiscountAmount;
        db.Kisiler.Update(k);
        db.SaveChanges();
    }
}
