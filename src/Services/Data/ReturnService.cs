using System;
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Printing;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

// Return (parent-linked credit note) service.
//
// A return is a NEW invoice row of the return type, with RefInvoiceId pointing at the original
// sale. It is never an edit of the original; the original's items, quantities and customer are
// all left untouched.
//
// The ledger row produced by registering it is a payment entry whose EntryKind is the return
// invoice type.
public class ReturnService
{
    // Each call opens its own context from this factory and uses it as a single unit of work.
    private readonly Func<EczaDbContext> _dbFactory;

    public ReturnService(Func<EczaDbContext> factory) => _dbFactory = factory;

    // ─── private helpers ──────────────────────────────────────────────────────

    private static decimal Round2(decimal v)
        => decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    // Each parent line's effective share of the invoice discount, computed ONCE for the whole
    // line set, so a multi-line partial return works from the same per-line figures every time.
    private static Dictionary<int, decimal> AllocateDiscount(
        List<InvoiceItem> parentItems, decimal parentDiscount)
    {
        // Each line's gross total and line discount are rounded to 2 decimals before allocation.
        // The result is keyed by item Id by position, so EffectiveForItems must return one value
        // per row in input order.
        var rows = parentItems
            .Select(i => (Gross: Round2((decimal)i.Total), Discount: Round2((decimal)i.Discount)))
            .ToList();
        var effective = DiscountAllocation.EffectiveForItems(rows, parentDiscount);

        var result = new Dictionary<int, decimal>(parentItems.Count);
        for (int i = 0; i < parentItems.Count; i++)
            result[parentItems[i].Id] = effective[i];
        return result;
    }

    private static MovementType GetOrCreateReturnMovementType(EczaDbContext db, string code, string name, int direction)
    {
        var mt = db.MovementTypes.FirstOrDefault(m => m.Code == code);
        if (mt == null)
        {
            mt = new MovementType { Code = code, Name = name, Direction = direction };
            db.MovementTypes.Add(mt);
            db.SaveChanges();
        }
        return mt;
    }

    /// <summary>
    /// Quantities already returned against each parent-invoice item id, the line totals already
    /// credited for them, and the ledger portion those earlier returns already routed — counting
    /// only non-cancelled returns. Shared by <see cref="RemainingLedgerCapacity"/>,
    /// <see cref="GetReturnableItems"/> and <see cref="RegisterReturn"/> so every consumer reads
    /// the exact same "already returned" numbers.
    /// </summary>
    private static (Dictionary<int, int> ReturnedQty, Dictionary<int, decimal> ReturnedTotal, decimal LedgerBase)
        GetReturnBreakdown(EczaDbContext db, int invoiceId)
    {
        // Cancelled returns are excluded, so once a return is cancelled its quantities, credited
        // totals and ledger share count as unreturned again.
        var priorReturns = db.Invoices
            .Where(i => i.RefInvoiceId == invoiceId && i.InvoiceType == InvoiceTypes.Iade && i.CancelledAt == null)
            .ToList();
        var priorReturnIds = priorReturns.Select(i => i.Id).ToList();

        // Return lines without RefItemId cannot be tied to a parent item and are left out of both
        // per-item dictionaries.
        var priorItems = db.InvoiceItems
            .Where(i => priorReturnIds.Contains(i.InvoiceId) && i.RefItemId != null)
            .ToList();

        var returnedQty = priorItems
            .GroupBy(i => i.RefItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        var returnedTotal = priorItems
            .GroupBy(i => i.RefItemId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => (decimal)x.Total));
        // Each earlier return's ledger share is recomputed from that return's own tender fields.
        // RegisterReturn writes those fields so this reproduces exactly what it credited to the
        // ledger.
        var ledgerBase = Round2(priorReturns.Sum(i =>
            LedgerPortion(i.PaymentType, i.Payment2Type, i.Payment2Amount, i.Total, i.CustomerId)));

        return (returnedQty, returnedTotal, ledgerBase);
    }

