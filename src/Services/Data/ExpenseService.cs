using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;

namespace CybeZa.WPF.Services.Data;

public record ExpenseRow(int Id, string Date, string Category, decimal Amount, string Note, string? CreatedBy = null);

/// <summary>
/// İşletme gideri CRUD servisidir. Her çağrı kendi
/// kısa ömürlü context'ini alır.
/// </summary>
public class ExpenseService
{
    private readonly Func<EczaDbContext> _factory;

    public ExpenseService(Func<EczaDbContext> factory) => _factory = factory;

    /// <summary>
    /// Midpoints round away from zero, so 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal Round2(decimal d) => decimal.Round(d, 2, MidpointRounding.AwayFromZero);

    /// <summary>Gider ekler; tutar sıfır veya negatifse Türkçe hata fırlatır. Kaydın id'sini döner.</summary>
    public int Add(string date, string category, decimal amount, string note)
    {
        // Checked before a context is opened, so a rejected amount never touches the database.
        if (amount <= 0) throw new InvalidOperationException("Tutar sıfır/negatif olamaz.");
        if (string.IsNullOrWhiteSpace(category)) category = "Diğer";
        // Defaults to today in yyyy-MM-dd. The period queries compare dates as strings, so every
        // stored date must use this same form.
        if (string.IsNullOrWhiteSpace(date)) date = DateTime.Now.ToString("yyyy-MM-dd");
        using var ctx = _factory();
        var e = new Expense
        {
            ExpenseDate = date,
            Category = category,
            Amount = (double)amount,
            Note = note,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            CreatedBy = Session.StampName,
        };
        ctx.Expenses.Add(e);
        ctx.SaveChanges();
        return e.Id;
    }

    /// <summary>
    /// Uses the same rules as Add. CreatedAt and CreatedBy are left unchanged. First throws if the
    /// id does not exist.
    /// </summary>
    public void Update(int id, string date, string category, decimal amount, string note)
    {
        if (amount <= 0) throw new InvalidOperationException("Tutar sıfır/negatif olamaz.");
        if (string.IsNullOrWhiteSpace(category)) category = "Diğer";
        if (string.IsNullOrWhiteSpace(date)) date = DateTime.Now.ToString("yyyy-MM-dd");
        using var ctx = _factory();
        var e = ctx.Expenses.First(x => x.Id == id);
        e.ExpenseDate = date; e.Category = category; e.Amount = (double)amount; e.Note = note;
        ctx.SaveChanges();
    }

    /// <summary>
    /// Throws if the id does not exist, rather than doing nothing.
    /// </summary>
    public void Delete(int id)
    {
        using var ctx = _factory();
        var e = ctx.Expenses.First(x => x.Id == id);
        ctx.Expenses.Remove(e);
        ctx.SaveChanges();
    }

    /// <summary>Verilen tarih aralığındaki giderler (iki taraf da dahil).</summary>
    public List<ExpenseRow> GetForPeriod(string from, string to)
    {
        using var ctx = _factory();
        // Loads all expenses and filters in memory by string comparison. This gives correct
        // inclusive bounds only while dates and bounds share the yyyy-MM-dd form.
        return ctx.Expenses.AsEnumerable()
            .Where(e => e.ExpenseDate.CompareTo(from) >= 0
                     && e.ExpenseDate.CompareTo(to) <= 0)
            .OrderByDescending(e => e.ExpenseDate).ThenByDescending(e => e.Id)
            .Select(e => new ExpenseRow(e.Id, e.ExpenseDate, e.Category, (decimal)e.Amount, e.Note, e.CreatedBy))
            .ToList();
    }

    /// <summary>Aralıktaki giderlerin kategori bazlı toplamı (büyükten küçüğe).</summary>
    public List<(string Category, decimal Total)> GetCategoryTotals(string from, string to)
    {
        using var ctx = _factory();
        return ctx.Expenses.AsEnumerable()
            .Where(e => e.ExpenseDate.CompareTo(from) >= 0
                     && e.ExpenseDate.CompareTo(to) <= 0)
            .GroupBy(e => e.Category)
            .Select(g => (g.Key, Round2((decimal)g.Sum(x => x.Amount))))
            .OrderByDescending(t => t.Item2).ToList();
    }

    /// <summary>Aralıktaki toplam gider.</summary>
    public decimal GetTotal(string from, string to)
    {
        using var ctx = _factory();
        // Each amount is converted to decimal before summing, unlike the category totals, so the
        // two results can differ in the last digit.
        return Round2(ctx.Expenses.AsEnumerable()
            .Where(e => e.ExpenseDate.CompareTo(from) >= 0
                     && e.ExpenseDate.CompareTo(to) <= 0)
            .Sum(e => (decimal)e.Amount));
    }
}
