/*
 * Plain records carry an e-invoice import through its steps: preview lines built from parsed UBL
 * lines, per-line decisions the caller returns, the import request bundling them with the invoice,
 * and the summary of the outcome.
 */
namespace CybeZa.WPF.Services.EFatura;

/// <summary>Önizleme satırı barkodla bir ürüne eşleşti mi.</summary>
public enum LineMatch { Existing, New }

/// <summary>
/// Nullable product fields hold data for a barcode-matched product alongside the UBL line.
/// </summary>
public record ImportPreviewLine(
    UblLine Ubl,
    LineMatch Match,
    int? ProductId,
    string? ExistingName,
    decimal? CurrentPurchasePrice,
    decimal SuggestedSalePrice);

/// <summary>Per-UBL-line decisions the caller returns after preview.</summary>
public record ImportLineDecision(
    int LineIndex,
    bool Skip,
    string Category,
    decimal SalePrice,
    decimal VatRate,
    int    QuantityOverride);

/// <summary>
/// Each decision points at an invoice line through its LineIndex; SupplierId may be null.
/// </summary>
public record ImportRequest(
    UblInvoice Invoice,
    List<ImportLineDecision> Decisions,
    int? SupplierId);

/// <summary>
/// Counts created, matched and skipped lines.
/// </summary>
public record ImportResult(
    int    PurchaseId,
    int    CreatedProducts,
    int    MatchedProducts,
    int    SkippedLines,
    decimal Total);
