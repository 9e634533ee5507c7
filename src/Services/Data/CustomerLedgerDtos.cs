/*
 * Immutable records carry customer ledger data: rows for the transaction ledger and the account
 * statement, each with a running balance, optional creator, receipt number and cancellation flag,
 * plus the results returned after recording a collection or an opening balance.
 */
using System;
using Npgsql;

namespace CybeZa.WPF.Services.Data
{
    /// <summary>İşlem defteri satırı — fatura/iade/tahsilat/mahsup/açılış bakiyesi dökümü.</summary>
    public record LedgerRow(
        string Date,
        string Type,
        decimal Amount,
        decimal BalanceAfter,
        string Description,
        int Id,
        string? CreatedBy = null,
        string? ReceiptNo = null,
        bool IsCancelled = false
    );

    /// <summary>Hareket hesabı ekstresi için kullanılan bir satır modeli.</summary>
    public record AccountEntry(
        string Date,
        string Type,
        string? Description,
        decimal Amount,
        decimal RunningBalance,
        int Id,
        string? CreatedBy = null,
        string? ReceiptNo = null,
        bool IsCancelled = false
    );

    /// <summary>
    /// Holds the new ledger row id, an optional receipt number, and the balance before and after.
    /// </summary>
    public record CollectionResult(int LedgerId, string? ReceiptNo, decimal PreviousBalance, decimal NewBalance);
    /// <summary>
    /// Unlike CollectionResult, it carries no receipt number or previous balance.
    /// </summary>
    public record OpeningBalanceResult(int LedgerId, decimal NewBalance);
}