    /// <summary>
    /// The parent sale's ledger portion not yet routed back by earlier, non-cancelled returns —
    /// the most a new return can still credit to the customer's ledger. Public so the UI can read
    /// the same figure the submit enforces.
    /// </summary>
    public decimal RemainingLedgerCapacity(int invoiceId)
    {
        using var db = _dbFactory();
        var parent = db.Invoices.FirstOrDefault(i => i.Id == invoiceId);
        // An unknown invoice yields 0 rather than throwing.
        if (parent == null) return 0m;

        var (_, _, prevLedgerBase) = GetReturnBreakdown(db, invoiceId);
        var parentLedgerPortion = LedgerPortion(parent.PaymentType, parent.Payment2Type, parent.Payment2Amount,
                                                parent.Total, parent.CustomerId);
        // Clamped at zero so the UI never shows negative capacity. For example, a ledger portion
        // of 70 with 50 already routed leaves 20.
        return Math.Max(0m, parentLedgerPortion - prevLedgerBase);
    }

    /// <summary>
    /// Whether a return against a parent sale's recorded tender goes back to the customer's
    /// ledger: the primary tender is the account and the sale has a customer. Exact match only.
    /// </summary>
    public static bool IsLedgerRefund(string? paymentType, int? customerId)
        => paymentType == Translations.PaymentAccount && customerId.HasValue;

    /// <summary>
    /// The part of a sale's payable total that became a ledger debt at sale time, so a mixed
    /// tender (part paid directly, the rest left to the ledger) is split instead of treated as
    /// all-or-nothing.
    ///
    /// Primary tender on the account: the total minus any second tender. Second tender on the
    /// account with an amount: that amount. Otherwise, or when the sale has no customer, zero.
    /// </summary>
    public static decimal LedgerPortion(string? paymentType, string? payment2Type,
                                         double? payment2Amount, double total, int? customerId)
    {
        // Without a customer nothing went to the ledger, whatever the tender says.
        if (!customerId.HasValue) return 0m;
        // Example: total 100 with primary tender on the account and a second tender of 30 gives
        // 70. Payment2Amount is subtracted here whatever its type.
        if (paymentType == Translations.PaymentAccount)
            return Round2((decimal)(total - (payment2Amount ?? 0)));
        // Example: primary cash with 30 on the account as the second tender gives 30.
        if (payment2Type == Translations.PaymentAccount && payment2Amount.HasValue)
            return Round2((decimal)payment2Amount.Value);
        return 0m;
    }

    /// <summary>
    /// The directly paid portion of a sale's payable total — the complement of
    /// <see cref="LedgerPortion"/>. Zero for a pure ledger sale, the whole total for a fully
    /// direct sale, and the other half for a mixed one.
    /// </summary>
    public static decimal CashRefundPortion(string? paymentType, string? payment2Type,
                                             double? payment2Amount, double total, int? customerId)
        => Round2((decimal)total) - LedgerPortion(paymentType, payment2Type, payment2Amount, total, customerId);

