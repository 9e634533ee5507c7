/*
 * Reads and writes customer records, creating a new database context from the injected factory on
 * each call and disposing it when the call ends. The list methods load active customers sorted by
 * name and pass them to ToRows, which turns the entities into display rows and adds parent names.
 * GetDetail and SaveDetail work on one customer for the edit form, and SaveDetail inserts when the
 * id is zero.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>Müşterilerin listelenmesi, aranması ve kaydedilmesi. Listeler yalnız aktif
/// (`IsActive=1`) müşterileri ada göre sıralı getirir.</summary>
public class CustomerService
{
    /// <summary>
    /// Called once per method, so no tracked entities are carried from one call to the next.
    /// </summary>
    private readonly Func<EczaDbContext> _factory;
    public CustomerService(Func<EczaDbContext> factory) => _factory = factory;
    /// <summary>
    /// A null TaxId becomes an empty string, and the stored double amounts are cast to decimal for
    /// display.
    /// </summary>
    private static CustomerRow ToRow(Customer customer, string parentName) => new(customer.Id, customer.Name, customer.TaxId ?? string.Empty, customer.Phone, (decimal)customer.CreditLimit, (decimal)customer.CurrentBalance, customer.CustomerType, parentName);
    private static List<CustomerRow> ToRows(EczaDbContext db, List<Customer> customers)
    {
        // Parent names are fetched in one extra query. For parents 5, 5 and 7 the ids become [5,
        // 7], and the query is skipped when the list is empty.
        var parentIdQuery = customers.Where(c => c.ParentCustomerId != null).Select(c => c.ParentCustomerId!.Value);
        var parentIds = parentIdQuery.Distinct().ToList();
        // This lookup has no IsActive filter, so an inactive parent's name still shows.
        Dictionary<int, string> parentNames = parentIds.Count == 0 ? new() : db.Customers.Where(c => parentIds.Contains(c.Id)).ToDictionary(c => c.Id, c => c.Name);
        // A parent id that is not in the lookup gives an empty name.
        return customers.Select(c => ToRow(c, c.ParentCustomerId != null && parentNames.TryGetValue(c.ParentCustomerId.Value, out var parentName) ? parentName : string.Empty)).ToList();
    }
    public List<CustomerRow> GetAll()
    {
        using var db = _factory();
        var customers = db.Customers.Where(c => c.IsActive == 1).OrderBy(c => c.Name).ToList();
        return ToRows(db, customers);
    }
    /// <summary>Ad (büyük/küçük harf duyarsız), telefon ya da VKN içinde arama. Boş sorguda tüm
    /// aktif müşteriler döner.</summary>
    public List<CustomerRow> Search(string query)
    {
        query = (query ?? string.Empty).Trim();
        if (query.Length == 0) return GetAll();
        using var db = _factory();
        // AsEnumerable loads all active customers and then filters in memory, so the
        // case-insensitive name match runs in .NET. The phone and tax id matches stay
        // case-sensitive substring checks.
        var customers = db.Customers.Where(c => c.IsActive == 1).AsEnumerable()
            .Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || (c.Phone?.Contains(query) ?? false) || (c.TaxId?.Contains(query) ?? false))
            .OrderBy(c => c.Name).ToList();
        return ToRows(db, customers);
    }
    /// <summary>Tek bir müşterinin düzenleme formu için ihtiyaç duyduğu alanlar. Bulunamazsa null.</summary>
    public CustomerDetail? GetDetail(int id)
    {
        using var db = _factory();
        var customer = db.Customers.FirstOrDefault(c => c.Id == id);
        return customer == null ? null : new CustomerDetail(customer.Id, customer.Name, customer.CustomerType, customer.TaxId, customer.Phone, customer.Email, customer.Address, customer.Notes, (decimal)customer.CreditLimit, customer.ParentCustomerId, customer.ContactTitle);
    }
    /// <summary>Yeni müşteri ekler ya da mevcut olanı günceller ve kaydın kimliğini döner. Firma
    /// türündeki kayıtlarda üst şirket bağı ve iletişim unvanı temizlenir.</summary>
    public int SaveDetail(CustomerDetail detail)
    {
        using var db = _factory();
        Customer customer;
        // A non-zero id must exist, because First throws when no row matches.
        if (detail.Id == 0) { customer = new Customer { IsActive = 1 }; db.Customers.Add(customer); } else customer = db.Customers.First(c => c.Id == detail.Id);
        var isCompany = detail.CustomerType == CustomerType.Firma;
        customer.Name = detail.Name.Trim(); customer.CustomerType = detail.CustomerType; customer.TaxId = detail.TaxId; customer.Phone = detail.Phone;
        customer.Email = detail.Email; customer.Address = detail.Address; customer.Notes = detail.Notes; customer.CreditLimit = (double)detail.CreditLimit;
        // A company keeps no parent link or contact title, even if the form supplied them.
        customer.ParentCustomerId = isCompany ? null : detail.ParentCustomerId; customer.ContactTitle = isCompany ? null : detail.ContactTitle;
        db.SaveChanges();
        // For a new record, this holds the key assigned by SaveChanges.
        return customer.Id;
    }
    /// <summary>Firma türündeki aktif müşteriler, ada göre sıralı.</summary>
    public List<CustomerRow> GetCompanies()
    {
        using var db = _factory();
        var customers = db.Customers.Where(c => c.IsActive == 1 && c.CustomerType == CybeZa.WPF.Data.Entities.CustomerType.Firma).OrderBy(c => c.Name).ToList();
        return ToRows(db, customers);
    }
    /// <summary>Bir şirkete bağlı aktif iletişimler, ada göre sıralı.</summary>
    public List<CustomerRow> GetContacts(int companyId)
    {
        using var db = _factory();
        // Only the parent link is checked, not the customer type of the matched rows.
        var customers = db.Customers.Where(c => c.IsActive == 1 && c.ParentCustomerId == companyId).OrderBy(c => c.Name).ToList();
        return ToRows(db, customers);
    }
}
