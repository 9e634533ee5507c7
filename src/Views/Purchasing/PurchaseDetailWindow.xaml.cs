/*
 * Read-only detail window for one purchase document: Open loads its line items through
 * PurchaseService, then the constructor fills the header texts from the row and binds the items.
 */
using CybeZa.WPF.Services.Data;
using System.Collections.Generic;
using System.Windows;
namespace CybeZa.WPF.Views.Purchasing;

public partial class PurchaseDetailWindow : System.Windows.Window
{
    private PurchaseDetailWindow(PurchaseRow row, List<PurchaseItemRow> items)
    {
        InitializeComponent();

        // Any DocType other than "purchase" is shown as a return, which changes both titles.
        var isReturn = row.DocType != "purchase";
        var title    = isReturn ? "Alış İade" : "Mal Kabul";
        Title = $"{title} Detayı — {row.SupplierName}";

        HeaderText.Text      = $"{title} — {row.SupplierName}";
        InvoiceNoText.Text   = string.IsNullOrWhiteSpace(row.InvoiceNo) ? "—" : row.InvoiceNo;
        DateText.Text        = row.Date;
        LineCountText.Text   = row.LineCount.ToString();
        TotalText.Text       = $"₺{row.Total:N2}";
        ItemsGrid.ItemsSource = items;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    public static void Open(PurchaseRow row)
    {
        var svc   = new PurchaseService(() => new Data.EczaDbContext());
        var items = svc.GetItems(row.Id);
        // Shown modeless with Show, so several detail windows can stay open beside the main
        // window.
        new PurchaseDetailWindow(row, items) { Owner = System.Windows.Application.Current.MainWindow }.Show();
    }
}
