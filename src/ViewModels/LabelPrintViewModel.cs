/*
 * Lets the user search products, build a list of labels with a quantity per product, preview the
 * first A4 page and print every page. Changes to the selection, to a row, to the template or to
 * the store-name switch all lead to Refresh, which recounts labels and pages and rebuilds the
 * preview. BuildPrintQueue turns quantities into one entry per label. BuildPageVisual places one
 * page's share of that queue on an A4 canvas, and PrintLabels uses both methods to print.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Printing;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Etiket Yazdır ekranı.
/// </summary>
public partial class LabelPrintViewModel : BaseViewModel
{
    /// <summary>
    /// A4 (210 × 297 mm) in device-independent units at 96 per inch, for example 210 / 25.4 × 96 ≈
    /// 793.7.
    /// </summary>
    private const double A4WidthDip  = 793.7;
    private const double A4HeightDip = 1122.5;

    private readonly ProductService _svc = new(() => new Data.EczaDbContext());
    /// <summary>
    /// The store name is read once, when the view model is created, so later settings changes do
    /// not reach this screen.
    /// </summary>
    private readonly string _storeName = SettingsService.Load().StoreName;

    public ObservableCollection<ProductRow> Results { get; } = new();
    public ObservableCollection<LabelSelectionRow> Selection { get; } = new();
    public List<LabelTemplate> Templates { get; } = LabelTemplates.All;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private LabelTemplate _selectedTemplate = null!;
    [ObservableProperty] private bool _showStoreName = true;

    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private string _info = "";
    [ObservableProperty] private System.Windows.FrameworkElement? _previewVisual;

    public LabelPrintViewModel()
    {
        // This sets the backing field, so no change callback runs. Refresh below needs a template,
        // so Templates must have at least one entry.
        _selectedTemplate = Templates[0];
        Selection.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    public void AddProduct(ProductRow row)
    {
        // Adding a product that is already selected raises its quantity instead of adding a second
        // row.
        var existing = Selection.FirstOrDefault(s => s.ProductId == row.Id);
        if (existing is not null) existing.Quantity++;
        else
        {
            var newRow = new LabelSelectionRow
            {
                ProductId = row.Id,
                Name = row.Name,
                Barcode = row.Barcode,
                Price = row.Price,
            };
            // Quantity changes on the row, such as from the step commands, run Refresh again
            // through this subscription.
            newRow.PropertyChanged += (_, _) => Refresh();
            Selection.Add(newRow);
        }
        Refresh();
    }

    public void AddProductById(int productId)
    {
        var detail = _svc.GetDetail(productId);
        // An id with no product is ignored without any message.
        if (detail is null) return;
        AddProduct(new ProductRow(detail.Id, detail.Name, detail.Barcode, detail.Category,
            detail.Quantity, detail.Price, detail.VatRate, detail.IsService, detail.QuickKey));
    }

    [RelayCommand]
    private void AddResult(ProductRow? row)
    {
        if (row is not null) AddProduct(row);
    }

    [RelayCommand]
    private void IncrementQty(LabelSelectionRow row)
    {
        row.Quantity++;
    }

    [RelayCommand]
    private void DecrementQty(LabelSelectionRow row)
    {
        // The quantity never goes below 1 here; a row leaves the selection only through
        // RemoveSelection or Clear.
        if (row.Quantity > 1) row.Quantity--;
    }

    [RelayCommand]
    private void RemoveSelection(LabelSelectionRow row)
    {
        Selection.Remove(row);
        Refresh();
    }

    [RelayCommand]
    private void Clear()
    {
        Selection.Clear();
        Refresh();
    }

    partial void OnSearchTextChanged(string value)
    {
        Results.Clear();
        // Null or whitespace-only text clears the results without a query; other text asks the
        // service for at most 20 matches.
        var term = (value ?? "").Trim();
        if (term.Length == 0) return;

        foreach (var r in _svc.Search(term, take: 20))
            Results.Add(r);
    }

    partial void OnSelectedTemplateChanged(LabelTemplate value) => Refresh();

    partial void OnShowStoreNameChanged(bool value) => Refresh();

    private List<LabelSelectionRow> BuildPrintQueue()
    {
        // Each row is added once per label, as the same object, so quantities of 2 and 3 give a
        // queue of 5.
        var queue = new List<LabelSelectionRow>();
        foreach (var sel in Selection)
            for (int i = 0; i < sel.Quantity; i++)
                queue.Add(sel);
        return queue;
    }

    private void Refresh()
    {
        IsEmpty = Selection.Count == 0;

        int total = Selection.Sum(s => s.Quantity);
        // The minimum of 1 keeps the division defined if a template reports zero cells.
        int perPage = Math.Max(1, SelectedTemplate.CellsPerPage);
        // For example, 25 labels at 24 per page give 2 pages. An empty selection gives 0 pages and
        // a blank preview.
        int pages = (int)Math.Ceiling(total / (double)perPage);
        SummaryText = $"Toplam {total} etiket · {pages} sayfa";

        // İlk sayfa için önizleme hazırla
        PreviewVisual = BuildPageVisual(BuildPrintQueue(), 0);
    }

    private System.Windows.FrameworkElement BuildPageVisual(List<LabelSelectionRow> queue, int pageIndex)
    {
        var canvas = new Canvas { Width = A4WidthDip, Height = A4HeightDip, Background = System.Windows.Media.Brushes.White };

        var tpl = SelectedTemplate;
        int perPage = Math.Max(1, tpl.CellsPerPage);
        // With 24 per page, page 1 covers queue indices 24 to 47, cut short at the end of the
        // queue; cell positions start again at 0 on each page.
        int start = pageIndex * perPage;
        int end = Math.Min(queue.Count, start + perPage);
        // Null tells the label factory to leave out the store name.
        var store = ShowStoreName ? _storeName : null;

        for (int i = start; i < end; i++)
        {
            var item = queue[i];
            var (x, y) = tpl.CellPosition(i - start);
            var label = LabelVisualFactory.CreateLabel(
                item.Name, item.Price, item.Barcode,
                tpl.LabelWDip, tpl.LabelHDip, store);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            canvas.Children.Add(label);
        }

        // The canvas is not in a visual tree, so layout is run by hand at A4 size before it is
        // shown or printed.
        canvas.Measure(new System.Windows.Size(A4WidthDip, A4HeightDip));
        canvas.Arrange(new System.Windows.Rect(0, 0, A4WidthDip, A4HeightDip));

        return canvas;
    }

    [RelayCommand]
    private void PrintLabels()
    {
        var queue = BuildPrintQueue();
        if (queue.Count == 0)
        {
            Info = "Önce en az bir ürün ekleyin.";
            return;
        }

        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            // If the dialog is cancelled, the method returns and Info is not changed.
            if (dialog.ShowDialog() != true) return;

            int perPage = Math.Max(1, SelectedTemplate.CellsPerPage);
            int pages = (int)Math.Ceiling(queue.Count / (double)perPage);

            string systemDoc = "DraleNia Etiketleri";

            // One page is printed directly as a visual. With more pages, each page is wrapped in a
            // FixedPage and added to one document, which prints through its paginator.
            if (pages <= 1)
            {
                var page = BuildPageVisual(queue, 0);
                dialog.PrintVisual(page, systemDoc);
            }
            else
            {
                var fixedDocument = new System.Windows.Documents.FixedDocument();
                for (int p = 0; p < pages; p++)
                {
                    var page = BuildPageVisual(queue, p);

                    var fixedPage = new System.Windows.Documents.FixedPage
                    {
                        Width = A4WidthDip,
                        Height = A4HeightDip
                    };
                    fixedPage.Children.Add(page);
                    fixedPage.Measure(new System.Windows.Size(A4WidthDip, A4HeightDip));
                    fixedPage.Arrange(new System.Windows.Rect(0, 0, A4WidthDip, A4HeightDip));

                    var pageContent = new System.Windows.Documents.PageContent();
                    ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                    fixedDocument.Pages.Add(pageContent);
                }

                dialog.PrintDocument(fixedDocument.DocumentPaginator, systemDoc);
            }

            Info = $"✓ Yazdırıldı: {queue.Count} etiket, {pages} sayfa";
        }
        catch (System.Exception ex)
        {
            // Any failure after the empty check, including one from the dialog, is shown in Info
            // and not thrown.
            Info = "Yazdırma hatası: " + ex.Message;
        }
    }
}
