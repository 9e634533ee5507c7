using System.Collections.ObjectModel;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CybeZa.WPF.Services.Help;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Kullanım Kılavuzu: konu listesi + arama + seçili konunun FlowDocument'ı.
/// Statik içerik.
/// </summary>
public partial class ManualViewModel : ObservableObject
{
    public ManualViewModel()
    {
        Refresh();
    }

    /// <summary>
    /// Cleared and refilled in place, so bindings keep the same instance.
    /// </summary>
    public ObservableCollection<ManualSection> FilteredSections { get; } = new();

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private ManualSection? _selectedSection;

    /// <summary>
    /// Metin karşılaştırması sabit Türkçe kültürle yapılır.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private void Refresh()
    {
        // Query and text are both lowered with the same tr-TR culture, so "I" becomes dotless "ı"
        // on both sides and still matches.
        var q = SearchText.Trim().ToLower(Tr);
        FilteredSections.Clear();
        foreach (var s in ManualContent.Sections)
        {
            if (q.Length == 0
                || s.Title.ToLower(Tr).Contains(q)
                || s.Body.ToLower(Tr).Contains(q))
                FilteredSections.Add(s);
        }
        // Filtreye uyan ilk konuyu seç; sonuç yoksa seçimi temizle
        // (aksi halde "eşleşme yok" durumunda eski konu okunmaya devam
        // ederdi).
        SelectedSection = FilteredSections.Count > 0 ? FilteredSections[0] : null;
        // IsEmpty and HasResults are computed from the collection and get no automatic
        // notification, so they are raised after every refill.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasResults));
    }

    public bool IsEmpty => FilteredSections.Count == 0;
    public bool HasResults => !IsEmpty;

    /// <summary>
    /// Every keystroke rebuilds the list and resets the selection to the first match.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Refresh();

    partial void OnSelectedSectionChanged(ManualSection? value)
    {
        // Seçim değişince seçili konunun gövdesi yeniden render edilir.
        SelectedDocument = value == null
            ? null
            : ManualRenderer.Render(value.Body);
    }

    /// <summary>
    /// Seçili konunun ManualSection.Body metninden render edilmiş hali;
    /// seçim değiştiğinde bir kez üretilir.
    /// </summary>
    [ObservableProperty]
    private FlowDocument? _selectedDocument;
}
