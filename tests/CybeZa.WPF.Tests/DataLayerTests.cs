/*
 * Runs DbInitializer against an empty database from TestDb.CreateEmpty and checks what the seed
 * and later runs leave for the services to read. Initialize runs once in Fresh and again inside
 * tests. The second run must neither duplicate the seed nor skip repairing or completing rows. The
 * seed holds 10 products, among them Silgi at 5.00 with 150 in stock, plus 5 services without a
 * barcode.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;

namespace CybeZa.WPF.Tests;

public class DataLayerTests
{
    /// <summary>
    /// Returns the connection string, so each test opens its own contexts or service factories on
    /// it.
    /// </summary>
    private static string Fresh()
    {
        var cs = TestDb.CreateEmpty();
        DbInitializer.Initialize(cs);
        return cs;
    }

    [Fact]
    public void InitializeBuildsAnEmptyDatabaseAndIsHarmlessTheSecondTime()
    {
        var cs = Fresh();
        using (var db0 = new EczaDbContext(cs))
        {
            // Hareket tipi silinmiş eski bir stok hareketi: ikinci açılış onu LEGACY_42 ile onarır.
            db0.StockMovements.Add(new StockMovement { ProductId = db0.Products.First().Id, MovementTypeId = 42, Quantity = 1, NewStock = 1 });
            db0.SaveChanges();
        }
        DbInitializer.Initialize(cs);

        using var db = new EczaDbContext(cs);
        // The second run adds no products, so the count stays at the seeded 10.
        Assert.Equal(10, db.Products.Count());
        Assert.Equal("LEGACY_42", db.MovementTypes.Single(m => m.Id == 42).Code);
        db.MovementTypes.Add(new MovementType { Code = "SALE", Name = "Satış", Direction = -1 });
        db.SaveChanges();
        // Tabloları DbInitializer yaratan yazıcılar ilk açılışta da çalışır (created_by kolonu).
        var expenses = new ExpenseService(() => new EczaDbContext(cs));
        expenses.Add("2026-01-05", "Kira", 1500m, "Ocak");
        Assert.Equal(1500m, expenses.GetTotal("2026-01-01", "2026-01-31"));
    }

    [Fact]
    public void SeedPricesAreReadAndBarcodelessGoodsGetAnInStoreBarcode()
    {
        var cs = Fresh();
        var products = new ProductService(() => new EczaDbContext(cs));
        var silgi = products.GetAll().Single(p => p.Name == "Silgi");
        Assert.Equal(5.00m, silgi.Price);
        Assert.True(silgi.PosVisible);

        using (var db = new EczaDbContext(cs))
        {
            // Stored straight through the context without a barcode. The next Initialize gives it
            // an in-store EAN-13 that starts with 2 and ends in the check digit of its first
            // twelve digits, while the service products keep none.
            db.Products.Add(new Product { Name = "Cetvel 30 cm", Unit = "adet", VatRate = 20, Quantity = 3 });
            db.SaveChanges();
        }
        DbInitializer.Initialize(cs);

        using var check = new EczaDbContext(cs);
        var code = check.Products.Single(p => p.Name == "Cetvel 30 cm").Barcode!;
        Assert.Matches("^2[0-9]{12}$", code);
        Assert.Equal(BarcodeEncoder.Ean13Checksum(code[..12]), code[12] - '0');
        Assert.Equal(5, check.Products.Count(p => p.IsService == 1 && p.Barcode == null));
    }

    [Fact]
    public void PurchaseIsFoundByTheSupplierHistoryStockAndWasteReaders()
    {
        var cs = Fresh();
        EczaDbContext Ctx() => new(cs);
        var supplierId = new CariService(Ctx).AddSupplier("Kırtasiye Toptan", null);
        var products = new ProductService(Ctx);
        var silgiId = products.GetAll().Single(p => p.Name == "Silgi").Id;
        var purchases = new PurchaseService(Ctx);

        // Buying 10 and returning 2 at 2.50 leaves 150 + 10 − 2 = 158 and keeps 2.50 as the
        // purchase price. The history lists the return first.
        purchases.RegisterPurchase(new PurchaseRequest(supplierId, "A-1", "2026-01-10",
            [new PurchaseLine(silgiId, 10, 2.50m)], null));
        purchases.RegisterReturn(new PurchaseRequest(supplierId, "A-2", "2026-01-11",
            [new PurchaseLine(silgiId, 2, 2.50m)], null));

        var history = purchases.GetForSupplier(supplierId);
        Assert.Equal(["return", "purchase"], history.Select(r => r.DocType));
        Assert.Equal(2.50m, products.GetDetail(silgiId)!.PurchasePrice);
        var stock = new StockService(Ctx).GetAll().Single(r => r.Id == silgiId);
        Assert.Equal((158, 2.50m, 5.00m), (stock.Quantity, stock.Purchase, stock.Retail));
        using (var db = Ctx())
            Assert.Single(db.MovementTypes.Where(m => m.Code == MovementTypeCodes.Purchase));

        // One unit of waste is costed at the purchase price, 2.50.
        products.RegisterWaste(silgiId, 1, "Kırık");
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var waste = new AccountingReportService(Ctx).GetWaste(today, today);
        Assert.Equal(2.50m, Assert.Single(waste).Cost);
    }
}
