using CybeZa.WPF.Data;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.EFatura;
using CybeZa.WPF.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Tests;

public class PurchasingTests
{
    private readonly Func<EczaDbContext> _db;
    private readonly PurchaseService _purchases;
    private readonly CariService _cari;
    private readonly ProductService _products;
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd");

    public PurchasingTests()
    {
        _db = TestDb.NewDb();
        _purchases = new PurchaseService(_db);
        _cari = new CariService(_db);
        _products = new ProductService(_db);
    }

    /// <summary>
    /// Reads through a new context so values written by the services are seen.
    /// </summary>
    private int Stock(int productId) { using var c = _db(); return c.Products.First(p => p.Id == productId).Quantity; }

    private PurchaseRequest Request(int? supplierId, string? invoiceNo, params PurchaseLine[] lines)
        => new(supplierId, invoiceNo, Today, lines.ToList(), null);

    [Fact]
    public void GoodsReceiptRaisesStockKeepsCostAndShowsInRecentListAndSupplierCard()
    {
        var sup = _cari.AddSupplier("Anadolu Kırtasiye", "0212 000 00 00");
        var pen = _products.Add("Tükenmez Kalem", null, "Kalem", 5, 10m, 20m, false, null);
        var book = _products.Add("Defter A4", null, "Defter", 0, 40m, 20m, false, null);

        // Total 10 × 4.5 + 3 × 20 = 105 over two lines.
        var id = _purchases.RegisterPurchase(Request(sup, "F-1", new(pen, 10, 4.5m), new(book, 3, 20m)));

        Assert.Equal(15, Stock(pen));
        Assert.Equal(3, Stock(book));
        Assert.Equal(4.5m, _products.GetDetail(pen)!.PurchasePrice);
        var row = Assert.Single(_purchases.GetForPeriod(Today, Today), r => r.DocType == "purchase");
        Assert.Equal((id, "Anadolu Kırtasiye", "F-1", 105m, 2), (row.Id, row.SupplierName, row.InvoiceNo, row.Total, row.LineCount));
        Assert.Equal(id, Assert.Single(_purchases.GetForSupplier(sup)).Id);
        Assert.Equal(["Tükenmez Kalem", "Defter A4"], _purchases.GetItems(id).Select(i => i.ProductName));
        using var c = _db();
        // One stock movement per line, noted with the invoice number.
        Assert.Equal(2, c.StockMovements.Count(m => m.Notes == "F-1"));

        // Aynı tablodaki müşteri kaydı tedarikçi seçeneği olarak gelmez.
        c.Companies.Add(new CybeZa.WPF.Data.Entities.Company { Name = "Ayşe Hanım", CompanyType = "Musteri" });
        c.SaveChanges();
        Assert.Equal(sup, Assert.Single(_cari.GetSuppliers()).Id);
    }

    [Fact]
    public void PurchaseReturnLowersStockAndRefusesMoreThanInStock()
    {
        var sup = _cari.AddSupplier("Marmara Dağıtım", null);
        var pen = _products.Add("Kurşun Kalem", null, "Kalem", 8, 5m, 20m, false, null);

        _purchases.RegisterReturn(new PurchaseRequest(sup, null, Today, [new(pen, 3, 2m)], "Hasarlı"));
        Assert.Equal(5, Stock(pen));
        Assert.Equal("return", Assert.Single(_purchases.GetForPeriod(Today, Today)).DocType);

        var ex = Assert.Throws<InvalidOperationException>(() =>
            _purchases.RegisterReturn(new PurchaseRequest(sup, null, Today, [new(pen, 6, 2m)], null)));
        Assert.Contains("Stok yetersiz", ex.Message);
        Assert.Equal(5, Stock(pen));
    }

    [Fact]
    public void GoodsReceiptScreenTakesACostWithADotAndRefusesAnInvoiceAlreadyReceived()
    {
        var sup = _cari.AddSupplier("Ege Toptan", null);
        var pen = _products.Add("Silgi", null, null, 0, 3m, 20m, false, null);
        var vm = new GoodsReceiptViewModel();
        void Line(string cost)
        {
            vm.SearchText = "Silgi";
            vm.ListPick = vm.Results.Single();
            (vm.LineQuantityText, vm.LineUnitCostText) = ("1", cost);
            vm.AddLineCommand.Execute(null);
        }
        void Save()
        {
            (vm.SelectedSupplier, vm.InvoiceNo) = (vm.Suppliers.Single(s => s.Id == sup), "A-7");
            vm.SaveCommand.Execute(null);
        }

        // Both "12.50" and "12,50" are read as 12.50.
        Line("12.50");
        Save();
        Assert.Equal(12.50m, Assert.Single(vm.Recent).Total);
        Line("12,50");
        Save();
        // The same supplier and invoice number are refused a second time; stock stays at 1.
        Assert.Equal("Bu fatura bu tedarikçiden daha önce alınmış. Fatura no: A-7", vm.Info);
        Assert.Equal(1, Stock(pen));
        Line("on iki");
        Assert.StartsWith("Birim fiyat sayı olmalı", vm.Info);
    }