    // ═══════════════════════════════════════════════════════════════════════════
    // Query
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// All of a parent sale's items, each annotated with how many units of it earlier
    /// (non-cancelled) returns have already taken back, how many are still available, and the
    /// line's effective discount in total and per unit.
    /// </summary>
    public List<ReturnableItem> GetReturnableItems(int invoiceId)
    {
        using var db = _dbFactory();
        var parent = db.Invoices.FirstOrDefault(i => i.Id == invoiceId);
        // A missing invoice or anything other than a sale yields an empty list rather than an
        // error.
        if (parent == null || parent.InvoiceType != InvoiceTypes.Satis)
            return new List<ReturnableItem>();

        // Items are ordered by Id, the same order RegisterReturn uses, so both allocate the
        // invoice discount over the lines identically.
        var items = db.InvoiceItems.Where(i => i.InvoiceId == invoiceId).OrderBy(i => i.Id).ToList();
        var effectiveTotalById = AllocateDiscount(items, (decimal)parent.Discount);

        var (returnedQtyById, _, _) = GetReturnBreakdown(db, invoiceId);

        return items.Select(i =>
        {
            int returnedQty = returnedQtyById.TryGetValue(i.Id, out var v) ? v : 0;
            decimal effTotal = effectiveTotalById[i.Id];
            // The effective unit price is rounded per unit. A zero quantity gives 0 instead of
            // dividing by zero.
            decimal unitEffPrice = i.Quantity > 0 ? Round2(effTotal / i.Quantity) : 0m;
            return new ReturnableItem(
                i.Id, i.ProductId, i.ProductName,
                SoldQty: i.Quantity,
                AlreadyReturnedQty: returnedQty,
                ReturnableQty: i.Quantity - returnedQty,
                EffectiveUnitPrice: unitEffPrice,
                EffectiveLineTotal: effTotal,
                VatRate: (decimal)i.TaxRate);
        }).ToList();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // Commands
    // ═══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Registers a return atomically: the return invoice and its lines, the stock movements and,
    /// when part of the parent sale went on the customer's account, the ledger credit.
    ///
    /// Throws <see cref="InvalidOperationException"/> for every guard (no lines / invalid
    /// quantity / parent not found / not a sale / quantity over-limit after prior returns /
    /// unknown invoice item); the caller is responsible for surfacing that to the user.
    /// </summary>
    public ReturnResult RegisterReturn(ReturnRequest req)
    {
        // Request-shape guards run before any context or transaction is opened.
        if (req.Lines == null || req.Lines.Count == 0)
            throw new InvalidOperationException(Translations.ReturnEmpty);
        foreach (var rl in req.Lines)
            if (rl.Quantity <= 0)
                throw new InvalidOperationException(Translations.ReturnLineQtyInvalid);

        using var db = _dbFactory();
        using var tx = db.Database.BeginTransaction();
        SalesSavePipeline.EnableForeignKeysIfSupported(db);
        db.TakePaymentTablockLock(); // önceki iadeler kilitten sonra okunur: aynı satışa eşzamanlı iade sınırı aşamaz

        var parent = db.Invoices.FirstOrDefault(i => i.Id == req.InvoiceId)
                     ?? throw new InvalidOperationException(Translations.ReturnParentNotFound);
        if (parent.InvoiceType != InvoiceTypes.Satis)
            throw new InvalidOperationException(Translations.ReturnParentNotSale);

        // Ordered by Id so the discount allocation sees lines in the same order as
        // GetReturnableItems.
        var parentItemsById = db.InvoiceItems.Where(i => i.InvoiceId == req.InvoiceId)
                                .OrderBy(i => i.Id)
                                .ToDictionary(i => i.Id);

        // ── per-line discount allocation ────────────────────────────────
        // What earlier returns already credited per parent item is subtracted below, so repeat
        // returns never credit the same discount share twice.
        var allocated = AllocateDiscount(parentItemsById.Values.ToList(), (decimal)parent.Discount);
        // Read after the lock, so these totals already include any return committed just before
        // this one.
        var (prevReturnedQty, prevReturnedTotal, prevLedgerBase) = GetReturnBreakdown(db, req.InvoiceId);

        var returnMovementType = GetOrCreateReturnMovementType(
            db, Translations.MovementReturnCode, Translations.MovementReturnName, 1);

        var nowDt = DateTime.Now;
        var invDate = nowDt.ToString(Translations.FormatIsoDateTime);
        var returnPrefix = Translations.ReturnInvoiceNumberPrefix + nowDt.ToString(Translations.FormatDatePrefixYmd) + Translations.ReturnInvoiceNumberSeparator;
        // The number is prefix + today's date + separator + a 4-digit sequence counted from
        // existing numbers with that prefix. With 3 already present, the sequence is 0004. Past
        // 9999, D4 simply widens to 5 digits.
        var returnNumber = $"{returnPrefix}{db.Invoices.Count(i => i.InvoiceNumber != null && i.InvoiceNumber.StartsWith(returnPrefix)) + 1:D4}";

        // Discount stays 0 because the parent's discount is already folded into each line amount.
        // PaymentType is provisional and is overwritten once the ledger/cash split is known. The
        // save below assigns returnInvoice.Id for the lines.
        var returnInvoice = new Invoice
        {
            InvoiceNumber = returnNumber,
            InvoiceType = InvoiceTypes.Iade, RefInvoiceId = parent.Id,
            InvoiceDate = invDate, PaymentType = parent.PaymentType,
            CustomerId = parent.CustomerId, Customer = parent.Customer, Discount = 0, Status = 1,
            Notes = req.Note, CreatedBy = Session.StampName
        };
        db.Invoices.Add(returnInvoice);
        db.SaveChanges();

        // Quantities and amounts taken earlier in this same request. They let the same parent item
        // appear on several lines without exceeding what remains or crediting the remainder twice.
        var returnedPerItem = new Dictionary<int, int>();
        var refundedThisCall = new Dictionary<int, decimal>();
        decimal totalReturned = 0m, totalReturnedTax = 0m;

        foreach (var rl in req.Lines)
        {
            if (!parentItemsById.TryGetValue(rl.InvoiceItemId, out var parentItem))
                throw new InvalidOperationException(Translations.ReturnLineUnknownItem);

            int alreadyReturned = prevReturnedQty.TryGetValue(parentItem.Id, out var alreadyQty) ? alreadyQty : 0;
            int earlierThisCall = returnedPerItem.TryGetValue(parentItem.Id, out var thisCallQty) ? thisCallQty : 0;
            // Example: sold 5, returned 2 by earlier returns and 1 earlier in this request leaves
            // 2 available.
            int availableQty = parentItem.Quantity - alreadyReturned - earlierThisCall;
            if (rl.Quantity > availableQty)
                throw new InvalidOperationException(
                    $"{Translations.ReturnLineQtyOverPrefix}{parentItem.ProductName}{Translations.ReturnLineQtyOverLimit}{availableQty}");

            decimal itemAllocated = allocated[parentItem.Id];

            // ── line amount ─
            // Full line remainder only when this line returns its LAST unreturned unit, so rounding
            // never leaves a stray cent behind. A partial line is plain pro-rata.
            decimal lineRefund;
            // Example: effective line total 10.00 for 3 units. Returning one unit at a time gives
            // 3.33, 3.33, and then for the last unit 10.00 − 6.66 = 3.34, so the credits sum to
            // exactly 10.00.
            if (rl.Quantity == availableQty)
            {
                decimal priorRefundedSoFar = prevReturnedTotal.TryGetValue(parentItem.Id, out var pd)
                    ? pd : 0m;
                decimal refundedSoFarThisCall = refundedThisCall.TryGetValue(parentItem.Id, out var rd)
                    ? rd : 0m;
                lineRefund = Round2(itemAllocated - priorRefundedSoFar - refundedSoFarThisCall);
            }
            else
            {
                lineRefund = parentItem.Quantity == 0 ? 0m
                    : Round2(itemAllocated * rl.Quantity / parentItem.Quantity);
            }
            decimal lineTaxRate = (decimal)parentItem.TaxRate;
            // VAT is extracted from a VAT-inclusive amount: 118.00 at 18% gives 118 × 18 / 118 =
            // 18.00.
            decimal returnTax = Round2(lineRefund * lineTaxRate / (100 + lineTaxRate));

            returnedPerItem[parentItem.Id] = earlierThisCall + rl.Quantity;
            refundedThisCall[parentItem.Id] =
                (refundedThisCall.TryGetValue(parentItem.Id, out var existingReserved) ? existingReserved : 0m)
                + lineRefund;

            // The stored unit price is the full effective unit price, not lineRefund / quantity.
            // After a last-unit remainder, Total may therefore differ from UnitPrice × Quantity by
            // a cent.
            decimal unitPrice = parentItem.Quantity > 0 ? Round2(itemAllocated / parentItem.Quantity) : 0m;

            var lineItem = new InvoiceItem
            {
                InvoiceId = returnInvoice.Id, ProductId = parentItem.ProductId,
                Barcode = parentItem.Barcode, ProductName = parentItem.ProductName,
                Quantity = rl.Quantity,
                UnitPrice = (double)unitPrice,
                Total = (double)lineRefund,
                TaxRate = parentItem.TaxRate,
                TaxAmount = (double)returnTax,
                RefItemId = parentItem.Id
            };
            db.InvoiceItems.Add(lineItem);
            // Saved per line so lineItem.Id exists for the stock movement's InvoiceItemId.
            db.SaveChanges();

            totalReturned += lineRefund;
            totalReturnedTax += returnTax;

            var product = parentItem.ProductId.HasValue
                ? db.Products.FirstOrDefault(p => p.Id == parentItem.ProductId.Value) : null;
            // Service products and lines without a product get no stock movement.
            if (product != null && product.IsService == 0)
            {
                int ps = product.Quantity;
                int ns = ps + rl.Quantity;
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = product.Id, MovementTypeId = returnMovementType.Id,
                    InvoiceId = returnInvoice.Id, InvoiceItemId = lineItem.Id,
                    Quantity = rl.Quantity, PreviousStock = ps, NewStock = ns,
                    UnitPrice = (double)unitPrice,
                    Notes = parent.InvoiceNumber, CreatedAt = invDate,
                    CreatedBy = Session.StampName
                });
                product.Quantity = ns;
            }
        }

