/*
 * Lists the other categories as merge targets, sorted by name under the current culture, and
 * preselects the first. Save asks CategoryService to merge the source category into the chosen
 * target and raises RequestClose(true) on success. If the service throws
 * InvalidOperationException, its message goes to Info and the dialog stays open. Cancel raises
 * RequestClose(false).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;
using System.Collections.ObjectModel;

namespace CybeZa.WPF.ViewModels;

/// <summary>Birleştirme modalında seçilebilen hedef kategori.</summary>
public record CategoryMergeOption(int Id, string Name);

/// <summary>Kaynak kategoriyi seçilen hedef kategoriyle birleştirir. Hedef + Kaydet/Vazgeç;
/// hata satır-içi gösterilir.</summary>
public partial class CategoryMergeViewModel : ObservableObject
{
    private readonly CategoryService _svc;
    private readonly int _sourceId;

    public ObservableCollection<CategoryMergeOption> Targets { get; } = new();

    [ObservableProperty] private CategoryMergeOption? _selectedTarget;
    [ObservableProperty] private string? _info;

    public string SourceName { get; }
    public int ProductCount { get; }

    /// <summary>true → birleştirildi; false → vazgeçildi.</summary>
    public event Action<bool>? RequestClose;

    public CategoryMergeViewModel(CategoryService svc, int sourceId, string sourceName,
        int productCount, List<(int Id, string Name)> others)
    {
        _svc = svc;
        _sourceId = sourceId;
        SourceName = sourceName;
        ProductCount = productCount;

        // The ordering follows the user's locale through StringComparer.CurrentCulture, and each
        // id is copied unchanged into its option.
        foreach (var o in others.OrderBy(o => o.Name, StringComparer.CurrentCulture))
            Targets.Add(new CategoryMergeOption(o.Id, o.Name));
        // When the list is empty, SelectedTarget stays null, so Save only shows the prompt in
        // Info.
        SelectedTarget = Targets.FirstOrDefault();
    }

    [RelayCommand] private void Save()
    {
        if (SelectedTarget is null) { Info = "Hedef kategori seçin."; return; }
        try
        {
            _svc.Merge(_sourceId, SelectedTarget.Id);
            RequestClose?.Invoke(true);
        }
        catch (InvalidOperationException ex) { Info = ex.Message; }
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}