    private const string Ubl = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
                 xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                 xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
          <cbc:UBLVersionID>2.1</cbc:UBLVersionID>
          <cbc:CustomizationID>TR1.2</cbc:CustomizationID>
          <cbc:ProfileID>TICARIFATURA</cbc:ProfileID>
          <cbc:ID>GIB2026000000123</cbc:ID>
          <cbc:IssueDate>2026-12-01</cbc:IssueDate>
          <cac:AccountingSupplierParty>
            <cac:Party>
              <cac:PartyIdentification><cbc:ID schemeID="MERSISNO">0123456789000015</cbc:ID></cac:PartyIdentification>
              <cac:PartyIdentification><cbc:ID schemeID="VKN">1234567890</cbc:ID></cac:PartyIdentification>
              <cac:PartyName><cbc:Name>Deneme Kırtasiye A.Ş.</cbc:Name></cac:PartyName>
              <cac:PartyTaxScheme><cac:TaxScheme><cbc:Name>Kadıköy</cbc:Name></cac:TaxScheme></cac:PartyTaxScheme>
            </cac:Party>
          </cac:AccountingSupplierParty>
          <cac:InvoiceLine>
            <cbc:ID>1</cbc:ID>
            <cbc:InvoicedQuantity unitCode="C62">12</cbc:InvoicedQuantity>
            <cbc:LineExtensionAmount currencyID="TRY">120.00</cbc:LineExtensionAmount>
            <cac:TaxTotal><cac:TaxSubtotal><cbc:Percent>20</cbc:Percent></cac:TaxSubtotal></cac:TaxTotal>
            <cac:Item>
              <cbc:Name>Kurşun Kalem HB</cbc:Name>
              <cac:SellersItemIdentification><cbc:ID>8691234567890</cbc:ID></cac:SellersItemIdentification>
            </cac:Item>
            <cac:Price><cbc:PriceAmount currencyID="TRY">10.00</cbc:PriceAmount></cac:Price>
          </cac:InvoiceLine>
          <cac:InvoiceLine>
            <cbc:ID>2</cbc:ID>
            <cbc:InvoicedQuantity unitCode="C62">3</cbc:InvoicedQuantity>
            <cbc:LineExtensionAmount currencyID="TRY">150.00</cbc:LineExtensionAmount>
            <cac:TaxTotal><cac:TaxSubtotal><cbc:Percent>10</cbc:Percent></cac:TaxSubtotal></cac:TaxTotal>
            <cac:Item>
              <cbc:Name>Boya Seti</cbc:Name>
              <cac:ManufacturersItemIdentification><cbc:ID>8691234567906</cbc:ID></cac:ManufacturersItemIdentification>
            </cac:Item>
          </cac:InvoiceLine>
        </Invoice>
        """;

    [Fact]
    public void UblTrInvoiceParses()
    {
        var inv = UblInvoiceParser.Parse(Ubl);

        // The VKN is taken from the VKN scheme, not from the MERSISNO identifier before it.
        Assert.Equal(("GIB2026000000123", "2026-12-01", "Deneme Kırtasiye A.Ş.", "1234567890"),
            (inv.InvoiceNo, inv.IssueDate, inv.SupplierName, inv.SupplierVkn));
        Assert.Equal(2, inv.Lines.Count);
        // Line one has a price: net 10, gross with 20% VAT is 12; the barcode comes from the
        // seller's item ID.
        Assert.Equal(("Kurşun Kalem HB", "8691234567890", 12m, 10m, 20m, 12m),
            (inv.Lines[0].Name, inv.Lines[0].Barcode, inv.Lines[0].Quantity, inv.Lines[0].UnitNet, inv.Lines[0].VatRate, inv.Lines[0].UnitGross));
        // Line two has no price: 150 / 3 = 50 net, 55 gross at 10%; the barcode comes from the
        // manufacturer's item ID.
        Assert.Equal(("8691234567906", 3m, 50m, 55m),
            (inv.Lines[1].Barcode, inv.Lines[1].Quantity, inv.Lines[1].UnitNet, inv.Lines[1].UnitGross));
        // Malformed XML surfaces as InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => UblInvoiceParser.Parse("<değil"));
    }

    [Fact]
    public void EInvoiceImportCreatesMissingProductAndPostsThePurchaseOnce()
    {
        var svc = new EFaturaImportService(_db);
        var inv = UblInvoiceParser.Parse(Ubl);
        var known = _products.Add("Kurşun Kalem", "8691234567890", "Kalem", 2, 15m, 20m, false, null);

        // The supplier is found by VKN, so none matches until one is added.
        Assert.Null(svc.FindSupplier(inv));
        var sup = _cari.AddSupplier(inv.SupplierName, null, inv.SupplierVkn);
        Assert.Equal(sup, svc.FindSupplier(inv));

        var preview = svc.BuildPreview(inv);
        Assert.Equal([LineMatch.Existing, LineMatch.New], preview.Select(p => p.Match));
        Assert.Equal(known, preview[0].ProductId);

        var req = new ImportRequest(inv,
            [new(0, false, "", 0m, 20m, 12), new(1, false, "Boya", 79.9m, 10m, 3)], sup);
        var result = svc.Execute(req);

        // Total is gross: 12 × 12 + 3 × 55 = 309.
        Assert.Equal((1, 1, 0, 12m * 12m + 3m * 55m), (result.CreatedProducts, result.MatchedProducts, result.SkippedLines, result.Total));
        // The known product goes from 2 to 14.
        Assert.Equal(14, Stock(known));
        var created = _products.FindByBarcode("8691234567906")!;
        Assert.Equal(("Boya Seti", 3), (created.Name, Stock(created.Id)));
        Assert.Equal(79.9m, _products.GetDetail(created.Id)!.Price);

        // Importing the same invoice again is refused and leaves a single purchase.
        var again = Assert.Throws<InvalidOperationException>(() => svc.Execute(req));
        Assert.Contains("daha önce", again.Message);
        Assert.Single(_purchases.GetForSupplier(sup));
    }
}