        // Header totals are the rounded sums of the line figures, and Subtotal is total minus tax,
        // so the header always agrees with its lines.
        totalReturned = Round2(totalReturned);
        totalReturnedTax = Round2(totalReturnedTax);
        returnInvoice.Total = (double)totalReturned;
        returnInvoice.TaxAmount = (double)totalReturnedTax;
        returnInvoice.Subtotal = (double)Round2(totalReturned - totalReturnedTax);

        // ── only the ledger leg routes back to the ledger ─────
        // The parent's payable total is split into its ledger half and its cash half; this return
        // credits the ledger at most by what earlier returns have not already routed back, and the
        // rest is refunded directly.
        var parentLedgerPortion = LedgerPortion(parent.PaymentType, parent.Payment2Type,
                                                 parent.Payment2Amount, parent.Total, parent.CustomerId);
        // The ledger gets at most what the parent put on the ledger minus what earlier returns
        // already routed there, and the rest is cash. Example: ledger portion 70, earlier 50, this
        // return 40 gives 20 to the ledger and 20 in cash.
        decimal ledgerThisCall = Round2(Math.Min(totalReturned, Math.Max(0m, parentLedgerPortion - prevLedgerBase)));
        decimal cashToRefund = Round2(totalReturned - ledgerThisCall);

