using System;
using System.Windows;

namespace CybeZa.WPF.Views.Sales;

// Shows the receipt text so it can be checked, and printed again when a
// print action is given.
public partial class ReceiptPreviewWindow : Window
{
    private readonly Func<bool>? _printAction;

    private ReceiptPreviewWindow(string receiptText, string title, Func<bool>? printAction)
    {
        InitializeComponent();
        Title = title;
        ReceiptTextBlock.Text = receiptText;
        _printAction = printAction;
        // Without a print action the window is preview-only, so the button is hidden.
        PrintButton.Visibility = printAction is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public static void Show(string receiptText, string title, Func<bool>? printAction)
    {
        // Blocks until closed; owning it to the main window keeps it above that window.
        new ReceiptPreviewWindow(receiptText, title, printAction) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    // A failed print leaves the window open, so the receipt can be printed
    // again once the printer is available.
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_printAction is null) return;
        var ok = _printAction();
        StatusTextBlock.Text = ok
            ? "✓ Fiş yazıcıya gönderildi."
            : "⚠ Yazdırılamadı — iptal edildi ya da yazıcı hatası oluştu; yeniden deneyebilirsiniz.";
        // Both brush keys must exist in the resources, since FindResource throws when a key is
        // missing.
        StatusTextBlock.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "EzpInk3Brush" : "EzpWarning600Brush");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
