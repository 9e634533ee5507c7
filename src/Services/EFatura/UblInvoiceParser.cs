/*
 * Parses an invoice XML string into a UblInvoice holding the header fields, the supplier and one
 * UblLine per invoice line. The supplier tax number is taken from the first PartyIdentification ID
 * with a VKN or TCKN scheme. Line builds each product row, using IsValidGtin to split identifiers
 * into barcode and code, and Num to read amounts leniently. E and Children accept a null parent,
 * so chains through missing elements yield null or empty results rather than throwing, and absent
 * fields become empty strings or zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CybeZa.WPF.Services.EFatura;

/// <summary>
/// GİB e-Fatura UBL-TR XML ayrıştırıcı.
/// - Kök <c>Invoice</c> öğesidir; değilse belgedeki ilk <c>Invoice</c> öğesi kullanılır.
///   Öğeler namespace'ten bağımsız olarak yerel adlarıyla eşlenir.
/// - Kalem: <c>UnitCost</c> = tutar / miktar, <c>VatRate</c> = KDV oranı,
///   <c>GrossPrice</c> = UnitCost × (1 + VatRate/100), 2 ondalığa yuvarlanır.
/// - Barkod yalnız geçerli GTIN (8 / 12-14 hane, GS1 modulo-10) olan ilk adaydır.
/// </summary>
public static class UblInvoiceParser
{
    /// <summary>XML'i ayrıştırır; geçersiz girdide
    /// <see cref="InvalidOperationException"/> fırlatır.</summary>
    public static UblInvoice Parse(string xml)
    {
        XDocument doc;
        try
        {
            // Null input becomes an empty string, which XDocument.Parse rejects, so null and
            // malformed text both surface as the same InvalidOperationException.
            doc = XDocument.Parse(xml ?? "");
        }
        catch (Exception)
        {
            throw new InvalidOperationException("Geçerli bir UBL-TR XML değil");
        }
        // The descendant search finds an Invoice nested inside some other root element; if none
        // exists anywhere, parsing stops with the same error.
        var root = doc.Root is { Name.LocalName: "Invoice" } r ? r
            : doc.Root?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Invoice");
        if (root is null) throw new InvalidOperationException("Geçerli bir UBL-TR XML değil");

        string invoiceNo = E(root, "ID")?.Value.Trim() ?? "";
        string date = E(root, "IssueDate")?.Value.Trim() ?? "";
        var party = E(E(root, "AccountingSupplierParty"), "Party");
        // The first matching ID wins; an ID with any other schemeID, or none, is skipped, and with
        // no match the tax number is empty.
        string tax = Children(party, "PartyIdentification").Select(pi => E(pi, "ID"))
            .FirstOrDefault(id => id?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim() ?? "";
        string? name = PartyName(party);

        // Lines keep document order; an invoice without InvoiceLine children yields an empty list,
        // not an error.
        var lines = Children(root, "InvoiceLine").Select(Line).ToList();
        return new UblInvoice(invoiceNo, date, name ?? "", tax, lines);
    }

    /// <summary>Raf GTIN'i mi?  8 / 12-14 hane + GS1 modulo-10.</summary>
    public static bool IsValidGtin(string s)
    {
        s = (s ?? "").Trim();
        int n = s.Length;
        // Accepts lengths 8, 12, 13 and 14 only; lengths 9 to 11 or any non-digit character fail.
        if ((n != 8 && n is < 12 or > 14) || !s.All(char.IsDigit)) return false;
        int[] digits = s.Select(c => c - '0').ToArray();
        int check = digits[^1], sum = 0; int w = 3;
        // Weights alternate 3, 1, 3 and so on, starting at the digit left of the check digit. For
        // 96385074 the sum is 7·3+0+5·3+8+3·3+6+9·3 = 86, and (10−6)%10 = 4 matches.
        for (int i = digits.Length - 2; i >= 0; i--) { sum += digits[i] * w; w = w == 3 ? 1 : 3; }
        // The outer modulo maps a sum that is a multiple of 10 to check digit 0.
        return (10 - sum % 10) % 10 == check;
    }

    /// <summary>Tedarikçi adı: <c>schemeName</c> niteliği yasal/ticari unvan olan kayıt,
    /// yoksa ilk kayıt; boşsa null.</summary>
    private static string? PartyName(XElement? party)
    {
        if (party is null) return null;
        var partyNames = Children(party, "PartyName").ToList();
        XElement? name = null;
        foreach (var pn in partyNames)
        {
            var nm = E(pn, "Name");
            var scheme = nm?.Attribute("schemeName")?.Value;
            // The first Name carrying either title scheme wins even if a later PartyName appears
            // earlier in preference.
            if (scheme == "YASAL_UNVAN" || scheme == "TICARET_UNVANI") { name = nm; break; }
        }
        if (name is null) name = partyNames.Count > 0 ? E(partyNames[0], "Name") : null;
        var person = E(party, "Person");
        // A Name element that exists but is blank gives empty text without falling back to Person,
        // so the result is null.
        var text = name?.Value.Trim() ?? $"{E(person, "FirstName")?.Value} {E(person, "FamilyName")?.Value}".Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private static UblLine Line(XElement il)
    {
        var item = E(il, "Item");
        // Ürün adı: harf içeren ilk aday; yoksa boş olmayan ilk aday.
        string name = (E(item, "Name")?.Value ?? "").Trim();
        string description = (E(item, "Description")?.Value ?? "").Trim();
        // For Name "8690000000000" and Description "Süt", the description is chosen because the
        // name has no letters.
        string productName = LooksAlphabetic(name) ? name
            : LooksAlphabetic(description) ? description
            : name.Length > 0 ? name
            : description;
        string? seller = E(E(item, "SellersItemIdentification"), "ID")?.Value.Trim();
        string? manufacturer = E(E(item, "ManufacturersItemIdentification"), "ID")?.Value.Trim();
        string? buyer = E(E(item, "BuyersItemIdentification"), "ID")?.Value.Trim();
        // Barkod: geçerli GTIN olan ilk aday.
        string? barcode = new[] { seller, manufacturer, name, buyer }
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && IsValidGtin(c!));
        // Kod: GTIN olmayan alıcı ürün kodu.
        string? code = !string.IsNullOrWhiteSpace(buyer) && !IsValidGtin(buyer) ? buyer : null;
        decimal qty = Num(E(il, "InvoicedQuantity")?.Value);
        decimal total = Num(E(il, "LineExtensionAmount")?.Value);
        // A zero or unreadable quantity gives a unit cost of 0 instead of dividing by zero.
        decimal unitCost = qty != 0 ? total / qty : 0m;
        decimal vat = Num(E(E(E(il, "TaxTotal"), "TaxSubtotal"), "Percent")?.Value);
        // For unitCost 8.3333… and VAT 18, 8.3333…×1.18 = 9.8333… rounds to 9.83.
        decimal gross = Math.Round(unitCost * (1 + vat / 100m), 2, MidpointRounding.AwayFromZero);
        return new UblLine(productName, barcode, code, qty, unitCost, vat, gross);
    }

    private static bool LooksAlphabetic(string value) => value.Any(char.IsLetter);

    private static decimal Num(string? s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0) return 0m;
        // Only a comma is converted, so a value holding both separators, such as 1.234,56, fails
        // to parse and yields 0.
        s = s.Replace(",", "."); // ondalık virgülü -> nokta
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    private static XElement? E(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    private static IEnumerable<XElement> Children(XElement? parent, string name)
        => parent is { } p ? p.Elements().Where(e => e.Name.LocalName == name)
           : Enumerable.Empty<XElement>();
}
