/*
 * Keeps each customer's running account in a ledger table where a positive balance means the
 * customer owes the store and a negative one means the store owes the customer. Each write method
 * (AddPayment, UpdateCollection, CancelCollection, AddOpeningBalance, CancelOpeningBalance) opens
 * its own context and transaction and calls BusinessDay.Assert before reading. It then changes
 * Customer.CurrentBalance and stamps the resulting balance on the ledger row in one SaveChanges.
 * Cancellations never delete rows: they mark the original with CancelledAt and append an
 * opposite-signed row. The read methods map rows to display records through ReceiptKind, and
 * CollectionsOn and BuildCollectionVoucher only accept the manual collection rows that AddPayment
 * creates.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Müşteri cari defteri: tahsilat, açılış bakiyesi, iptal ve düzeltme kayıtları.
/// Her kayıt Customer.CurrentBalance'ı günceller ve sonraki bakiyeyi BalanceAfter'da saklar.
///
/// Bakiye dili ("+ Borc | - Alacak"):
///   + = müşteri bize BORÇLU
///   − = biz müşteriye BORÇLUYUZ (müşteri alacaklı)
/// </summary>
public class CustomerLedgerService
{
    /// <summary>
    /// Called once per public method; each call's context is disposed by its using, so no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly Func<EczaDbContext> contextFactory;

    public CustomerLedgerService(Func<EczaDbContext> factory)
    {
        contextFactory = factory;
    }

    /// <summary>
    /// Every amount and balance passes through this rounding to cents, with halves rounded away
    /// from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal D2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Tahsilat ekler: deftere yazar, makbuz numarası verir, bakiyeyi düşürür.
    /// </summary>
    public CollectionResult AddPayment(int customerId, decimal amount, string paymentMethod, string description)
    {
        // Validation happens before a context is opened, so a zero or negative amount fails
        // without touching the database.
        if (amount <= 0) throw new InvalidOperationException("Tutar sıfırdan büyük olmalı.");
        amount = D2(amount);

        using var db = contextFactory();
        // Disposing the transaction without reaching Commit rolls it back, so any exception below
        // leaves neither the ledger row nor the balance change written.
        using var tx = db.Database.BeginTransaction();
        BusinessDay.Assert(db);
        var customer = db.Customers.First(c => c.Id == customerId);
        var now = DateTime.Now;
        var prefix = "TL-" + now.ToString("yyyyMMdd") + "-";
        // The receipt-number lookup is not filtered by customer, so numbering runs per day across
        // all customers.
        var used = db.CustomerLedger
            .Where(e => e.ReceiptNo != null && e.ReceiptNo.StartsWith(prefix))
            .Select(e => e.ReceiptNo)
            .ToList();
        int seq = 1;
        // With suffixes 0007 and 0012 already used today, Max gives 12 and seq becomes 13. A
        // suffix that does not parse counts as 0, and a day with no receipts starts at 1.
        if (used.Count > 0)
            seq = used.Max(r =>
                int.TryParse(r!.Substring(prefix.Length), out var n) ? n : 0) + 1;
        // D4 pads to four digits, so 13 becomes 0013.
        var receiptNo = prefix + seq.ToString("D4");

        // Captured before the balance changes so the result can show the balance before and after
        // the payment.
        var debtBefore = D2((decimal)customer.CurrentBalance);
        // A collection lowers what the customer owes: a balance of 150.00 with a payment of 40
        // gives 110.00. An overpayment can push the balance below zero, meaning the customer is in
        // credit.
        var newBalance = (double)D2((decimal)customer.CurrentBalance - amount);
        var entry = new CustomerLedgerEntry
        {
            CustomerId = customerId,
            EntryType = LedgerEntryType.Credit,
            Amount = (double)amount,
            BalanceAfter = newBalance,
            Description = description ?? "Tahsilat",
            PaymentMethod = paymentMethod,
            ReceiptNo = receiptNo,
            CreatedAt = now.ToString(DateFormats.DateTimeErp),
            CreatedBy = Session.StampName
        };
        db.CustomerLedger.Add(entry);
        customer.CurrentBalance = newBalance;
        db.SaveChanges();
        tx.Commit();
        // entry.Id is read after SaveChanges, when EF Core has filled in the generated key.
        return new CollectionResult(entry.Id, receiptNo, debtBefore, D2((decimal)newBalance));
    }

    /// <summary>
    /// A credit with no EntryKind that is tied to an invoice is treated as a return, as opposed to
    /// a manual collection, which has no InvoiceId.
    /// </summary>
    private static bool IsInvoiceCredit(CustomerLedgerEntry e) =>
        e.EntryType == LedgerEntryType.Credit && e.EntryKind == null && e.InvoiceId != null;

    /// <summary>
    /// The checks run from most specific to least: EntryKind values first, then invoice-linked
    /// credits, then any remaining debit as a sale. Whatever is left is a plain collection. Only
    /// opening balances and plain collections get a cancelled label, because only those rows
    /// receive CancelledAt in this class.
    /// </summary>
    private static string ReceiptKind(CustomerLedgerEntry e)
    {
        if (e.EntryKind == LedgerEntryKind.ReceivableOffset) return "İadeden mahsup";
        if (e.EntryKind == LedgerEntryKind.ReceivableOffsetReversal) return "Mahsup iptali";
        if (e.EntryKind == LedgerEntryKind.Reversal) return "Tahsilat iptali";
        if (e.EntryKind == LedgerEntryKind.OpeningBalance)
            return e.CancelledAt == null ? "Devir" : "Devir (İptal)";
        if (e.EntryKind == LedgerEntryKind.OpeningBalanceReversal) return "Devir İptali";
        if (IsInvoiceCredit(e)) return "İade";
        if (e.EntryType == LedgerEntryType.Debit) return "Satış";
        return e.CancelledAt == null ? "Tahsilat" : "Tahsilat (İptal)";
    }

    // Kısa ad uzun adla aynı: tek yerde tutulur.
    private static string ReceiptKindShort(CustomerLedgerEntry e) => ReceiptKind(e);

    /// <summary>
    /// Amounts are signed to match the balance convention: debits are positive and credits
    /// negative. A 40 collection shows as -40 next to its BalanceAfter. AsEnumerable ends the
    /// database query, so ReceiptKind runs in memory on the fetched rows.
    /// </summary>
    public List<AccountEntry> GetAccountEntries(int customerId)
    {
        using var db = contextFactory();
        return db.CustomerLedger
            .Where(e => e.CustomerId == customerId)
            .OrderByDescending(e => e.Id)
            .AsEnumerable()
            .Select(e => new AccountEntry(
                e.CreatedAt ?? "",
                ReceiptKind(e),
                e.Description,
                e.EntryType == LedgerEntryType.Debit ? (decimal)e.Amount : -(decimal)e.Amount,
                (decimal)e.BalanceAfter,
                e.Id,
                e.CreatedBy,
                e.ReceiptNo,
                e.CancelledAt != null))
            .ToList();
    }

    /// <summary>Cari hesap ekstresi için — belirtilen tarih aralığındaki hareketleri getirir.</summary>
    public List<AccountEntry> GetAccountEntries(int customerId, string fromYmd, string toYmd)
    {
        using var db = contextFactory();
        var clampedTo = toYmd + DateFormats.EndOfDaySuffix; // '2026-06-30' ile '2026-06-30 14:32:00' kıyas tuzağını kapat
        // The range is filtered by ordinal string comparison of CreatedAt, which works only while
        // CreatedAt and the day strings share a sortable year-month-day layout. A bare start day
        // sorts before every timestamp on that day, so the whole first day is included.
        return db.CustomerLedger
            .Where(e => e.CustomerId == customerId
                        && e.CreatedAt != null
                        && string.Compare(e.CreatedAt, fromYmd) >= 0
                        && string.Compare(e.CreatedAt, clampedTo) <= 0)
            .OrderByDescending(e => e.Id)
            .AsEnumerable()
            .Select(e => new AccountEntry(
                e.CreatedAt ?? "",
                ReceiptKind(e),
                e.Description,
                e.EntryType == LedgerEntryType.Debit ? (decimal)e.Amount : -(decimal)e.Amount,
                (decimal)e.BalanceAfter,
                e.Id,
                e.CreatedBy,
                e.ReceiptNo,
                e.CancelledAt != null))
            .ToList();
    }

    /// <summary>Müşterinin işlem defteri — en yeniden eskiye.</summary>
    public List<LedgerRow> GetLedger(int customerId)
    {
        using var db = contextFactory();
        // Unlike GetAccountEntries, Amount stays unsigned here, so the direction of a row is known
        // only from its kind label. A null Description becomes an empty string.
        return db.CustomerLedger
            .Where(e => e.CustomerId == customerId)
            .OrderByDescending(e => e.Id)
            .AsEnumerable()
            .Select(e => new LedgerRow(
                e.CreatedAt ?? "",
                ReceiptKindShort(e),
                (decimal)e.Amount,
                (decimal)e.BalanceAfter,
                e.Description ?? "",
                e.Id,
                e.CreatedBy,
                e.ReceiptNo,
                e.CancelledAt != null))
            .ToList();
    }

    /// <summary>Tarih aralığına göre defteri filtreler.</summary>
    public List<LedgerRow> GetLedger(int customerId, string fromYmd, string toYmd)
    {
        using var db = contextFactory();
        var clampedTo = toYmd + DateFormats.EndOfDaySuffix;
        return db.CustomerLedger
            .Where(e => e.CustomerId == customerId
                        && e.CreatedAt != null
                        && string.Compare(e.CreatedAt, fromYmd) >= 0
                        && string.Compare(e.CreatedAt, clampedTo) <= 0)
            .OrderByDescending(e => e.Id)
            .AsEnumerable()
            .Select(e => new LedgerRow(
                e.CreatedAt ?? "",
                ReceiptKindShort(e),
                (decimal)e.Amount,
                (decimal)e.BalanceAfter,
                e.Description ?? "",
                e.Id,
                e.CreatedBy,
                e.ReceiptNo,
                e.CancelledAt != null))
            .ToList();
    }

    /// <summary>
    /// Elle girilmiş tahsilatın tutarını düzenler. Tutar farkı Customer.CurrentBalance'a
    /// yansıtılır; o tahsilattan SONRAKİ kayıtların BalanceAfter'ı da kaydırılır.
    /// </summary>
    public void UpdateCollection(int entryId, decimal newAmount)
    {
        using var db = contextFactory();
        using var tx = db.Database.BeginTransaction();
        BusinessDay.Assert(db);

        // The guards run in this order so that each special row type gets its own message. The
        // EntryKind check after them catches any other kind, leaving only plain, uncancelled,
        // non-invoice collections editable.
        var e = db.CustomerLedger.FirstOrDefault(x => x.Id == entryId)
                ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        if (e.EntryType != LedgerEntryType.Credit) throw new InvalidOperationException("Sadece tahsilatlar düzenlenebilir.");
        if (e.EntryKind == LedgerEntryKind.ReceivableOffset)
            throw new InvalidOperationException("Mahsup kayıtları değiştirilemez; iade alındıysa oradan düzenleyin.");
        if (e.InvoiceId != null)
            throw new InvalidOperationException("Faturadan gelen borç kaydı düzenlenemez.");
        if (e.EntryKind == LedgerEntryKind.Reversal)
            throw new InvalidOperationException("Tahsilat iptal kayıtları düzenlenemez.");
        if (e.EntryKind != null) throw new InvalidOperationException("Bu kayıt düzenlenemez.");
        if (e.CancelledAt != null) throw new InvalidOperationException("İptal edilmiş tahsilat düzenlenemez.");
        if (newAmount <= 0) throw new InvalidOperationException("Tutar sıfırdan büyük olmalı.");
        newAmount = D2(newAmount);
        var oldAmount = (decimal)e.Amount;
        // Positive delta means the collection grew: 100 edited to 120 gives delta 20.
        var delta = newAmount - oldAmount;

        var customer = db.Customers.First(c => c.Id == e.CustomerId);
        // Subtracting delta lowers the current balance by the extra amount collected, for example
        // from 500 to 480. The edited row's own BalanceAfter moves by the same amount, from 380 to
        // 360.
        var newBalance = D2((decimal)customer.CurrentBalance - delta);
        var shifted = D2((decimal)e.BalanceAfter - delta);
        e.Amount = (double)newAmount;
        e.BalanceAfter = (double)shifted;
        // The old amount is appended to the description rather than stored separately, so repeated
        // edits keep adding suffixes. It is formatted with the thread's current culture.
        e.Description = (e.Description ?? "") + $" (düzeltildi, eski: {oldAmount:C2})";
        customer.CurrentBalance = (double)newBalance;

        // Every later row for the customer, taken by higher Id, shifts by the same delta so that
        // each stored BalanceAfter still equals the running total. This relies on Id order being
        // ledger order.
        foreach (var later in db.CustomerLedger.Where(x => x.CustomerId == e.CustomerId && x.Id > e.Id))
            later.BalanceAfter = (double)D2((decimal)later.BalanceAfter - delta);

        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Tahsilatı iptal eder. Kayıt silinmez — tersine bir kayıtla iptal edilir.
    /// </summary>
    public void CancelCollection(int entryId)
    {
        using var db = contextFactory();
        using var tx = db.Database.BeginTransaction();
        BusinessDay.Assert(db);

        var e = db.CustomerLedger.FirstOrDefault(x => x.Id == entryId)
                ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        // Any EntryKind (reversal, offset, opening balance) is rejected, so only rows created by
        // AddPayment can be cancelled here.
        if (e.EntryType != LedgerEntryType.Credit || e.EntryKind != null)
            throw new InvalidOperationException("Sadece elle girilen tahsilatlar iptal edilebilir.");
        if (e.InvoiceId != null) throw new InvalidOperationException("Faturadan gelen tahsilat iptal edilemez.");
        if (e.CancelledAt != null) throw new InvalidOperationException("Bu tahsilat zaten iptal edilmiş.");

        var now = DateTime.Now.ToString(DateFormats.DateTimeErp);
        var customer = db.Customers.First(c => c.Id == e.CustomerId);
        var amount = D2((decimal)e.Amount);
        // The reversal is a debit, so it raises the balance back by the collected amount: 110 plus
        // 40 gives 150. Later rows' BalanceAfter values are left as they are, because the reversal
        // is appended at the end of the ledger.
        var newBalance = D2((decimal)customer.CurrentBalance + amount);
        db.CustomerLedger.Add(new CustomerLedgerEntry
        {
            CustomerId = e.CustomerId,
            EntryType = LedgerEntryType.Debit,
            EntryKind = LedgerEntryKind.Reversal,
            Amount = (double)amount,
            BalanceAfter = (double)newBalance,
            Description = "Tahsilat iptali (" + (e.ReceiptNo ?? "Id " + e.Id) + ")",
            PaymentMethod = e.PaymentMethod,
            CreatedAt = now,
            CreatedBy = Session.StampName
        });
        // The original row keeps its Credit type and amount. Marking it cancelled only changes its
        // label, and CollectionsOn still counts it, netted against the reversal row.
        e.CancelledAt = now;
        e.CancelledBy = Session.StampName;
        customer.CurrentBalance = (double)newBalance;
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Açılış bakiyesi — müşteri hesabının devir kaydı.</summary>
    public OpeningBalanceResult AddOpeningBalance(int customerId, decimal amount, bool isDebit, string note)
    {
        if (amount <= 0) throw new InvalidOperationException("Tutar sıfırdan büyük olmalı.");
        amount = D2(amount);
        using var db = contextFactory();
        using var tx = db.Database.BeginTransaction();
        BusinessDay.Assert(db);
        var customer = db.Customers.First(c => c.Id == customerId);
        var delta = isDebit ? amount : -amount; // + müşteri borçlu, − müşteri alacaklı
        // A debit opening balance of 250 on a zero balance gives 250, meaning the customer owes. A
        // credit one gives -250. The value is added to any existing balance rather than replacing
        // it.
        var newBalance = (double)D2((decimal)customer.CurrentBalance + delta);
        var label = isDebit ? "Borçlu" : "Alacaklı";
        var entry = new CustomerLedgerEntry
        {
            CustomerId = customerId,
            EntryType = isDebit ? LedgerEntryType.Debit : LedgerEntryType.Credit,
            EntryKind = LedgerEntryKind.OpeningBalance,
            Amount = (double)amount,
            BalanceAfter = newBalance,
            Description = string.IsNullOrWhiteSpace(note) ? "Açılış bakiyesi (" + label + ")" : "Açılış bakiyesi (" + label + ") — " + note.Trim(),
            CreatedAt = DateTime.Now.ToString(DateFormats.DateTimeErp),
            CreatedBy = Session.StampName
        };
        db.CustomerLedger.Add(entry);
        customer.CurrentBalance = newBalance;
        db.SaveChanges();
        tx.Commit();
        return new OpeningBalanceResult(entry.Id, D2((decimal)newBalance));
    }

    /// <summary>Açılış bakiyesini ters kaydıyla geri alır.</summary>
    public void CancelOpeningBalance(int entryId)
    {
        using var db = contextFactory();
        using var tx = db.Database.BeginTransaction();
        BusinessDay.Assert(db);
        // Only rows with the OpeningBalance kind pass, so a reversal row itself cannot be
        // reversed. Already-cancelled openings are rejected, which keeps one opening balance from
        // being reversed twice.
        var e = db.CustomerLedger.FirstOrDefault(x => x.Id == entryId) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        if (e.EntryKind != LedgerEntryKind.OpeningBalance) throw new InvalidOperationException("Sadece açılış bakiyesi kayıtları iptal edilebilir.");
        if (e.CancelledAt != null) throw new InvalidOperationException("Bu açılış bakiyesi zaten iptal edilmiş.");
        var now = DateTime.Now.ToString(DateFormats.DateTimeErp);
        var customer = db.Customers.First(c => c.Id == e.CustomerId);
        var amount = D2((decimal)e.Amount);
        // Orijinal girdinin tersine: borçlu kaydı bakiyeyi düşürür, alacaklı kaydı artırır
        var wasDebit = e.EntryType == LedgerEntryType.Debit;
        var signedDelta = wasDebit ? -amount : amount;
        var newBalance = (double)D2((decimal)customer.CurrentBalance + signedDelta);
        db.CustomerLedger.Add(new CustomerLedgerEntry
        {
            CustomerId = e.CustomerId,
            EntryType = wasDebit ? LedgerEntryType.Credit : LedgerEntryType.Debit,
            EntryKind = LedgerEntryKind.OpeningBalanceReversal,
            Amount = (double)amount,
            BalanceAfter = newBalance,
            Description = $"Açılış bakiyesi iptali ({(wasDebit ? "Borçlu" : "Alacaklı")}, kayıt {e.Id})",
            CreatedAt = now,
            CreatedBy = Session.StampName
        });
        // The reversal row and the cancel stamp share one timestamp, which links the two when
        // reading the ledger.
        e.CancelledAt = now;
        e.CancelledBy = Session.StampName;
        customer.CurrentBalance = newBalance;
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Verilen tarihteki net tahsilat toplamı: elle girilen tahsilatlar eksi
    /// tahsilat iptalleri, CreatedAt ile taranır.
    /// </summary>
    public decimal CollectionsOn(string dateYmd)
    {
        using var db = contextFactory();
        // Matches CreatedAt by prefix, so dateYmd must use the same leading layout as the stored
        // timestamps. Only manual collections (credit, no kind, no invoice) and collection
        // reversals are counted. Collections add to the sum and reversals subtract. A 100
        // collection cancelled the same day nets to 0. If the cancellation happens on a later day,
        // it shows as -100 on that later day. No matches give 0.
        return D2((decimal)db.CustomerLedger
            .Where(e => e.CreatedAt != null
                        && e.CreatedAt.StartsWith(dateYmd)
                        && ((e.EntryType == LedgerEntryType.Credit && e.EntryKind == null && e.InvoiceId == null)
                            || (e.EntryType == LedgerEntryType.Debit && e.EntryKind == LedgerEntryKind.Reversal)))
            .Select(e => new { e.EntryType, e.Amount })
            .ToList()
            .Sum(e => e.EntryType == LedgerEntryType.Credit ? e.Amount : -e.Amount));
    }

    /// <summary>
    /// Tahsilat makbuzunun (ödeme fişi) verisini üretir. Basım/önizleme bu sınıfta
    /// değil; bu sınıf yalnızca veriyi toplayıp paketler.
    /// Önceki borç, kaydın BalanceAfter'ı ile tutarından türetilir.
    /// </summary>
    public CybeZa.WPF.Services.Printing.VoucherData BuildCollectionVoucher(int entryId, AppSettings settings, bool isCopy = false)
    {
        using var db = contextFactory();
        var e = db.CustomerLedger.FirstOrDefault(x => x.Id == entryId) ?? throw new InvalidOperationException("Kayıt bulunamadı.");
        // These checks match exactly the rows AddPayment writes. Invoice credits, kinds and rows
        // without a receipt number are refused.
        if (e.EntryType != LedgerEntryType.Credit || e.EntryKind != null)
            throw new InvalidOperationException("Makbuz yalnızca elle tahsilat kayıtlarından üretilebilir.");
        if (e.InvoiceId != null)
            throw new InvalidOperationException("Faturadan gelen tahsilatın bağımsız bir makbuzu yok — fatura yazdırıldığında ödeme de fiş altında birlikte basılır.");
        if (string.IsNullOrEmpty(e.ReceiptNo))
            throw new InvalidOperationException("Bu tahsilat makbuzsuz kayıtlanmış — makbuz basılamaz.");

        var customer = db.Customers.First(c => c.Id == e.CustomerId);
        var debtAfter = D2((decimal)e.BalanceAfter);
        var amount = D2((decimal)e.Amount);
        // The balance before the payment is rebuilt from the stored row, not read from the
        // customer: a BalanceAfter of 110 and an amount of 40 give 150. Because UpdateCollection
        // shifts BalanceAfter together with Amount, this stays consistent after edits. Cancelled
        // collections can still be printed and carry the cancel note.
        var debtBefore = D2(debtAfter + amount);

        return new CybeZa.WPF.Services.Printing.VoucherData(
            settings.StoreName,
            settings.StoreAddress,
            "TAHSİLAT MAKBUZU",
            e.ReceiptNo,
            SalesHistoryService.DateStamp(e.CreatedAt),
            CustomerName: customer.Name,
            PaymentMethod: string.IsNullOrWhiteSpace(e.PaymentMethod) ? "Belirtilmemiş" : e.PaymentMethod!,
            Amount: amount,
            PreviousBalance: debtBefore,
            NewBalance: debtAfter,
            CollectedBy: e.CreatedBy ?? "",
            Footer: settings.ReceiptFooter,
            CopyNote: isCopy ? "— ÖDEME FİŞİ KOPYASI —" : null,
            CancelNote: e.CancelledAt == null ? null : "İPTAL EDİLMİŞ TAHSİLAT");
    }
}
