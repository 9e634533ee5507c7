/*
 * Shows a modal question for a cart item whose price changed and returns the answer as a
 * PriceChoice.
 */
using System.Windows;

namespace CybeZa.WPF.Views.Sales;

/// <summary>Fiyat değişikliği cevabı; varsayılan (0) eski fiyatı korur.</summary>
public enum PriceChoice { Keep, Permanent, ThisSaleOnly }

// Sepette fiyatı değişen ürün için: kalıcı mı, yalnız bu satışta mı, vazgeç mi?
public partial class PriceChoiceWindow : Window
{
    /// <summary>
    /// Starts as Keep, so Cancel, the title-bar close or any other close without the two choice
    /// buttons returns Keep.
    /// </summary>
    private PriceChoice _choice = PriceChoice.Keep;

    private PriceChoiceWindow(string productName, decimal oldPrice, decimal newPrice)
    {
        InitializeComponent();
        ProductText.Text = productName;
        // N2 formats both prices with the current culture's separators and two decimals.
        PriceText.Text = $"₺{oldPrice:N2} → ₺{newPrice:N2}";
    }

    public static PriceChoice Open(string productName, decimal oldPrice, decimal newPrice)
    {
        var win = new PriceChoiceWindow(productName, oldPrice, newPrice) { Owner = Application.Current?.MainWindow };
        win.ShowDialog();
        // Read after ShowDialog returns, that is, after a button handler or the user has closed
        // the window.
        return win._choice;
    }

    private void Permanent_Click(object sender, RoutedEventArgs e) { _choice = PriceChoice.Permanent; Close(); }
    private void ThisSale_Click(object sender, RoutedEventArgs e) { _choice = PriceChoice.ThisSaleOnly; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
