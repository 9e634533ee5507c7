/*
 * Builds an .xlsx workbook in memory with ClosedXML, one worksheet per AddSheet call, and writes
 * it to disk only when Save is called. AddSheet fills rows 1–2 of each sheet with the store name
 * and the title. Callers then place any number of tables with WriteTable at rows they choose. The
 * builder keeps no row cursor, so each startRow must lie past earlier content. SetCellValue keeps
 * numeric and date types, and column widths are refit after every table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace CybeZa.WPF.Services.Reporting;

public class ExcelReportBuilder
{
    // Para sütunlarının sayı biçimi.
    private const string MoneyFormat = "#,##0.00 ₺";

    private static readonly XLColor HeaderFill = XLColor.FromHtml("#1976D2");
    private static readonly XLColor AltRowFill = XLColor.FromHtml("#EBF3FE");

    /// <summary>
    /// Every sheet added lives in this single workbook until Save writes them all.
    /// </summary>
    private readonly XLWorkbook _workbook = new();
    private readonly string _reportTitle;
    private readonly string? _periodText;

    /// <param name="reportTitle">Rapor başlığı — ikinci satırda yazılır (ör. "Satış Raporu").</param>
    /// <param name="periodText">Dönem notu — verilirse başlığın yanına eklenir.</param>
    public ExcelReportBuilder(string reportTitle, string? periodText)
    {
        _reportTitle = reportTitle;
        _periodText = periodText;
    }

    /// <summary>
    /// Yeni bir sayfa ekler; ilk satıra mağaza adını, ikinci satıra rapor başlığını ve dönemi yazar.
    /// </summary>
    public IXLWorksheet AddSheet(string name)
    {
        var ws = _workbook.Worksheets.Add(name);
        // Settings are loaded on every AddSheet call, so each sheet shows the store name current
        // at that moment.
        var settings = SettingsService.Load();

        var titleCell = ws.Cell(1, 1);
        titleCell.Value = settings.StoreName;
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 14;

        var subtitleCell = ws.Cell(2, 1);
        // Without a period the subtitle is just the title; otherwise the two are joined with a
        // dash.
        subtitleCell.Value = _periodText is null ? _reportTitle : $"{_reportTitle} — {_periodText}";
        subtitleCell.Style.Font.FontColor = XLColor.Gray;

        return ws;
    }

    /// <summary>
    /// The layout from startRow is: section title, header row, one row per data array, then the
    /// optional total row. For startRow 4 with three rows, the title is at 4, headers at 5, data at
    /// 6–8 and the total at 9. moneyColumns holds 0-based array indexes, not Excel column numbers.
    /// </summary>
    public void WriteTable(IXLWorksheet ws, int startRow, string sectionTitle,
        string[] headers, IEnumerable<object?[]> rows,
        int[]? moneyColumns = null, object?[]? totalRow = null)
    {
        moneyColumns ??= [];

        int row = startRow;
        var sectionCell = ws.Cell(row, 1);
        sectionCell.Value = sectionTitle;
        sectionCell.Style.Font.Bold = true;
        sectionCell.Style.Font.FontSize = 11;
        row++;

        for (int c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(row, c + 1);
            cell.Value = headers[c];
            cell.Style.Fill.BackgroundColor = HeaderFill;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Font.Bold = true;
        }
        row++;

        // The rows are materialised once so they can be indexed for the alternate-row shading.
        var rowList = rows.ToList();
        for (int r = 0; r < rowList.Count; r++)
        {
            var data = rowList[r];
            // Each row writes only as many cells as its own array holds, so shorter rows leave
            // trailing cells empty.
            for (int c = 0; c < data.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                SetCellValue(cell, data[c]);
                if (moneyColumns.Contains(c)) cell.Style.NumberFormat.Format = MoneyFormat;
            }

            // PDF'te zebra rengi var, Excel'de yoktu — görsel olarak tutarsızdı.
            if (r % 2 == 1) ws.Range(row, 1, row, data.Length).Style.Fill.BackgroundColor = AltRowFill;
            // The shading starts at the second data row (r = 1) and covers only as many columns as
            // that row has values.
            row++;
        }

        if (totalRow is not null)
        {
            for (int c = 0; c < totalRow.Length; c++)
            {
                var cell = ws.Cell(row, c + 1);
                SetCellValue(cell, totalRow[c]);
                cell.Style.Font.Bold = true;
                cell.Style.Border.TopBorder = XLBorderStyleValues.Double;
                if (moneyColumns.Contains(c)) cell.Style.NumberFormat.Format = MoneyFormat;
            }
        }

        // The refit runs over every used column on the sheet, so earlier tables are refit as well.
        AutoFit(ws);
    }

    private static void AutoFit(IXLWorksheet ws)
    {
        // Sütun genişliği içeriğe göre ayarlanır ve 10–50 arasında tutulur.
        foreach (var col in ws.ColumnsUsed(XLCellsUsedOptions.AllContents))
        {
            col.AdjustToContents();
            // After AdjustToContents the width is clamped to 10–50.
            if (col.Width < 10) col.Width = 10;
            if (col.Width > 50) col.Width = 50;
        }
    }

    // Sayılar ve tarihler kendi türleriyle yazılır ki Excel bunları metin değil değer olarak tanısın.
    private static void SetCellValue(IXLCell cell, object? value)
    {
        // A null leaves the cell untouched rather than writing an empty string.
        if (value is null) return;
        switch (value)
        {
            case string s: cell.Value = s; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case decimal dec: cell.Value = dec; break;
            case double d: cell.Value = d; break;
            case DateTime dt: cell.Value = dt; break;
            case bool b: cell.Value = b; break;
            // Any other type is written as its ToString text, so Excel will treat it as text.
            default: cell.Value = value.ToString() ?? string.Empty; break;
        }
    }

    public void Save(string path)
    {
        _workbook.SaveAs(path);
    }
}
