/*
 * Edits one category's name, with the field prefilled with the old name. Save passes NewName to
 * CategoryService.Rename and closes with true on success. On InvalidOperationException it writes
 * the message to Info and keeps the dialog open. Cancel closes with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>Tek alanlı kategori yeniden adlandırma. Hata satır-içi gösterilir.
/// Kaydet → <c>RequestClose(true)</c>, Vazgeç → <c>RequestClose(false)</c>.</summary>
public partial class CategoryRenameViewModel : ObservableObject
{
    private readonly CategoryService _svc;
    private readonly int _id;

    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string? _info;

    public string OldName { get; }

    /// <summary>true → yeniden adlandırıldı; false → vazgeçildi.</summary>
    public event Action<bool>? RequestClose;

    public CategoryRenameViewModel(CategoryService svc, int id, string oldName)
    {
        _svc = svc;
        _id = id;
        OldName = oldName;
        // Writing the backing field directly sets the starting text without raising
        // PropertyChanged during construction.
        _newName = oldName;
    }

    [RelayCommand] private void Save()
    {
        try
        {
            _svc.Rename(_id, NewName);
            RequestClose?.Invoke(true);
        }
        catch (InvalidOperationException ex) { Info = ex.Message; }
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);
}
