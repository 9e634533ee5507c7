/*
 * Lets the user find a source and a target product by name or barcode, shows what merging the
 * source into the target would do, and performs the merge. Typing in either search box refills
 * that side's result list. Picking a product on either side recomputes the preview through the
 * merge service. Each new preview raises the change notices for the properties derived from it. A
 * merge runs only after a Yes confirmation and a permission or boss PIN check; then it removes the
 * source from the market listing if needed and resets every field.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Ürün Birleştirme VM'i — kaynak ve hedef ürün ad/barkod ile aranır, seçilince
/// birleştirme önizlemesi hesaplanır.
/// </summary>
public partial class ProductMergeViewModel : ObservableObject
{
    /// <summary>
    /// Each service gets a factory that builds a new EczaDbContext instance, not one shared context
    /// object.
    /// </summary>
    private readonly ProductService _products = new(() => new CybeZa.WPF.Data.EczaDbContext());
    private readonly ProductMergeService _merge = new(() => new CybeZa.WPF.Data.EczaDbContext());
    private readonly CybeZa.WPF.Services.Market.MarketSyncService _market =
        CybeZa.WPF.Services.Market.MarketSyncService.CreateDefault();

    public ObservableCollection<ProductRow> SourceResults { get; } = new();
    public ObservableCollection<ProductRow> TargetResults { get; } = new();

    [ObservableProperty] private string _sourceSearchText = "";
    [ObservableProperty] private string _targetSearchText = "";

    /// <summary>
    /// This is true only when a preview exists and has no block reason, so a missing preview counts
    /// as not mergeable.
    /// </summary>
    public bool CanMerge => Preview is { BlockReason: null };
    public bool HasPreview => Preview is not null;
    public bool HasWarnings => Preview?.Warnings is { Count: > 0 };
    public string WarningsText => Preview is not null ? string.Join("\n", Preview.Warnings) : "";

    [ObservableProperty] private ProductRow? _selectedSource;
    [ObservableProperty] private ProductRow? _selectedTarget;
    [ObservableProperty] private MergePreview? _preview;
    [ObservableProperty] private string? _info;

    /// <summary>
    /// Alan doluysa DB'den hemen aranır.
    /// </summary>
    partial void OnSourceSearchTextChanged(string value) => Ara(value, SourceResults);

    partial void OnTargetSearchTextChanged(string value) => Ara(value, TargetResults);

    /// <summary>
    /// The list is cleared first, so a blank or whitespace query leaves it empty instead of showing
    /// the old results; otherwise at most 20 matches are added.
    /// </summary>
    private void Ara(string query, ObservableCollection<ProductRow> hedef)
    {
        hedef.Clear();
        var q = (query ?? "").Trim();
        if (q.Length == 0) return;
        foreach (var row in _products.Search(q, 20)) hedef.Add(row);
    }

    [RelayCommand]
    private void PickSource(ProductRow row)
    {
        // A null row is ignored, so the current selection stays in place.
        if (row is not null) SelectedSource = row;
    }

    [RelayCommand]
    private void PickTarget(ProductRow row)
    {
        if (row is not null) SelectedTarget = row;
    }

    partial void OnSelectedSourceChanged(ProductRow? value) => RefreshPreview();
    partial void OnSelectedTargetChanged(ProductRow? value) => RefreshPreview();
    /// <summary>
    /// These computed properties are not observable fields, so they must be raised here or bound
    /// controls would keep showing the old preview's state.
    /// </summary>
    partial void OnPreviewChanged(MergePreview? value)
    {
        OnPropertyChanged(nameof(CanMerge));
        OnPropertyChanged(nameof(HasPreview));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(WarningsText));
    }

    private void RefreshPreview()
    {
        // Any earlier status message is cleared. The preview stays null until both sides are
        // chosen.
        Info = null;
        Preview = SelectedSource is null || SelectedTarget is null
            ? null
            : _merge.Preview(SelectedSource.Id, SelectedTarget.Id);
    }

    [RelayCommand]
    private async Task MergeAsync()
    {
        // The block check is repeated here, and the captured preview is used from this point on,
        // so later changes to Preview cannot change what gets merged.
        if (Preview is not { BlockReason: null } preview) return;

        var onay = System.Windows.MessageBox.Show(
            $"\"{preview.SourceName}\" kartı \"{preview.TargetName}\" kartına birleştirilecek.\n\n" +
            $"Taşınacak: {preview.SalesLines} satış satırı, {preview.PurchaseLines} alış satırı, {preview.SchoolListLines} okul listesi kalemi, {preview.BarcodesToCarry.Count} barkod.\n" +
            $"Yeni stok: {preview.TargetStock} + {preview.SourceStock} = {preview.NewStock}\n\n" +
            "BU İŞLEM GERİ ALINAMAZ. Devam edilsin mi?",
            "Ürün Birleştir — Geri Alınamaz",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (onay != System.Windows.MessageBoxResult.Yes) return;

        // The PIN window opens only when the session lacks the merge permission.
        if (!Session.HasPermission("eylem.urun_birlestir") &&
            !CybeZa.WPF.Views.Users.PatronPinWindow.Confirm("Ürün Birleştirme"))
        {
            Info = "Patron onayı alınamadı.";
            return;
        }

        MergeResult sonuc;
        try
        {
            sonuc = _merge.Execute(preview.SourceId, preview.TargetId);
        }
        catch (Exception ex)
        {
            Info = "✗ Birleştirme yapılamadı: " + ex.Message;
            RefreshPreview(); // önizleme bloğu durumu güncellenmiş olabilir
            return;
        }

        // The market removal runs only after the database merge succeeds, and it is awaited before
        // any state is reset.
        if (sonuc.SourceWasListedOnMarket)
        {
            await _market.RemoveFromMarketAsync(preview.SourceId);
        }

        // Clearing the selections calls RefreshPreview, which sets Info to null, so the success
        // message must be assigned after this reset. Clearing the search texts also empties the
        // lists through Ara.
        SelectedSource = null;
        SelectedTarget = null;
        SourceSearchText = "";
        TargetSearchText = "";
        SourceResults.Clear();
        TargetResults.Clear();
        // The moved line counts come from the execution result, while the stock and barcode
        // figures come from the preview taken before the merge.
        Info = $"✓ \"{preview.SourceName}\" → \"{preview.TargetName}\" birleştirildi — {sonuc.SalesLines} satış, {sonuc.PurchaseLines} alış, {sonuc.SchoolListLines} okul listesi kalemi taşındı; " +
               $"stok {preview.NewStock} oldu, {preview.BarcodesToCarry.Count} barkod ek barkod olarak eklendi.";
    }
}
