/*
 * Reads and writes rows of the Companies table, opening a fresh EczaDbContext from the injected
 * factory in each method, so no context or tracked entity is shared between calls. The list
 * methods project rows into lightweight records. GetSupplierDetail loads one record for editing,
 * and SaveSupplier writes it back, inserting a new row when Id is 0. The active state is stored as
 * the integer 1 or 0.
 */
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record SupplierDetail(
    int Id, string Name, string? TaxId, string? Phone,
    string? Email, string? Address, string? Notes);

public class CariService
{
    /// <summary>
    /// Each method calls this once, and its using declaration disposes the context when the method
    /// returns.
    /// </summary>
    private readonly Func<EczaDbContext> _factory;

    public CariService(Func<EczaDbContext> factory) => _factory = factory;

    public List<CariRow> GetAll(bool includeInactive = false)
    {
        using var ctx = _factory();
        var q = ctx.Companies.AsQueryable();
        // Any IsActive value other than 1 counts as inactive and is filtered out here.
        if (!includeInactive) q = q.Where(c => c.IsActive == 1);

        // Rows are sorted by name, and the last field is true only when IsActive equals 1.
        return q.OrderBy(c => c.Name)
            .Select(c => new CariRow(
                c.Id, c.Name, c.TaxNumber, c.Phone, c.Email, c.IsActive == 1))
            .ToList();
    }

    public List<SupplierOption> GetSuppliers()
    {
        using var ctx = _factory();
        // A null CompanyType counts as a supplier.
        return ctx.Companies
            .Where(c => c.IsActive == 1 && (c.CompanyType == null || c.CompanyType == "Tedarikci")) // müşteri kayıtları tedarikçi seçeneği olmaz
            .OrderBy(c => c.Name)
            .Select(c => new SupplierOption(c.Id, c.Name))
            .ToList();
    }

    // Cari karti olustur. Zorunlu tek bilgi "Cari Adi" — bos gecilemez.
    public int AddSupplier(string name, string? phone, string? taxNumber = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Cari adi zorunludur.");

        using var ctx = _factory();
        // A blank phone or tax number is stored as null rather than as an empty string.
        var company = new CybeZa.WPF.Data.Entities.Company
        {
            Name = name.Trim(),
            Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
            TaxNumber = string.IsNullOrWhiteSpace(taxNumber) ? null : taxNumber.Trim(),
            CompanyType = "Tedarikci",
            IsActive = 1
        };

        ctx.Companies.Add(company);
        ctx.SaveChanges();
        // SaveChanges fills in the Id of the newly inserted row.
        return company.Id;
    }

    public SupplierDetail? GetSupplierDetail(int id)
    {
        using var ctx = _factory();
        var c = ctx.Companies.FirstOrDefault(x => x.Id == id);
        // Returns null when no company has this id, so callers must handle that case.
        if (c == null) return null;
        return new SupplierDetail(
            c.Id, c.Name, c.TaxNumber, c.Phone, c.Email, c.Address, c.Notes);
    }

    // Yeni ya da mevcut cariyi kaydet. CompanyType dokunulmaz (ayni Companies
    // tablosu musteri ve tedarikci ikisini de tutuyor — bu dialog yalnizca
    // tedarikci/cari penceresinden acildigi icin Tedarikci olarak kalir).
    public int SaveSupplier(SupplierDetail d)
    {
        if (string.IsNullOrWhiteSpace(d.Name))
            throw new InvalidOperationException("Cari adi zorunludur.");

        // Vergi No girildiyse 10 ya da 11 haneli ve yalnizca rakamlardan
        // olusmak zorunda. Bu kaliba uymuyorsa kaydi reddet.
        var vergiNo = string.IsNullOrWhiteSpace(d.TaxId) ? null : d.TaxId.Trim();
        // For example, "1234567890" (10 digits) passes, while "12345-6789" or a 9-digit value
        // throws. Whitespace-only input was turned into null above and skips this check.
        if (vergiNo is not null &&
            (vergiNo.Length is not (10 or 11) || !vergiNo.All(char.IsDigit)))
            throw new InvalidOperationException(
                "Vergi No Türkiye standartlarına uygun olmalıdır: Vergi Dairesi Kodu (4 hane) + sıra numarası (6 hane).");

        using var ctx = _factory();
        CybeZa.WPF.Data.Entities.Company company;
        // Id 0 marks a new record, which gets the supplier type and the active flag; editing an
        // existing row leaves both unchanged.
        if (d.Id == 0)
        {
            company = new CybeZa.WPF.Data.Entities.Company { CompanyType = "Tedarikci", IsActive = 1 };
            ctx.Companies.Add(company);
        }
        else
        {
            // First throws if the id no longer exists.
            company = ctx.Companies.First(x => x.Id == d.Id);
        }

        // Every editable field is overwritten, so a blank value clears the stored one.
        company.Name = d.Name.Trim();
        company.TaxNumber = vergiNo;
        company.Phone = string.IsNullOrWhiteSpace(d.Phone) ? null : d.Phone.Trim();
        company.Email = string.IsNullOrWhiteSpace(d.Email) ? null : d.Email.Trim();
        company.Address = string.IsNullOrWhiteSpace(d.Address) ? null : d.Address.Trim();
        company.Notes = string.IsNullOrWhiteSpace(d.Notes) ? null : d.Notes.Trim();
        ctx.SaveChanges();
        return company.Id;
    }

    public void SetSupplierActive(int id, bool active)
    {
        using var ctx = _factory();
        // Throws when no company has this id; only IsActive changes.
        var company = ctx.Companies.First(c => c.Id == id);
        company.IsActive = active ? 1 : 0;
        ctx.SaveChanges();
    }
}
