/*
 * Runs a wizard that imports an e-Fatura XML file. SelectFile reads and parses the file, and
 * LoadInvoice matches the invoice to a stored supplier and builds editable line view models, whose
 * inclusion and quantity keep the summary counters current. Import checks the included lines,
 * builds one decision per line and sends them to the import service with the invoice and the
 * selected supplier, then resets the form. The _invoice field and the Lines collection hold the
 * state that these commands share. Failures from reading, parsing, adding a supplier or importing
 * are shown through Info.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.EFatura;
using MsgBox = System.Windows.MessageBox;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// e-Fatura XML içe aktarma wizard'ının ViewModel'i.
/// XML'i okur (UBL-TR Invoice1), mevcut cari/kartlarla eşleştirip önizleme kurar
/// ve kullanıcı onayıyla veritabanını güncelleyen servisi tetikler.
/// </summary>
public partial class EFaturaImportViewModel : BaseViewModel
{
    /// <summary>
    /// Each service gets a parameterless factory delegate, and the type that new() creates is
    /// inferred from that service's constructor parameter.
    /// </summary>
    private readonly CariService _cariSvc = new(() => new());
    private readonly CategoryService _categorySvc = new(() => new());
    private readonly EFaturaImportService _importSvc = new(() => new());

    /// <summary>
    /// Holds the invoice being previewed. It is null before a file loads and again after ResetForm,
    /// and both CanImport and Import check it.
    /// </summary>
    private UblInvoice? _invoice;

    public EFaturaImportViewModel()
    {
        LoadSuppliers();
        LoadCategories();
    }

    public ObservableCollection<SupplierOption> Suppliers { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();
    public decimal[] VatRates { get; } = { 0m, 1m, 8m, 10m, 18m, 20m };
    public ObservableCollection<EFaturaLineViewModel> Lines { get; } = new();

    [ObservableProperty] private bool _hasInvoice;
    [ObservableProperty] private string? _loadedFileName;

    [ObservableProperty] private string _invoiceNo = "";
    [ObservableProperty] private string _issueDate = "";
    [ObservableProperty] private string _supplierName = "";
    [ObservableProperty] private string? _supplierVkn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedSupplier), nameof(SupplierStatusText))]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private SupplierOption? _selectedSupplier;

    [ObservableProperty] private int _matchedCount;
    [ObservableProperty] private int _newCount;
    [ObservableProperty] private int _skippedCount;
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private string? _info;

    public bool HasSelectedSupplier => SelectedSupplier is not null;
    public string SupplierStatusText => HasSelectedSupplier
        ? "✓ " + SelectedSupplier!.Name + " olarak eşleşti"
        : "Tedarikçi kayıtlı değil";

    /// <summary>
    /// This is a computed property, so RecalcSummary raises its change notice itself after updating
    /// the four values it reads.
    /// </summary>
    public string SummaryText => $"{MatchedCount} eşleşen · {NewCount} yeni kart · {SkippedCount} atlanacak — Toplam ₺{TotalAmount:N2} (KDV dahil)";

    // ─── Veri ───

    private void LoadSuppliers()
    {
        Suppliers.Clear();
        foreach (var s in _cariSvc.GetSuppliers()) Suppliers.Add(s);
    }

    private void LoadCategories()
    {
        Categories.Clear();
        foreach (var c in _categorySvc.GetAll()) Categories.Add(c.Name);
    }

    // ─── Komutlar ───

    [RelayCommand]
    private void SelectFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "e-Fatura XML (*.xml)|*.xml"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
        // current preview as it was.
        if (dialog.ShowDialog() != true) return;

        string xml;
        try { xml = File.ReadAllText(dialog.FileName); }
        catch (Exception ex) { Info = "Dosya okunamadı: " + ex.Message; return; }

        UblInvoice inv;
        // Only InvalidOperationException from the parser is caught and shown; other exception
        // types propagate.
        try { inv = UblInvoiceParser.Parse(xml); }
        catch (InvalidOperationException ex) { Info = ex.Message; return; }

        // The file name is set only after a successful parse, so a failed file leaves the previous
        // invoice on screen.
        LoadedFileName = Path.GetFileName(dialog.FileName);
        LoadInvoice(inv);
    }

    private void LoadInvoice(UblInvoice inv)
    {
        _invoice = inv;
        InvoiceNo = inv.InvoiceNo;
        IssueDate = inv.IssueDate;
        SupplierName = inv.SupplierName;
        SupplierVkn = inv.SupplierVkn;

        // Suppliers and categories are reloaded on every load, so records added since construction
        // can match.
        LoadSuppliers();
        LoadCategories();

        // If the returned id is not in the reloaded list, FirstOrDefault yields null and the
        // supplier shows as unregistered.
        var matchedSupplierId = _importSvc.FindSupplier(inv);
        SelectedSupplier = matchedSupplierId is null
            ? null
            : Suppliers.FirstOrDefault(s => s.Id == matchedSupplierId.Value);

        // Abone ol-boz: satır önizlemesi her satır için yeniden kurulacak
        foreach (var old in Lines) old.PropertyChanged -= LineChanged;
        // Handlers are detached before Clear so that discarded rows stop triggering RecalcSummary.
        Lines.Clear();
        foreach (var p in _importSvc.BuildPreview(inv))
        {
            var vm = new EFaturaLineViewModel(p);
            vm.PropertyChanged += LineChanged;
            Lines.Add(vm);
        }

        HasInvoice = true;
        Info = null;
        RecalcSummary();
        // CanImport reads _invoice, a plain field with no change notification, so the command is
        // refreshed by hand.
        ImportCommand.NotifyCanExecuteChanged();
    }

    private void LineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only inclusion and quantity feed the counts and the total, so other edits such as
        // category or price don't recalculate.
        if (e.PropertyName is nameof(EFaturaLineViewModel.Included) or nameof(EFaturaLineViewModel.QuantityText))
            RecalcSummary();
    }

    private void RecalcSummary()
    {
        MatchedCount = Lines.Count(l => l.Included && l.Match == LineMatch.Existing);
        NewCount = Lines.Count(l => l.Included && l.Match == LineMatch.New);
        SkippedCount = Lines.Count(l => !l.Included);
        // An unparseable quantity adds 0. For example, a unit gross of 12.50 with quantity "4"
        // adds 50.00.
        TotalAmount = Lines.Where(l => l.Included).Sum(l => l.UnitGross * (l.ParsedQuantity ?? 0));
        OnPropertyChanged(nameof(SummaryText));
    }

    [RelayCommand]
    private void AddSupplier()
    {
        try
        {
            // The supplier is created from the invoice's name and VKN. Selecting the new id
            // afterwards enables Import through NotifyCanExecuteChangedFor.
            var id = _cariSvc.AddSupplier(SupplierName, null, SupplierVkn);
            LoadSuppliers();
            SelectedSupplier = Suppliers.FirstOrDefault(s => s.Id == id);
            Info = null;
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    private bool CanImport => _invoice is not null && SelectedSupplier is not null;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private void Import()
    {
        // Repeats the CanExecute condition, since the method can still be reached while the
        // command is disabled.
        if (_invoice is null || SelectedSupplier is null) return;

        // Every included line is checked before any decision is built, so the first invalid line
        // stops the import and nothing is sent.
        foreach (var l in Lines.Where(l => l.Included))
        {
            if (l.ParsedQuantity is null)
            {
                Info = $"'{l.ProductName}' için adet geçersiz — sıfırdan büyük tam sayı olmalı.";
                return;
            }
            if (l.IsNew && l.ParsedSalePrice is null)
            {
                Info = $"'{l.ProductName}' için satış fiyatı gerekli.";
                return;
            }
        }

        var decisions = new List<ImportLineDecision>(Lines.Count);

        // Skipped lines also get a decision. Lines keeps the order that BuildPreview returned, so
        // LineIndex i points to the same preview entry.
        for (var i = 0; i < Lines.Count; i++)
        {
            var l = Lines[i];
            // Only new lines carry a trimmed category (blank becomes null) and a sale price;
            // existing lines send a sale price of 0.
            decisions.Add(new ImportLineDecision(
                LineIndex: i,
                Skip: !l.Included,
                Category: l.IsNew && !string.IsNullOrWhiteSpace(l.Category) ? l.Category.Trim() : null,
                SalePrice: l.IsNew ? l.ParsedSalePrice ?? 0m : 0m,
                VatRate: l.VatRate,
                QuantityOverride: l.ParsedQuantity ?? 0
            ));
        }

        try
        {
            var result = _importSvc.Execute(new ImportRequest(
                _invoice,
                decisions,
                SelectedSupplier.Id
            ));

            // The invoice number is captured first because ResetForm sets _invoice to null.
            var invoiceNo = _invoice.InvoiceNo;
            ResetForm();
            Info = $"✓ Fatura {invoiceNo} aktarıldı: {result.CreatedProducts} yeni kart, {result.MatchedProducts} ürüne stok girişi, toplam ₺{result.Total:N2}";
        }
        catch (InvalidOperationException ex)
        {
            // On failure the form is kept, so the user can correct it and retry.
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        ResetForm(clearInfo: true);
    }

    /// <summary>
    /// By default Info is kept, so the success message that Import sets survives; Clear passes true
    /// to remove it.
    /// </summary>
    private void ResetForm(bool clearInfo = false)
    {
        _invoice = null;
        InvoiceNo = "";
        IssueDate = "";
        SupplierName = "";
        SupplierVkn = null;
        LoadedFileName = null;
        SelectedSupplier = null;
        foreach (var old in Lines) old.PropertyChanged -= LineChanged;
        Lines.Clear();
        // With Lines empty, this sets all counts and the total to zero.
        RecalcSummary();
        HasInvoice = false;
        if (clearInfo) Info = null;
        ImportCommand.NotifyCanExecuteChanged();
    }
}
