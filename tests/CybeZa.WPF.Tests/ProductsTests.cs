/*
 * Checks the product services on a new database per test, made in the constructor through
 * TestDb.NewDb. NewProduct and NewCompany create cards. Sell writes a sale invoice and one item
 * straight through the context, so sales exist without touching stock or movements, and the
 * analysis test relies on that. Assertions read back through services on the same context factory,
 * so they check what another screen would see. Stock movements come back newest first.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;

namespace CybeZa.WPF.Tests;

/// <summary>Ürün, kategori, stok, fire, toplu düzenleme, birleştirme, düşük stok, etiket ve ürün analizi.</summary>
public class ProductsTests
{
    private readonly Func<EczaDbContext> _db;
    private readonly ProductService _products;

    public ProductsTests()
    {
        _db = TestDb.NewDb();
        _products = new ProductService(_db);
    }

    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Passes 0 as the id so SaveDetail creates the card. An empty barcode makes it generate an
    /// in-store one, and a starting quantity is booked as a purchase movement.
    /// </summary>
    private int NewProduct(string name, int qty = 0, decimal price = 10m, decimal purchase = 0m,
        string? category = null, int minStock = 0, int? companyId = null, string barcode = "") =>
        _products.SaveDetail(new ProductDetail(0, name, barcode, category, "Adet", qty, minStock, null,
            price, purchase, 20m, false, null, true, null, companyId, null));

    private int NewCompany(string name)
    {
        using var db = _db();
        var c = new Company { Name = name, Phone = "555", CompanyType = "supplier" };
        db.Companies.Add(c);
        db.SaveChanges();
        return c.Id;
    }

    /// <summary>
    /// The invoice is saved first so its generated Id can go on the item. Amounts are stored as
    /// double, and the time is fixed at 10:00 on the given date.
    /// </summary>
    private void Sell(int productId, int qty, decimal unitPrice, string date)
    {
        using var db = _db();
        var p = db.Products.First(x => x.Id == productId);
        var inv = new Invoice { InvoiceNumber = "S-" + Guid.NewGuid().ToString("N")[..6], InvoiceType = InvoiceTypes.Satis,
            InvoiceDate = date + " 10:00:00", Subtotal = (double)(qty * unitPrice), Total = (double)(qty * unitPrice), Status = 1 };
        db.Invoices.Add(inv);
        db.SaveChanges();
        db.InvoiceItems.Add(new InvoiceItem { InvoiceId = inv.Id, ProductId = productId, ProductName = p.Name,
            Quantity = qty, UnitPrice = (double)unitPrice, Total = (double)(qty * unitPrice), TaxRate = 20 });
        db.SaveChanges();
    }

    [Fact]
    public void Product_with_two_barcodes_is_found_by_either_and_edits_are_saved()
    {
        var id = NewProduct("Kurşun Kalem", qty: 5, price: 12.5m, purchase: 7m, barcode: "8690000000011");
        // A second barcode attaches once. The same code is refused for another product with false
        // rather than an exception.
        Assert.True(_products.AddSecondaryBarcode(id, "8690000000028"));
        Assert.False(_products.AddSecondaryBarcode(NewProduct("Silgi"), "8690000000028")); // başka üründe

        Assert.Equal(id, _products.FindByBarcode("8690000000011")!.Id);
        Assert.Equal(id, _products.FindByBarcode("8690000000028")!.Id);
        // The shared prefix matches the product only once, and the row counts its one secondary
        // barcode.
        Assert.Single(_products.Search("86900000000", 20), r => r.Id == id && r.SecondaryBarcodeCount == 1);

        var d = _products.GetDetail(id)!;
        // Setting OriginalQuantity to the loaded quantity marks stock as untouched. The name and
        // price change while purchase price 7 and stock 5 stay.
        _products.SaveDetail(d with { Name = "Kurşun Kalem HB", Price = 15m, OriginalQuantity = d.Quantity });
        var e = _products.GetDetail(id)!;
        Assert.Equal(("Kurşun Kalem HB", 15m, 7m, 5), (e.Name, e.Price, e.PurchasePrice, e.Quantity));

        // Barkodsuz ürüne mağaza-içi EAN-13 üretilir.
        var gen = _products.GetDetail(NewProduct("Defter"))!.Barcode!;
        Assert.Equal(13, gen.Length);
        Assert.Equal(gen[12] - '0', BarcodeEncoder.Ean13Checksum(gen[..12]));
    }

    [Fact]
    public void Quantity_change_on_the_card_leaves_a_movement()
    {
        var id = NewProduct("Cetvel", qty: 10);
        var d = _products.GetDetail(id)!;
        _products.SaveDetail(d with { Quantity = 7, OriginalQuantity = 10 });

        var rows = new StockMovementService(_db).GetForProduct(id, Today, Today, 200);
        // The edit from 10 to 7 shows as an outgoing correction of 3. Below it sits the purchase
        // of 10 booked when the card was made.
        Assert.Equal(2, rows.Count);
        Assert.Equal((MovementGroups.Correction, -1, 3, 10, 7), (rows[0].Type, rows[0].Direction, rows[0].Quantity, rows[0].PrevStock!.Value, rows[0].NewStock!.Value));
        Assert.Equal((MovementGroups.Purchase, 10), (rows[1].Type, rows[1].Quantity));
        Assert.Empty(new StockMovementService(_db).GetForProduct(id, "2000-01-01", "2000-01-02", 200));

        // Miktara dokunulmadıysa (başka terminal stoğu değiştirmiş olsa da) hareket yazılmaz.
        _products.SaveDetail(_products.GetDetail(id)! with { Name = "Cetvel 30", OriginalQuantity = 7 });
        Assert.Equal(2, new StockMovementService(_db).GetForProduct(id, Today, Today, 200).Count);
    }

    [Fact]
    public void Category_rename_merge_and_delete_move_their_products()
    {
        var svc = new CategoryService(_db);
        var a = NewProduct("Kalem", category: "Yazı");
        var b = NewProduct("Defter", category: "Kağıt");
        var all = svc.GetAll();
        Assert.Equal(new[] { "Kağıt", "Yazı" }, all.Select(c => c.Name));

        var yazi = all.First(c => c.Name == "Yazı").Id;
        var kagit = all.First(c => c.Name == "Kağıt").Id;
        // Names are compared without regard to case, so renaming to an existing name in another
        // case throws.
        Assert.Throws<InvalidOperationException>(() => svc.Rename(yazi, "kağıt"));
        svc.Rename(yazi, "Yazı Gereçleri");
        Assert.Equal("Yazı Gereçleri", _products.GetDetail(a)!.Category);

        // The first category is merged into the second. Its product moves over, and one category
        // holding both products remains. Merging a category into itself throws.
        svc.Merge(kagit, yazi);
        Assert.Equal("Yazı Gereçleri", _products.GetDetail(b)!.Category);
        Assert.Equal(2, Assert.Single(svc.GetAll()).ProductCount);
        Assert.Throws<InvalidOperationException>(() => svc.Merge(yazi, yazi));

        var id = svc.Add("Boya");
        var pastel = NewProduct("Pastel", category: "Boya");
        // A product category that differs only in case counts under the same category. Adding a
        // name that matches once trimmed and compared without case throws.
        var guaj = NewProduct("Guaj", category: "BOYA"); // yalnız harf büyüklüğü farklı
        Assert.Equal(2, svc.GetAll().Single(c => c.Id == id).ProductCount);
        Assert.Throws<InvalidOperationException>(() => svc.Add(" boya "));
        svc.SetPosOrder(id, 1);
        svc.SetPosVisible(yazi, false);
        // Only POS-visible categories among the given names come back, so hiding the renamed one
        // leaves just Boya.
        Assert.Equal(new[] { "Boya" }, svc.GetPosCategories(["Yazı Gereçleri", "Boya"]));

        // Deleting a category clears it on its products instead of removing them.
        svc.Delete(yazi);
        Assert.Null(_products.GetDetail(a)!.Category);

        svc.Rename(id, "Pastel Boya");
        // The rename carries both case spellings along.
        Assert.Equal(("Pastel Boya", "Pastel Boya"), (_products.GetDetail(pastel)!.Category, _products.GetDetail(guaj)!.Category));
    }

    [Fact]
    public void Bulk_price_by_percent_with_rounding_applies_the_preview()
    {
        var bulk = new BulkPriceService(_db);
        NewProduct("A", price: 10m, category: "K");
        NewProduct("B", price: 24.99m, category: "K");
        NewProduct("C", price: 5m, category: "Başka");

        var rows = bulk.GetByCategory("K");
        // To90 rounding: 10 + 10% = 11 becomes 11.90, and 24.99 + 10% = 27.489 becomes 27.90. The
        // other category stays out of the preview.
        var preview = rows.Select(r => (r.ProductId, BulkPriceCalc.Compute(r.RetailPrice, PriceChangeMode.Percent, 10m, RoundingMode.To90).NewPrice!.Value)).ToList();
        Assert.Equal(new[] { 11.90m, 27.90m }, preview.Select(p => p.Value));

        // Apply returns the number of prices written and touches only the listed products.
        Assert.Equal(2, bulk.Apply(preview.Select(p => new BulkPriceApplyLine(p.ProductId, p.Value)).ToList()));
        Assert.Equal(preview.Select(p => p.Value), bulk.GetByCategory("K").Select(r => r.RetailPrice));
        Assert.Equal(5m, Assert.Single(bulk.GetByCategory("Başka")).RetailPrice);
        Assert.Equal(11.90m, _products.GetDetail(preview[0].ProductId)!.Price);

        // Adding 1.4 gives 11.4, and whole-lira rounding makes it 11. A −100% change would reach 0
        // and yields no price. PriceInput reads a comma as the decimal separator.
        Assert.Equal(11m, BulkPriceCalc.Compute(10m, PriceChangeMode.Amount, 1.4m, RoundingMode.ToLira).NewPrice);
        Assert.Null(BulkPriceCalc.Compute(10m, PriceChangeMode.Percent, -100m, RoundingMode.None).NewPrice);
        Assert.Equal(12.5m, PriceInput.TryParse("12,50"));
    }

    [Fact]
    public void Bulk_field_edit_sets_category_pos_visibility_and_favourite()
    {
        var a = NewProduct("A");
        var b = NewProduct("B");
        var c = NewProduct("C");
        // Each bulk setter changes only the listed ids. C keeps no category and stays visible.
        _products.BulkSetCategory([a, b], "Kırtasiye");
        _products.BulkSetPosVisible([a, b], false);
        _products.BulkSetFavorite([b, c], true);

        var rows = _products.GetAll().ToDictionary(r => r.Id);
        Assert.Equal(("Kırtasiye", false, false), (rows[a].Category, rows[a].PosVisible, rows[a].IsFavorite));
        Assert.Equal(("Kırtasiye", false, true), (rows[b].Category, rows[b].PosVisible, rows[b].IsFavorite));
        Assert.Equal((null, true, true), (rows[c].Category, rows[c].PosVisible, rows[c].IsFavorite));
        Assert.Equal(new[] { b, c }, _products.GetFavorites().Select(f => f.Id));
    }

    [Fact]
    public void Merge_moves_barcodes_stock_and_sales_to_the_kept_product()
    {
        var merge = new ProductMergeService(_db);
        var source = NewProduct("Kalem (eski)", qty: 4, barcode: "1111111111116");
        var target = NewProduct("Kalem", qty: 6, barcode: "2222222222220");
        _products.AddSecondaryBarcode(source, "3333333333334");
        Sell(source, 2, 10m, Today);
        new NeedsListService(_db).Add("Kalem al", null, source);

        // Preview only counts. It finds one sale line and one needs entry, stock of 4 + 6 = 10,
        // and both source barcodes to carry over. Picking the same product is blocked.
        var pv = merge.Preview(source, target);
        Assert.Null(pv.BlockReason);
        Assert.Equal((1, 1, 4, 6, 10), (pv.SalesLines, pv.NeedsLines, pv.SourceStock, pv.TargetStock, pv.NewStock));
        Assert.Equal(new[] { "1111111111116", "3333333333334" }, pv.BarcodesToCarry);
        Assert.NotNull(merge.Preview(source, source).BlockReason);

        // Execute moves the sale line, needs entry, stock and both barcodes to the target and
        // hides the source. The moved 4 is booked as an incoming movement from 6 to 10.
        var res = merge.Execute(source, target);
        Assert.Equal((1, 1, 4, false), (res.SalesLines, res.NeedsLines, res.StockMoved, res.SourceWasListedOnMarket));
        Assert.Null(_products.GetDetail(source));
        Assert.Equal(10, _products.GetDetail(target)!.Quantity);
        Assert.Equal(target, _products.FindByBarcode("1111111111116")!.Id);
        Assert.Equal(target, _products.FindByBarcode("3333333333334")!.Id);
        using (var db = _db())
            Assert.All(db.InvoiceItems.ToList(), i => Assert.Equal(target, i.ProductId));
        var mv = new StockMovementService(_db).GetForProduct(target, Today, Today, 200);
        Assert.Contains(mv, m => m.Direction == 1 && m.Quantity == 4 && m.PrevStock == 6 && m.NewStock == 10);
        Assert.NotNull(merge.Preview(source, target).BlockReason); // kaynak artık pasif
    }

    [Fact]
    public void Waste_lowers_stock_and_shows_in_the_waste_report()
    {
        var id = NewProduct("Yapıştırıcı", qty: 10, price: 30m, purchase: 12.5m);
        // Zero quantity and a blank note are refused without lowering stock, which later reads 10
        // − 3 = 7.
        Assert.Throws<InvalidOperationException>(() => _products.RegisterWaste(id, 0, "kırık"));
        Assert.Throws<InvalidOperationException>(() => _products.RegisterWaste(id, 1, " "));
        _products.RegisterWaste(id, 3, "kurumuş");

        Assert.Equal(7, _products.GetDetail(id)!.Quantity);
        var w = Assert.Single(new AccountingReportService(_db).GetWaste(Today, Today));
        // Cost is quantity times purchase price, 3 × 12.5 = 37.5, and the movement carries the
        // purchase price as its unit price.
        Assert.Equal(("Yapıştırıcı", 3, 37.5m, "kurumuş", id), (w.ProductName, w.Quantity, w.Cost, w.Note, w.ProductId));
        var m = new StockMovementService(_db).GetForProduct(id, Today, Today, 200)[0];
        Assert.Equal((MovementGroups.Spoilage, -1, 12.5m), (m.Type, m.Direction, m.UnitPrice!.Value));
    }

    [Fact]
    public void Low_stock_by_supplier_and_adding_a_group_to_needs()
    {
        var sup = NewCompany("Anka Kırtasiye");
        var a = NewProduct("Zarf", qty: 1, minStock: 5, companyId: sup);
        NewProduct("Dosya", qty: 5, minStock: 5, companyId: sup);
        var c = NewProduct("Klasör", qty: 0, minStock: 2);

        // Only stock below the minimum is listed (1 < 5 is listed, 5 = 5 is not), and the
        // suggestion here is 5 − 1 = 4. Products without a supplier form the last group.
        var groups = new LowStockReportService(_db).GetGroupedBySupplier();
        Assert.Equal(new[] { "Anka Kırtasiye", "Tedarikçisi Atanmamış" }, groups.Select(g => g.SupplierName));
        var item = Assert.Single(groups[0].Items);
        Assert.Equal((a, 4), (item.ProductId, item.SuggestedOrderQty));

        var needs = new NeedsListService(_db);
        // An open needs entry for a product blocks a second one. The low-stock import therefore
        // adds only the product not yet listed, noting its stock and minimum.
        Assert.True(needs.AddIfNotOpen(item.Name, "not", item.ProductId));
        Assert.False(needs.AddIfNotOpen(item.Name, "not", item.ProductId));
        Assert.Equal(1, needs.AddLowStockProducts());   // yalnız Klasör eklenir
        var list = needs.GetAll();
        Assert.Equal(2, list.Count);
        Assert.Equal("Stok: 0 (Min: 2)", list.Single(n => n.ProductId == c).Note);

        // Done entries drop out of GetAll unless includeDone is set, and Delete removes an entry
        // from both views.
        needs.SetDone(list[0].Id, true);
        Assert.Single(needs.GetAll());
        Assert.Equal(2, needs.GetAll(includeDone: true).Count);
        needs.Delete(list[1].Id);
        Assert.Single(needs.GetAll(includeDone: true));
    }

    [Fact]
    public void Stock_list_reports_status_value_and_low_rows()
    {
        NewProduct("Bol", qty: 10, minStock: 2, price: 5m, purchase: 3m);
        NewProduct("Az", qty: 2, minStock: 2);
        NewProduct("Yok", qty: 0);
        var rows = new StockService(_db).GetAll().ToDictionary(r => r.Name);
        // Status is "Normal" above the minimum, "Az" at it (2 = 2) and "Tukendi" at zero. Value is
        // stock times purchase price, 10 × 3 = 30.
        Assert.Equal(("Normal", 30m, 3m, 5m), (rows["Bol"].Status, rows["Bol"].Value, rows["Bol"].Purchase, rows["Bol"].Retail));
        Assert.Equal("Az", rows["Az"].Status);
        Assert.Equal("Tukendi", rows["Yok"].Status);
    }

    [Fact]
    public void Every_label_template_fits_on_an_A4_page()
    {
        const double mm = LabelTemplate.MmToDip;
        foreach (var t in LabelTemplates.All)
        {
            // The last cell of each page must end inside 210 × 297 mm, with 0.01 DIP allowed for
            // rounding in the mm conversion.
            var (x, y) = t.CellPosition(t.CellsPerPage - 1);
            Assert.True(x + t.LabelWDip <= 210 * mm + 0.01, t.Name);
            Assert.True(y + t.LabelHDip <= 297 * mm + 0.01, t.Name);
        }
    }

    [Fact]
    public void Product_analysis_lists_top_products_and_slow_movers()
    {
        var a = NewProduct("Çok Satan", qty: 50, price: 10m, purchase: 6m);
        var b = NewProduct("Az Satan", qty: 50, price: 10m, purchase: 6m);
        var c = NewProduct("Satmayan", qty: 4, price: 10m, purchase: 6m);
        NewProduct("Stoksuz", qty: 0);
        // The 2020 sale falls outside today's range. The top list puts 5 sold before 1, and profit
        // is 50 − 5 × 6 = 20.
        Sell(a, 5, 10m, Today);
        Sell(b, 1, 10m, Today);
        Sell(c, 1, 10m, "2020-01-01");

        var rep = new AccountingReportService(_db);
        var top = rep.GetTopProducts(Today, Today, 10);
        Assert.Equal(new int?[] { a, b }, top.Select(t => t.ProductId));
        Assert.Equal((5, 50m, 20m, true), (top[0].Quantity, top[0].Revenue, top[0].Profit, top[0].CostKnown));

        // Slow movers are products with stock but no sale in the range, so the stockless card and
        // both sellers are left out. The remaining 4 units are valued at purchase price, 4 × 6 =
        // 24, since Sell never lowered them.
        var slow = Assert.Single(rep.GetSlowMovers(Today, Today, 20));
        Assert.Equal((c, 24m), (slow.ProductId, slow.StockValue));
        Assert.StartsWith("2020-01-01", slow.LastSaleDate);
    }
}
