/*
 * Shows one product's stock movements, filtered by a date range and a free-text query. The
 * constructor sets the range from the all-dates preset and loads once. Any change to the start
 * date, end date or search text reloads up to 200 movements for the range. It then filters them in
 * memory by type, invoice number or date text and rebuilds Rows.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Bir ürünün stok hareketleri listesindeki tek satır — tarih aralığı + metin filtresiyle gösterilir.
/// </summary>
public sealed class MovementDisplayRow
{
    public string Date { get; init; } = "";
    public string Type { get; init; } = "";
    public string SignedQuantity { get; init; } = "";
    public int? PrevStock { get; init; }
    public int? NewStock { get; init; }
    public decimal? UnitPrice { get; init; }
    public string InvoiceNo { get; init; } = "";
}

public partial class ProductMovementsViewModel : ObservableObject
{
    private readonly int _productId;
    private readonly StockMovementService _svc;

    public string ProductName { get; }
    public string BarcodeText { get; }

    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;
    [ObservableProperty] private string _searchText = "";

    public ObservableCollection<MovementDisplayRow> Rows { get; } = new();

    public ProductMovementsViewModel(int productId, string productName, string? barcode, StockMovementService svc)
    {
        _productId = productId;
        _svc = svc;
        ProductName = productName;
        // The display label falls back to a fixed text when the barcode is null, empty or
        // whitespace.
        BarcodeText = string.IsNullOrWhiteSpace(barcode) ? "Barkod yok" : "Barkod " + barcode;

        var (from, to) = DateRangePresets.Hesapla(DateRangePreset.Tumu, DateTime.Today);
        // The backing fields are set directly so the change handlers don't fire before the fields
        // above are ready; Refresh is then called once by hand.
        _fromDate = from;
        _toDate = to;
        Refresh();
    }

    partial void OnFromDateChanged(DateTime value) => Refresh();
    partial void OnToDateChanged(DateTime value) => Refresh();
    partial void OnSearchTextChanged(string value) => Refresh();

    private void Refresh()
    {
        // Both bounds are passed to the service as year-month-day strings.
        var from = FromDate.ToString("yyyy-MM-dd");
        var to = ToDate.ToString("yyyy-MM-dd");
        var q = (SearchText ?? "").Trim();

        // The text filter runs after the 200-row cap, so a match outside the fetched rows is never
        // shown.
        var all = _svc.GetForProduct(_productId, from, to, 200);
        var filtered = q.Length == 0
            ? all
            : all.Where(r => Contains(r.Type, q) || Contains(r.InvoiceNo, q) || Contains(r.Date, q)).ToList();

        Rows.Clear();
        foreach (var r in filtered)
        {
            Rows.Add(new MovementDisplayRow
            {
                Date = r.Date,
                Type = r.Type,
                SignedQuantity = (r.Direction < 0 ? "-" : "+") + r.Quantity,
                PrevStock = r.PrevStock,
                NewStock = r.NewStock,
                UnitPrice = r.UnitPrice,
                InvoiceNo = r.InvoiceNo,
            });
        }
    }

    /// <summary>
    /// An empty needle matches everything. A null haystack is treated as empty, so it matches only
    /// an empty needle.
    /// </summary>
    internal static bool Contains(string? hay, string needle) =>
        needle.Length == 0 || (hay ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase);
}
