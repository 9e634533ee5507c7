using System.Globalization;
using System.Text;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// <see cref="ReceiptData"/> değerini termal yazıcı için sabit sütunlu düz
/// metne çevirir.
/// </summary>
public static class ReceiptFormatter
{
    private static readonly CultureInfo Tr = new(LocalizationSource.Tr);

    public static string Format(ReceiptData d, int width = 32)
    {
        var sb = new StringBuilder();

        CenterLine(sb, d.StoreName, width);
        if (d.StoreAddress.Length > 0)
            CenterLine(sb, d.StoreAddress, width);
        Rule(sb, width);

        if (d.DocTitle is not null)
        {
            CenterLine(sb, LocalizationSource.Rcpt1() + d.DocTitle + LocalizationSource.Rcpt2(), width);
            Rule(sb, width);
        }

        if (!string.IsNullOrWhiteSpace(d.CopyNote))
            CenterLine(sb, d.CopyNote!, width);

        LR(sb, LocalizationSource.Rcpt3(), d.InvoiceNumber, width);
        if (d.RefText is not null)
            LR(sb, LocalizationSource.Rcpt4(), d.RefText, width);
        LR(sb, LocalizationSource.Rcpt5(), d.DateText, width);
        Rule(sb, width);

        foreach (var line in d.Lines)
        {
            foreach (var part in WrapText(line.Name, width))
                sb.AppendLine(part);
            LR(sb,
               $"  {line.Qty} x {line.UnitPrice.ToString("#,##0.00", Tr)}",
               line.LineTotal.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(),
               width);
        }

        Rule(sb, width);
        foreach (var v in d.VatBreakdown)
        {
            LR(sb,
               $"{LocalizationSource.Rcpt7()}{v.Rate:0.#}{LocalizationSource.Rcpt8()}",
               v.Vat.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(),
               width);
        }
        if (d.Discount > 0m)
        {
            LR(sb, LocalizationSource.Rcpt9(),
               (d.Total + d.Discount).ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
            LR(sb, LocalizationSource.Rcpt10(),
               LocalizationSource.Rcpt11() + d.Discount.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
        }
        LR(sb, LocalizationSource.Rcpt12(), d.Total.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);

        var label = d.PaymentLabel ?? LocalizationSource.Rcpt13();
        if (d.Payment2Type is not null && d.Payment2Amount > 0m)
        {
            LR(sb, label + LocalizationSource.Rcpt14() + d.PaymentType,
                (d.Total - d.Payment2Amount).ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(),
                width);
            LR(sb, label + LocalizationSource.Rcpt14() + d.Payment2Type,
                d.Payment2Amount.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(),
                width);
        }
        else
        {
            LR(sb, label, d.PaymentType, width);
        }
        if (d.Change > 0m)
        {
            LR(sb, LocalizationSource.Rcpt15(), d.Paid.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
            LR(sb, LocalizationSource.Rcpt16(), d.Change.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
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
        CenterLine(sb, LocalizationSource.Rcpt1() + d.DocTitle + LocalizationSource.Rcpt2(), width);
        Rule(sb, width);
        if (!string.IsNullOrWhiteSpace(d.CancelNote))
            CenterLine(sb, d.CancelNote!, width);
        if (!string.IsNullOrWhiteSpace(d.CopyNote))
            CenterLine(sb, d.CopyNote!, width);
        LR(sb, LocalizationSource.Rcpt17(), d.ReceiptNo, width);
        LR(sb, LocalizationSource.Rcpt5(), d.DateText, width);
        foreach (var line in WrapText(LocalizationSource.Rcpt18() + d.CustomerName, width))
            sb.AppendLine(line);
        Rule(sb, width);
        LR(sb, LocalizationSource.Rcpt19(), d.Amount.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
        foreach (var line in WrapText(MoneyText.Yaziyla(d.Amount), width))
            sb.AppendLine(line);
        LR(sb, LocalizationSource.Rcpt13(), d.PaymentMethod, width);
        Rule(sb, width);
        LR(sb, LocalizationSource.Rcpt20(), d.PreviousBalance.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
        LR(sb, LocalizationSource.Rcpt21(), d.Amount.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
        LR(sb, LocalizationSource.Rcpt22(), d.NewBalance.ToString("#,##0.00", Tr) + LocalizationSource.Rcpt6(), width);
        Rule(sb, width);
        if (d.CollectedBy.Length > 0)
            LR(sb, LocalizationSource.Rcpt23(), d.CollectedBy, width);
        sb.AppendLine(LocalizationSource.Rcpt24());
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

    private static void LR(StringBuilder sb, string left, string right, int width)
    {
        var gap = width - left.Length - right.Length;
        if (gap >= 1)
            sb.AppendLine(left + new string(' ', gap) + right);
        else
            sb.AppendLine((left + LocalizationSource.Rcpt14() + right)[..Math.Min(width, left.Length + right.Length + 1)]);
    }

    private static string Center(string text, int width)
    {
        var pad = Math.Max(0, (width - text.Length) / 2);
        return new string(' ', pad) + text;
    }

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
