/*
 * Drives a command palette: it gathers quick-access cards from allowed menus, filters them by a
 * Turkish-culture lowercase substring match and shows at most nine matches in Results, with the
 * first one selected. Opening the palette or changing Query rebuilds the list, and every
 * SelectedIndex change pushes an IsSelected flag onto each result. Choosing an item, by keyboard
 * or by command, raises ItemChosen and then calls Close, which clears Query and so refreshes again
 * when Query was not empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Models;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Komut paleti. Uygulamadaki rota/işlemleri (sidebar + hızlı
/// erişim) arayıp seçtirir.
/// </summary>
public partial class CommandPaletteViewModel : ObservableObject
{
    /// <summary>
    /// Turkish rules lowercase "İ" to "i" and "I" to "ı", so the query and the item text fold the
    /// same way.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Bir öğe seçildiğinde tetiklenir.</summary>
    public event Action<PaletteItemModel>? ItemChosen;

    public ObservableCollection<PaletteItemModel> Results { get; } = [];

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty] private string _query = "";

    /// <summary>
    /// -1 means no selection; SelectedItem gives null for it and for any index outside Results.
    /// </summary>
    [ObservableProperty] private int _selectedIndex = -1;

    public PaletteItemModel? SelectedItem =>
        SelectedIndex >= 0 && SelectedIndex < Results.Count ? Results[SelectedIndex] : null;

    partial void OnQueryChanged(string value) => Refresh();

    partial void OnSelectedIndexChanged(int value)
    {
        for (int i = 0; i < Results.Count; i++)
            Results[i].IsSelected = i == value;
    }

    [RelayCommand]
    private void Open()
    {
        IsOpen = true;
        Refresh();
    }

    public void Close()
    {
        IsOpen = false;
        Query = "";
    }

    private void Refresh()
    {
        var filtered = Filter(Query, BuildItems());
        Results.Clear();
        // Only the first nine matches are kept, in BuildItems order.
        foreach (var it in filtered.Take(9))
            Results.Add(it);
        SelectedIndex = Results.Count > 0 ? 0 : -1;
        OnSelectedIndexChanged(SelectedIndex); // sıra 0'da kaldıysa da yeni ilk satır seçili görünür
    }

    /// <summary>Yukarı/aşağı ok ile seçimi döndürerek hareket ettirir.</summary>
    public void MoveSelection(int delta)
    {
        if (Results.Count == 0) return;
        // C# remainder keeps the sign of the dividend: with 3 results, index 0 and delta -1 gives
        // -1, which then becomes 2, while index 2 and delta +1 wraps to 0.
        var index = (SelectedIndex + delta) % Results.Count;
        if (index < 0) index += Results.Count;
        SelectedIndex = index;
    }

    public void ChooseSelected()
    {
        // With no valid selection nothing happens and the palette stays open.
        if (SelectedItem is { } item)
        {
            // Handlers run before Close, so they still see the current Query and Results.
            ItemChosen?.Invoke(item);
            Close();
        }
    }

    [RelayCommand]
    private void Choose(PaletteItemModel item)
    {
        ItemChosen?.Invoke(item);
        Close();
    }

    /// <summary>Sidebar (liste) + hızlı erişim kartlarından komut öğelerini üretir.</summary>
    public static List<PaletteItemModel> BuildItems()
    {
        var items = new List<PaletteItemModel>();
        foreach (var menu in NavigationCatalog.CreateMenuItems())
        {
            // A disallowed menu drops all of its cards, and each item's Group is its menu's label.
            if (!NavigationCatalog.IsMenuAllowed(menu.Id))
                continue;

            foreach (var card in NavigationCatalog.QuickAccessFor(menu.Id))
            {
                if (!NavigationCatalog.IsQuickAccessAllowed(card.Id))
                    continue;

                items.Add(new PaletteItemModel
                {
                    Id = card.Id,
                    Label = card.Label,
                    Icon = card.Icon,
                    TileBrushKey = card.TileBrushKey,
                    Group = menu.Label,
                    Description = card.Description,
                    Keywords = card.Keywords
                });
            }
        }

        return items;
    }

    /// <summary>Sorguyu etiket/açıklama/anahtar kelimelerde (TR büyük/küçük) filtreler.</summary>
    public static List<PaletteItemModel> Filter(string? query, IEnumerable<PaletteItemModel> items)
    {
        // A null, empty or whitespace query returns every item unfiltered.
        if (string.IsNullOrWhiteSpace(query))
            return items.ToList();

        // A query of " Ayar " becomes "ayar" and matches any label, description or keywords that
        // contain it.
        var q = query.Trim().ToLower(Tr);
        return items.Where(i =>
                i.Label.ToLower(Tr).Contains(q) ||
                i.Description.ToLower(Tr).Contains(q) ||
                i.Keywords.ToLower(Tr).Contains(q))
            .ToList();
    }
}