        // The return's tender is recorded as a mix only when it has both a ledger and a cash part.
        if (ledgerThisCall > 0m && cashToRefund > 0m)
        {
            returnInvoice.PaymentType = Translations.PaymentAccount;
            returnInvoice.Payment2Type = Translations.PaymentCash;
            returnInvoice.Payment2Amount = (double)cashToRefund;
        }
        else if (ledgerThisCall > 0m)
            returnInvoice.PaymentType = Translations.PaymentAccount;
        else
            returnInvoice.PaymentType = Translations.PaymentCash;

        string ledgerEffect;
        if (ledgerThisCall > 0m)
        {
            // The customer is always present here, because a positive ledger share is only
            // possible when the parent has a CustomerId.
            var customer = db.Customers.First(c => c.Id == parent.CustomerId!.Value);
            // A ledger credit lowers the balance. BalanceAfter stores the balance after this
            // entry, rounded to 2 decimals.
            double bal = (double)decimal.Round(
                (decimal)customer.CurrentBalance - ledgerThisCall, 2, MidpointRounding.AwayFromZero);

            db.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = customer.Id, InvoiceId = returnInvoice.Id,
                EntryType = LedgerEntryTypes.Payment, EntryKind = InvoiceTypes.Iade,
                Amount = (double)ledgerThisCall,
                Description = $"{Translations.ReturnSlipPrefix}{returnNumber}{Translations.ReturnParentOf}{parent.InvoiceNumber}{Translations.ReturnRefSuffix}",
                BalanceAfter = bal,
                CreatedAt = invDate, CreatedBy = Session.StampName
            });
            customer.CurrentBalance = bal;
            ledgerEffect = cashToRefund > 0
                ? $"{Translations.ReturnLedgerSplitPrefix}{ledgerThisCall:C2}{Translations.ReturnLedgerSplitMiddle}{cashToRefund:C2}{Translations.ReturnLedgerSplitSuffix}"
                : Translations.ReturnLedgerCredit;
        }
        else
            ledgerEffect = Translations.ReturnCashOnly;

        // A single save writes the header totals, tender, ledger entry and balance. Commit then
        // makes the whole return visible at once.
        db.SaveChanges();
        tx.Commit();

        return new ReturnResult(returnInvoice.Id, returnNumber, totalReturned, ledgerEffect);
    }

    // ── print ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Builds the <c>ReceiptData</c> a return slip print consumes — the same shape as a sale's
    /// receipt, plus the original sale's number and the <paramref name="isCopy"/> badge for a
    /// reprint. The tender shown is rebuilt from the return's own ledger and cash portions.
    /// </summary>
    public ReceiptData BuildReturnReceipt(int returnInvoiceId, AppSettings settings, bool isCopy = false)
    {
        using var db = _dbFactory();
        var ret = db.Invoices.FirstOrDefault(i => i.Id == returnInvoiceId)
                  ?? throw new InvalidOperationException(Translations.ReturnNotFound);
        if (ret.InvoiceType != InvoiceTypes.Iade)
            throw new InvalidOperationException(Translations.ReturnNotAReturn);

        // Null when the return has no parent reference or the parent row no longer exists.
        string? refNumber = ret.RefInvoiceId == null ? null
            : db.Invoices.Where(i => i.Id == ret.RefInvoiceId.Value).Select(i => i.InvoiceNumber).FirstOrDefault();

        var returnItems = db.InvoiceItems.Where(i => i.InvoiceId == returnInvoiceId).OrderBy(i => i.Id).ToList();

        var receiptItems = returnItems
            .Select(i => new ReceiptLine(i.ProductName, i.Quantity, Round2((decimal)i.UnitPrice), Round2((decimal)i.Total))).ToList();

        // VAT lines are grouped by rate in ascending order. The base column sums the VAT-inclusive
        // line totals.
        var vatLines = returnItems
            .GroupBy(i => (decimal)i.TaxRate)
            .OrderBy(g => g.Key)
            .Select(g => new VatLine(g.Key, Round2(g.Sum(x => (decimal)x.Total)), Round2(g.Sum(x => (decimal)x.TaxAmount))))
            .ToList();

        // The tender shown is recomputed from the return's own fields, which RegisterReturn set so
        // that LedgerPortion yields the ledger share it credited.
        decimal ledgerPortion = LedgerPortion(ret.PaymentType, ret.Payment2Type, ret.Payment2Amount,
                                              ret.Total, ret.CustomerId);
        decimal cashPortion = Round2((decimal)ret.Total) - ledgerPortion;
        string? payment2Type = null;
        decimal payment2Amount = 0;
        string paymentType;
        if (ledgerPortion > 0 && cashPortion > 0)
        {
            paymentType = Translations.PaymentAccount;
            payment2Type = Translations.PaymentCash;
            payment2Amount = cashPortion;
        }
        else if (ledgerPortion > 0)
            paymentType = Translations.PaymentAccount;
        else
            paymentType = Translations.PaymentCash;

        return new ReceiptData(
            StoreName: settings.StoreName,
            StoreAddress: settings.StoreAddress,
            InvoiceNumber: ret.InvoiceNumber ?? Translations.InvoiceNumberFallback,
            DateText: SalesHistoryService.ToDateOnlyString(ret.InvoiceDate),
            Lines: receiptItems, VatBreakdown: vatLines,
            Total: Round2((decimal)ret.Total),
            PaymentType: paymentType,
            Discount: 0m,
            Footer: settings.ReceiptFooter,
            Paid: 0m, Change: 0m, Payment2Type: payment2Type, Payment2Amount: payment2Amount,
            RefText: refNumber,
            CopyNote: isCopy ? Translations.CopyLabel : null,
            DocTitle: Translations.ReturnSlipTitle + (ret.CancelledAt == null ? Translations.ReturnDisplayNormal : Translations.ReturnDisplayCancelled));
    }

    // ── cancel ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Cancels a previously registered return with compensating entries, NEVER a delete or an
    /// in-place edit.
    ///
    /// Creates a NEW return-cancellation invoice referencing the cancelled return as its parent,
    /// taking back out of stock exactly the units this return put back, and reversing exactly
    /// the ledger credit this return made (if any — a pure cash return has none). The return
    /// itself is then stamped as cancelled.
    /// </summary>
    public CancelReturnResult CancelReturn(int returnInvoiceId)
    {
        using var db = _dbFactory();
        using var tx = db.Database.BeginTransaction();
        SalesSavePipeline.EnableForeignKeysIfSupported(db);
        // Everything below is read after the lock, so two concurrent cancellations cannot both see
        // the return as not yet cancelled.
        db.TakePaymentTablockLock(); // iptal durumu kilitten sonra okunur: aynı iade iki kez iptal edilemez

        var ret = db.Invoices.FirstOrDefault(i => i.Id == returnInvoiceId)
                  ?? throw new InvalidOperationException(Translations.ReturnNotFound);
        if (ret.InvoiceType != InvoiceTypes.Iade)
            throw new InvalidOperationException(Translations.CancelReturnNotAReturn);
        if (ret.CancelledAt != null)
            throw new InvalidOperationException(Translations.CancelReturnSlipAlreadyCancelled);

        var returnItems = db.InvoiceItems.Where(i => i.InvoiceId == ret.Id).OrderBy(i => i.Id).ToList();

        var nowDt = DateTime.Now;
        var invDate = nowDt.ToString(Translations.FormatIsoDateTime);
        var cancelPrefix = Translations.ReturnCancelPrefix + nowDt.ToString(Translations.FormatDatePrefixYmd) + Translations.ReturnInvoiceNumberSeparator;
        // Cancellations use their own prefix and therefore their own daily sequence, independent
        // of return numbers.
        var cancelNumber = $"{cancelPrefix}{db.Invoices.Count(i => i.InvoiceNumber != null && i.InvoiceNumber.StartsWith(cancelPrefix)) + 1:D4}";

        // Mirrors the return's totals and tender exactly, so the cancellation reverses it
        // one-for-one.
        var cancelInvoice = new Invoice
        {
            InvoiceNumber = cancelNumber,
            InvoiceType = InvoiceTypes.IadeIptal, RefInvoiceId = ret.Id,
            InvoiceDate = invDate, PaymentType = ret.PaymentType,
            Payment2Type = ret.Payment2Type, Payment2Amount = ret.Payment2Amount,
            CustomerId = ret.CustomerId, Customer = ret.Customer,
            Subtotal = ret.Subtotal, TaxAmount = ret.TaxAmount, Total = ret.Total,
            Discount = 0, Status = 1, Notes = Translations.ReturnCancelNotePrefix + ret.InvoiceNumber,
            CreatedBy = Session.StampName
        };
        db.Invoices.Add(cancelInvoice);
        db.SaveChanges();

        // Direction -1, the opposite of the return movement: stock goes back out.
        var cancelMovementType = GetOrCreateReturnMovementType(
            db, Translations.MovementReturnCancelCode, Translations.MovementReturnCancelName, -1);

        foreach (var returnItem in returnItems)
        {
            // Each reversal line points at the return line it undoes through RefItemId.
            var reversalItem = new InvoiceItem
            {
                InvoiceId = cancelInvoice.Id, ProductId = returnItem.ProductId,
                Barcode = returnItem.Barcode, ProductName = returnItem.ProductName,
                Quantity = returnItem.Quantity, UnitPrice = returnItem.UnitPrice,
                Total = returnItem.Total, TaxRate = returnItem.TaxRate, TaxAmount = returnItem.TaxAmount,
                RefItemId = returnItem.Id
            };
            db.InvoiceItems.Add(reversalItem);
            db.SaveChanges();

            var prod = returnItem.ProductId.HasValue
                ? db.Products.FirstOrDefault(p => p.Id == returnItem.ProductId.Value) : null;
            if (prod != null && prod.IsService == 0)
            {
                int ps = prod.Quantity;
                // Takes out exactly the units the return line put back.
                int ns = ps - returnItem.Quantity;
                db.StockMovements.Add(new StockMovement
                {
                    ProductId = prod.Id, MovementTypeId = cancelMovementType.Id,
                    InvoiceId = cancelInvoice.Id, InvoiceItemId = reversalItem.Id,
                    Quantity = returnItem.Quantity, PreviousStock = ps, NewStock = ns,
                    UnitPrice = returnItem.UnitPrice, Notes = ret.InvoiceNumber,
                    CreatedAt = invDate, CreatedBy = Session.StampName
                });
                prod.Quantity = ns;
            }
        }

        // Finds this return's ledger credit, also accepting a payment entry with no EntryKind.
        // Only the first match is reversed. No match means the return was cash only.
        var returnLedgerEntry = db.CustomerLedger.FirstOrDefault(e =>
            e.InvoiceId == ret.Id && e.EntryType == LedgerEntryTypes.Payment
            && (e.EntryKind == InvoiceTypes.Iade || e.EntryKind == null));
        decimal ledgerRefunded = returnLedgerEntry == null ? 0m : Round2((decimal)returnLedgerEntry.Amount);
        // Example: a return of 40 with a 20 ledger credit shows 20 as cash returned.
        decimal cashReturned = Round2((decimal)ret.Total) - ledgerRefunded;

        string ledgerReversalNote;
        if (returnLedgerEntry != null)
        {
            var customer = db.Customers.First(c => c.Id == returnLedgerEntry.CustomerId);
            // The reversal is a debt entry that raises the balance back by exactly the amount
            // credited.
            double bal = (double)decimal.Round(
                (decimal)customer.CurrentBalance + ledgerRefunded, 2, MidpointRounding.AwayFromZero);

            db.CustomerLedger.Add(new CustomerLedgerEntry
            {
                CustomerId = customer.Id, InvoiceId = cancelInvoice.Id,
                EntryType = LedgerEntryTypes.Debt, EntryKind = InvoiceTypes.IadeIptal,
                Amount = (double)ledgerRefunded,
                Description = $"{Translations.ReturnLedgerReversalRefPrefix}{cancelNumber}{Translations.ReturnLedgerReversalRefParent}{ret.InvoiceNumber}{Translations.ReturnRefSuffix}",
                BalanceAfter = bal,
                CreatedAt = invDate, CreatedBy = Session.StampName
            });
            customer.CurrentBalance = bal;
            ledgerReversalNote = cashReturned > 0
                ? $"{Translations.ReturnLedgerSplitPrefix}{ledgerRefunded:C2}{Translations.ReturnLedgerReversalSplitMiddle}{cashReturned:C2}{Translations.ReturnLedgerReversalSplitSuffix}"
                : Translations.ReturnLedgerReversalCredit;
        }
        else
            ledgerReversalNote = Translations.ReturnLedgerReversalNone;

        // Stamped last, inside the same transaction. From now on GetReturnBreakdown ignores this
        // return, so its quantities and ledger share become returnable again.
        ret.CancelledAt = invDate;
        ret.CancelledBy = Session.StampName;
        db.SaveChanges();
        tx.Commit();

        return new CancelReturnResult(cancelInvoice.Id, cancelNumber, Round2((decimal)ret.Total), ledgerReversalNote);
    }
}
