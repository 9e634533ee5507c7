/*
 * Lays out sale receipts and account-payment vouchers as fixed-width plain text for a thermal
 * strip, 32 characters wide by default. Both public methods append lines to one StringBuilder
 * through shared helpers that wrap and center text, draw dashed rules and pin a label to the left
 * and a value to the right. Money is formatted as "#,##0.00" in the Tr culture, followed by the
 * currency text.
 */
using System.Globalization;
using System.Text;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// <see cref="ReceiptData"/> değerini termal yazıcı için sabit sütunlu düz
/// metne çevirir.
/// </summary>
public static class ReceiptFormatter
{
    /// <summary>
    /// Culture passed to every money ToString call here, so those amounts don't follow the
    /// machine's culture.
    /// </summary>
    private static readonly CultureInfo Tr = new(LocalizationSource.Tr);

    /// <summary>
    /// Builds the sale receipt top to bottom. The title, copy note, related receipt, discount,
    /// second payment and change blocks appear only when their data is set.
    /// </summary>
    public static string Format(ReceiptData d, int width = 32)
    {
        var sb = new StringBuilder();

        CenterLine(sb, d.StoreName, width);
        if (d.StoreAddress.Length > 0)
            CenterLine(sb, d.StoreAddress, width);
        Rule(sb, width);

        if (d.DocTitle is not null)
        {
            CenterLine(sb, LocalizationSource.TitlePrefix() + d.DocTitle + LocalizationSource.TitleSuffix(), width);
            Rule(sb, width);
        }

        if (!string.IsNullOrWhiteSpace(d.CopyNote))
            CenterLine(sb, d.CopyNote!, width);

        LR(sb, LocalizationSource.ReceiptNo(), d.InvoiceNumber, width);
        if (d.RefText is not null)
            LR(sb, LocalizationSource.RelatedReceipt(), d.RefText, width);
        LR(sb, LocalizationSource.Date(), d.DateText, width);
        Rule(sb, width);

        foreach (var line in d.Lines)
        {
            foreach (var part in WrapText(line.Name, width))
                sb.AppendLine(part);
            LR(sb,
               $"  {line.Qty} x {line.UnitPrice.ToString("#,##0.00", Tr)}",
               line.LineTotal.ToString("#,##0.00", Tr) + LocalizationSource.Currency(),
               width);
        }

        Rule(sb, width);
        foreach (var v in d.VatBreakdown)
        {
            // The rate uses "0.#", so a whole rate such as 18 prints with no decimal part and any
            // other rate keeps one decimal digit.
            LR(sb,
               $"{LocalizationSource.VatRatePrefix()}{v.Rate:0.#}{LocalizationSource.VatRateSuffix()}",
               v.Vat.ToString("#,##0.00", Tr) + LocalizationSource.Currency(),
               width);
        }
        if (d.Discount > 0m)
        {
            // The subtotal is rebuilt as Total + Discount, so Total is already after the discount:
            // Total 90 and Discount 10 print a subtotal of 100.00 and a discount of minus 10.00.
            LR(sb, LocalizationSource.Subtotal(),
               (d.Total + d.Discount).ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
            LR(sb, LocalizationSource.Discount(),
               LocalizationSource.Minus() + d.Discount.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        }
        LR(sb, LocalizationSource.Total(), d.Total.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);

        var label = d.PaymentLabel ?? LocalizationSource.Payment();
        // For a split payment, the first method is shown as Total minus the second amount: Total
        // 100 with 30 on the second method prints 70.00 and 30.00. Otherwise only the payment type
        // is printed, with no amount.
        if (d.Payment2Type is not null && d.Payment2Amount > 0m)
        {
            LR(sb, label + LocalizationSource.Separator() + d.PaymentType,
                (d.Total - d.Payment2Amount).ToString("#,##0.00", Tr) + LocalizationSource.Currency(),
                width);
            LR(sb, label + LocalizationSource.Separator() + d.Payment2Type,
                d.Payment2Amount.ToString("#,##0.00", Tr) + LocalizationSource.Currency(),
                width);
        }
        else
        {
            LR(sb, label, d.PaymentType, width);
        }
        // When there is no change, the amount received is not printed either.
        if (d.Change > 0m)
        {
            LR(sb, LocalizationSource.Received(), d.Paid.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
            LR(sb, LocalizationSource.Change(), d.Change.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        }
        Rule(sb, width);
        if (d.Footer.Length > 0)
            CenterLine(sb, d.Footer!, width);

        return sb.ToString();
    }

    /// <summary>
    /// Cari ödeme makbuzu / tahsilat fişi (termal şerit). Uzun isim
    /// satırları <see cref="WrapText"/> ile sarılır.
    /// </summary>
    public static string FormatVoucher(VoucherData d, int width = 32)
    {
        var sb = new StringBuilder();
        CenterLine(sb, d.StoreName, width);
        if (d.StoreAddress.Length > 0)
            CenterLine(sb, d.StoreAddress, width);
        Rule(sb, width);
        CenterLine(sb, LocalizationSource.TitlePrefix() + d.DocTitle + LocalizationSource.TitleSuffix(), width);
        Rule(sb, width);
        if (!string.IsNullOrWhiteSpace(d.CancelNote))
            CenterLine(sb, d.CancelNote!, width);
        if (!string.IsNullOrWhiteSpace(d.CopyNote))
            CenterLine(sb, d.CopyNote!, width);
        LR(sb, LocalizationSource.VoucherNo(), d.ReceiptNo, width);
        LR(sb, LocalizationSource.Date(), d.DateText, width);
        foreach (var line in WrapText(LocalizationSource.CustomerPrefix() + d.CustomerName, width))
            sb.AppendLine(line);
        Rule(sb, width);
        LR(sb, LocalizationSource.Amount(), d.Amount.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        foreach (var line in WrapText(MoneyText.Yaziyla(d.Amount), width))
            sb.AppendLine(line);
        LR(sb, LocalizationSource.Payment(), d.PaymentMethod, width);
        Rule(sb, width);
        // The previous and new balances are printed as given; nothing here checks that they differ
        // by Amount.
        LR(sb, LocalizationSource.PreviousBalance(), d.PreviousBalance.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        LR(sb, LocalizationSource.AmountPaid(), d.Amount.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        LR(sb, LocalizationSource.NewBalance(), d.NewBalance.ToString("#,##0.00", Tr) + LocalizationSource.Currency(), width);
        Rule(sb, width);
        if (d.CollectedBy.Length > 0)
            LR(sb, LocalizationSource.CollectedBy(), d.CollectedBy, width);
        // The signature line is followed by an empty line that leaves room to sign.
        sb.AppendLine(LocalizationSource.SignatureLine());
        sb.AppendLine();
        Rule(sb, width);
        if (d.Footer.Length > 0)
            CenterLine(sb, d.Footer!, width);
        return sb.ToString();
    }

    private static void CenterLine(StringBuilder sb, string text, int width)
    {
        foreach (var part in WrapText(text, width))
            sb.AppendLine(Center(part, width));
    }

    private static void Rule(StringBuilder sb, int width)
        => sb.AppendLine(new string('-', width));

    /// <summary>
    /// Pushes the value against the right edge by filling the gap with spaces: at width 32, a
    /// 7-char label and a 10-char value get 15 spaces. When the two don't fit with at least one
    /// space, they are joined with the separator and cut to at most width characters, so the end of
    /// the value can be lost.
    /// </summary>
    private static void LR(StringBuilder sb, string left, string right, int width)
    {
        var gap = width - left.Length - right.Length;
        if (gap >= 1)
            sb.AppendLine(left + new string(' ', gap) + right);
        else
            sb.AppendLine((left + LocalizationSource.Separator() + right)[..Math.Min(width, left.Length + right.Length + 1)]);
    }

    /// <summary>
    /// Pads on the left only, and integer division puts any odd leftover on the right: 5 chars at
    /// width 32 get 13 spaces. Text longer than the width gets no padding.
    /// </summary>
    private static string Center(string text, int width)
    {
        var pad = Math.Max(0, (width - text.Length) / 2);
        return new string(' ', pad) + text;
    }

    /// <summary>
    /// Trims the text, then cuts it every width characters with no regard for word breaks: 70
    /// characters at width 32 give pieces of 32, 32 and 6. Empty or all-whitespace text yields
    /// nothing, so callers add no line for it.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, int width)
    {
        text = text.Trim();
        while (text.Length > width)
        {
            yield return text[..width];
            text = text[width..];
        }
        if (text.Length > 0)
            yield return text;
    }
}
