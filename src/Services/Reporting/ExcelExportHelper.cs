using Microsoft.Win32;
namespace CybeZa.WPF.Services.Reporting;

/// <summary>
/// Excel dışa aktarımı için kaydetme diyaloğu. Diyalog iptal edilirse null döner;
/// kaydedilince kaydedilen dosyanın yolunu içeren bir durum metni döner.
/// </summary>
public static class ExcelExportHelper
{
    public static string? SaveWithDialog(ExcelReportBuilder builder, string suggestedFileName)
    {
        var dlg = new SaveFileDialog
        {
            FileName = suggestedFileName,
            Filter = "Excel (*.xlsx)|*.xlsx",
        };

        // ShowDialog returns bool?, so both false and null count as cancelled.
        if (dlg.ShowDialog() != true) return null;

        // There is no catch here, so a failing save propagates to the caller.
        builder.Save(dlg.FileName);
        return $"Rapor kaydedildi: {dlg.FileName}";
    }
}
