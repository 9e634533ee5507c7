/*
 * Static helpers for the collections tab that edit or cancel collection entries, cancel
 * opening-balance entries and reprint vouchers. Each action checks the entry's type string before
 * it calls the ledger service, and edit and both cancel paths first check a permission through
 * Permissions.EnsureCode. The two cancel methods need two clicks. The caller stores the armed id
 * returned in the tuple and passes it back on the next click. A first click on an entry arms it,
 * and a second click on the same id performs the cancel and clears the arm. Every path returns a
 * message for display.
 */
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.Views.Customers;

namespace CybeZa.WPF.ViewModels;

// Tahsilatlar sekmesi düzeltme/iptal işlemlerinin ince delegasyonu.
public static class CollectionRowActions
{
    /// <summary>
    /// Edit and collection cancel share this permission, while opening balances use their own code.
    /// </summary>
    public const string PermissionAction = "Tahsilat düzeltme";
    private const string PermissionCode = "eylem.tahsilat_duzelt";
    // Tip koruması: yanlış türdeki satırı reddet;
    // zaten iptal edilmiş satırda ayrı, nedeni doğru mesaj.
    public const string WrongTypeMessage = "Yalnız tahsilat kayıtları düzeltilebilir/iptal edilebilir.";
    private const string AlreadyCancelledMessage = "Bu tahsilat zaten iptal edilmiş.";
    public const string OpeningPermissionCode = "eylem.devir_bakiye";
    public const string OpeningPermissionAction = "Devir bakiyesi işlemi";

    /// <summary>
    /// Only the cancelled-collection type gets the "already cancelled" text. Every other
    /// non-collection type gets the wrong-type message.
    /// </summary>
    private static string TypeGuardMessage(string type) =>
        type == "Tahsilat (İptal)" ? AlreadyCancelledMessage : WrongTypeMessage;

    public static bool TryEdit(int entryId, string type, decimal amount,
        string customerName, out string? info)
    {
        info = null;
        // When permission is refused, info stays null.
        if (!Permissions.EnsureCode(PermissionCode, PermissionAction)) return false;
        if (type != "Tahsilat") { info = TypeGuardMessage(type); return false; }
        // The result is whatever the edit dialog returns.
        return CollectionEditWindow.Open(entryId, customerName, amount);
    }

    // Silahlı ikinci tık → iptal; mesaj metnini döner.
    public static (bool, int?, string) TryCancel(
        CustomerLedgerService svc, int entryId, string type, decimal amount,
        int? currentArmedId)
    {
        // A refused permission keeps the current arm and returns an empty message.
        if (!Permissions.EnsureCode(PermissionCode, PermissionAction)) return (false, currentArmedId, "");
        if (type != "Tahsilat") return (false, currentArmedId, TypeGuardMessage(type));
        // With nothing armed, a click on entry 7 returns (false, 7, prompt). Clicking 7 again
        // cancels it. Clicking 9 while 7 is armed re-arms to 9.
        if (currentArmedId != entryId)
            return (false, entryId, $"'₺{amount:N2}' tahsilatı İPTAL edilecek — tekrar tıklayın.");
        // Both success and failure clear the arm, so a retry after a failure needs two fresh
        // clicks.
        try { svc.CancelCollection(entryId); return (true, null, "✓ Tahsilat iptal edildi (makbuz numarası korunur)."); }
        catch (Exception ex) { return (false, null, "✗ Tahsilat iptal edilemedi: " + ex.Message); }
    }

    // Devir iptali: tahsilattan ayrı izin kodu ve kendi silahlı durumu.
    // Devir zaten iptal edilmişse CancelOpeningBalance çağrılmaz.
    public static (bool, int?, string) TryCancelOpening(
        CustomerLedgerService svc, int entryId, string type, decimal amount,
        int? currentArmedId)
    {
        if (!Permissions.EnsureCode(OpeningPermissionCode, OpeningPermissionAction))
            return (false, currentArmedId, "");
        // This check runs before the generic type check so that an already-cancelled opening gets
        // its own message.
        if (type == "Devir (İptal)") return (false, currentArmedId, "Bu devir zaten iptal edilmiş.");
        if (type != "Devir") return (false, currentArmedId, "Yalnız devir kayıtları bu menüden iptal edilebilir.");
        // Arming works as in TryCancel, but the caller keeps this armed state separately.
        if (currentArmedId != entryId)
            return (false, entryId, $"'₺{amount:N2}' devri İPTAL edilecek (bakiye geri alınır) — tekrar tıklayın.");
        try { svc.CancelOpeningBalance(entryId); return (true, null, "✓ Devir iptal edildi — doğrusunu yeniden girebilirsiniz."); }
        catch (Exception ex) { return (false, null, "✗ Devir iptal edilemedi: " + ex.Message); }
    }

    // Devir kayıtlarının ve makbuz numarası olmayan kayıtların makbuzu yok.
    public static string TryPrintVoucher(CustomerLedgerService svc, int entryId,
        string type, string? receiptNo)
    {
        // Opening entries and their cancellation entries are rejected before the receipt number is
        // checked.
        if (type is "Devir" or "Devir (İptal)" or "Devir İptali")
            return "Devir kayıtlarının makbuzu olmaz.";
        if (string.IsNullOrEmpty(receiptNo))
            return "Bu kayıt makbuz numarasından önce alınmış — basılacak makbuzu yok.";
        try
        {
            var s = SettingsService.Load();
            var dto = svc.BuildCollectionVoucher(entryId, s, true);
            // Failures from loading settings, building the voucher or printing all come back as a
            // message instead of an exception.
            var ok = ReceiptRouter.Print(ReceiptFormatter.FormatVoucher(dto, 32), s.PrinterName, true,
                "Makbuz " + receiptNo);
            return ok ? "✓ Makbuz yazdırıldı" : "✗ Yazdırma başarısız";
        }
        catch (Exception ex) { return "✗ " + ex.Message; }
    }
}
