using System.Collections.Generic;

namespace CybeZa.WPF.Services.Data;

/// <summary>get_returnable_items çıktısı — bir satış kaleminin hâlâ iade edilebilir
/// miktarı + etkin birim/satır fiyatları.</summary>
public record ReturnableItem(
    int InvoiceItemId,
    int? ProductId,
    string ProductName,
    int SoldQty,
    int AlreadyReturnedQty,
    int ReturnableQty,
    decimal EffectiveUnitPrice,
    decimal EffectiveLineTotal,
    decimal VatRate);

/// <summary>İade çağrısı için giriş: hangi fiş, hangi kalemler, not.</summary>
public record ReturnRequest(int InvoiceId, List<ReturnLine> Lines, string? Note);

/// <summary>ReturnRequest.Lines içindeki kalem: hangi satış kalemi, kaç tane.</summary>
public record ReturnLine(int InvoiceItemId, int Quantity);

/// <summary>İade çağrısının sonucu — yazdırma/gösterim için.</summary>
public record ReturnResult(
    int ReturnInvoiceId,
    string ReturnInvoiceNumber,
    decimal RefundTotal,
    string RefundChannel);

/// <summary>İade iptali çağrısının sonucu.</summary>
public record CancelReturnResult(
    int CancelInvoiceId,
    string CancelInvoiceNumber,
    decimal Total,
    string Channel);
