using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.Controls;

/// <summary>
/// DataGrid baslik sutunu icin kolon-filtreleme dugmesi.
/// Tiklaninca bu sutunun farkli degerlerini listeleyen bir popup acilir;
/// secilen degerlere gore tek bir paylasilan <see cref="GridFilterState"/> guncellenir
/// — grid'e bagli bir CollectionView filtresi de bu state'i okur.
/// </summary>
public partial class GridColumnFilterButton : UserControl
{
    /// <summary>
    /// Bu sayidan fazla farkli deger varsa liste yalnizca secili degerlerle acilir;
    /// digerleri aramayla listeye eklenir.
    /// </summary>
    private const int TooManyValuesThreshold = 10;

    private sealed partial class FilterValueItem : ObservableObject
    {
        public required string Text { get; init; }

        /// <summary>Bos "" secenegi kullaniciya daha anlamli gosterilir.</summary>
        public string DisplayText => Text.Length == 0 ? "(Boş)" : Text;

        [ObservableProperty]
        private bool _isChecked;
    }

    public required string MemberPath { get; set; }
    public required GridFilterState FilterState { get; set; }

    /// <summary>Popup her acildiginda degerleri "su anki grid kaynagi" ustunden gunceller;
    /// boylece ust taraftaki arama/sayfa/kaynak degisiklikleri yansir.</summary>
    public required Func<IEnumerable?> ItemsSourceProvider { get; set; }

    public required Action OnApplied { get; set; }

    private List<FilterValueItem> _items = [];
    private List<string> _allDistinctValues = [];
    private ICollectionView? _view;
    private bool _isLargeList;

    public GridColumnFilterButton()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Distinct values and the current filter are re-read on every open, so a change in the grid's
    /// source since the last open is picked up here.
    /// </summary>
    private void ToggleBtn_Checked(object sender, RoutedEventArgs e)
    {
        // Her acilista tazele — grid'in kaynagi degismis olabilir.
        var source = ItemsSourceProvider();
        // With no source both counts are 0, so Apply sees 0 of 0 values checked and clears this
        // column's filter.
        _allDistinctValues = source == null
            ? []
            : GridFilterState.GetDistinctValues(source, MemberPath);

        var active = FilterState.GetAllowedValues(MemberPath);

        _isLargeList = _allDistinctValues.Count > TooManyValuesThreshold;

        // Liste buyukse: listeye tum degerleri yuklemeyiz; yalnizca su anki acik filtre
        // kadarini gosteririz — geri kalan aramayla geri gelebilsin.
        _items = _isLargeList
            ? (active == null ? [] : active.Select(text => MakeItem(text, isChecked: true)).ToList())
            : _allDistinctValues.Select(text => MakeItem(text, active == null || active.Contains(text))).ToList();

        _view = CollectionViewSource.GetDefaultView(_items);
        // A large list starts out showing only the checked items; unchecked ones appear through
        // search.
        _view.Filter = _isLargeList ? (o => ((FilterValueItem)o).IsChecked) : null;
        ValuesList.ItemsSource = _view;

        SearchBox.Text = "";
        // The search box also appears for a short list of 9 or 10 values, not just for large
        // lists.
        SearchBox.Visibility = _isLargeList || _allDistinctValues.Count > 8 ? Visibility.Visible : Visibility.Collapsed;
        TooManyHint.Visibility = _isLargeList ? Visibility.Visible : Visibility.Collapsed;
        TooManyHint.Text = $"{_allDistinctValues.Count} farklı değer var — aramak için yukarıya yazın.";

        // Focus is deferred to a later dispatcher pass, after the popup has opened.
        Dispatcher.BeginInvoke(SearchBox.Focus);
    }

    private FilterValueItem MakeItem(string text, bool isChecked) => new()
    {
        Text = text,
        IsChecked = isChecked
    };

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_view == null) return;

        var query = SearchBox.Text.Trim();

        if (_isLargeList)
        {
            if (query.Length == 0)
            {
                _view.Filter = o => ((FilterValueItem)o).IsChecked; // yalnizca daha once secilenler kaldi
                return;
            }

            // Aramaya uyup henuz listede olmayan degerleri secilmemis olarak ekle.
            foreach (var text in _allDistinctValues.Where(v => v.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                // Case-insensitive, matching the comparer of the set built in Apply, so one value
                // never appears twice with different casing.
                if (!_items.Any(i => i.Text.Equals(text, StringComparison.OrdinalIgnoreCase)))
                    _items.Add(MakeItem(text, false));
            }

            // _items is a plain List, so the view only sees the added items after a refresh.
            _view.Refresh();
            _view.Filter = o => ((FilterValueItem)o).Text.Contains(query, StringComparison.OrdinalIgnoreCase);
            return;
        }

        _view.Filter = query.Length == 0
            ? null
            : o => ((FilterValueItem)o).Text.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void SelectAllLink_Click(object sender, RoutedEventArgs e) => SetVisibleChecked(true);
    private void ClearLink_Click(object sender, RoutedEventArgs e) => SetVisibleChecked(false);

    private void SetVisibleChecked(bool value)
    {
        if (_view == null) return;

        // Yalnız su an görünenleri işaretle/temizle
        foreach (var item in _view.Cast<FilterValueItem>().ToList())
            item.IsChecked = value;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Büyük listede tum degerler listeye yuklenmedigi icin secim her zaman kume olarak kaydedilir.
        var selected = _items.Where(i => i.IsChecked).Select(i => i.Text)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A null set means "no filter". For example, all 5 of 5 values checked in a short list
        // removes the filter.
        bool selectsAll = !_isLargeList && selected.Count == _allDistinctValues.Count;
        FilterState.SetAllowedValues(MemberPath, selectsAll ? null : selected);

        Finish();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        // Cancel also runs OnApplied and refreshes the icon.
        OnApplied();
        RefreshIconAppearance();
        ToggleBtn.IsChecked = false;
    }

    private void FilterPopup_Closed(object? sender, EventArgs e) => RefreshIconAppearance();

    /// <summary>Bu sütunun filtresi açık mı (değil = tüm değerler) → mavi vurgu + nokta.
    /// State tüm sütunlarca paylaşıldığı için <see cref="GridFilter.ClearAllFilters"/> de
    /// her buton için bunu çağırır.</summary>
    internal void RefreshIconAppearance()
    {
        bool on = FilterState.GetAllowedValues(MemberPath) != null;
        Icon.SetResourceReference(LucideIcon.ForegroundProperty, on ? "EzpAccentBrush" : "EzpInk3Brush");
        ActiveDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
}
