using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Data;

// Açık bir işlem içinde bağlamla çağrılan yardımcılar.

/// <summary>Stok yazımlarını sıraya sokar (işlem sonuna kadar süren advisory kilit).</summary>
public static class TransactionLock
{
    /// <summary>
    /// Blocks until the lock is free and holds it until the surrounding transaction commits or
    /// rolls back. Outside an explicit transaction it is released as soon as this statement ends.
    /// </summary>
    public static void Acquire(EczaDbContext db) => db.Database.ExecuteSqlRaw("SELECT pg_advisory_xact_lock(7301)");
}

/// <summary>Gün kapanışı tablosu yok; her gün açık sayılır.</summary>
public static class BusinessDay
{
    public static void Assert(EczaDbContext db) { }
}

/// <summary>PostgreSQL'de işlem öncesi hazırlık gerekmez.</summary>
public static class DbTransactionHelper
{
    public static void Prepare(EczaDbContext db) { }
}

/// <summary>SQLite'tan kalma; PostgreSQL'de yabancı anahtarlar hep açık.</summary>
public static class SalesSavePipeline
{
    public static void EnableForeignKeysIfSupported(EczaDbContext db) { }
}

/// <summary>idx_product_barcodes_barcode schema.postgres.sql'de tabloyla birlikte kurulur; burada yapılacak iş yok.</summary>
public static class ProductIndexEnsurer
{
    public static void Ensure(EczaDbContext db) { }
}

/// <summary>Şema DbInitializer'da güncellenir; burada yapılacak iş yok.</summary>
public static class DbSchema
{
    public static void EnsureUpToDate(EczaDbContext db) { }
}

/// <summary>Mağaza içi EAN-13 barkodu üretir (2 önekli).</summary>
public static class BarcodeGenerator
{
    /// <summary>
    /// Builds "2" plus 11 zero-padded random digits plus a check digit. For example, 42 gives head
    /// "200000000042" and a 13-digit code. It retries with no attempt limit until isTaken returns
    /// false.
    /// </summary>
    public static string Uret(Func<string, bool> isTaken)
    {
        while (true)
        {
            var head = "2" + Random.Shared.NextInt64(0, 100_000_000_000).ToString("D11");
            var code = head + Services.Printing.BarcodeEncoder.Ean13Checksum(head);
            if (!isTaken(code)) return code;
        }
    }
}
