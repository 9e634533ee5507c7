/*
 * Builds the main window's state. The constructor filters the navigation catalog's menus, sidebars
 * and quick-access cards through permission checks, fills the accent and zone colour pickers from
 * ThemeService, starts the host-gate watcher and the process-wide background services, and finally
 * opens the home tab. The command palette, quick-access cards, sidebar and ShellNav.OpenTab all
 * open screens through OpenTab. OpenTab first lets OpenWindow take window-only ids, then reuses an
 * open tab with the same TypeId, and only otherwise builds a view with CreateScreen. Announcements
 * arrive through FleetResponseCache's update callback, which is marshalled onto the UI dispatcher,
 * and are split between the banner and the notifications list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Models;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Cluster;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Fleet;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.Views.Settings;
using CybeZa.WPF.Views.Shell;

namespace CybeZa.WPF.ViewModels;

/// <summary>Ekran taşıyan sekme: içerik, açılan ekranın görünümüdür.</summary>
public class PageTabViewModel : TabViewModel
{
    /// <summary>
    /// Set once at creation: either a view returned by CreateScreen, or a PlaceholderTabView whose
    /// DataContext is this tab.
    /// </summary>
    public required object Content { get; init; }
}

/// <summary>
/// Ana pencerenin merkezi: üst menü ve hızlı erişim kartları, kenar çubukları, sekmeler,
/// komut paleti, favoriler, tema seçicileri, bildirimler/duyurular ve güncelleme paneli.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Ekran kimliği → görünüm: programın tek eşleme yeri. Bölümü derlemeye giren iş kendi
    /// ekranını buraya ekler; burada olmayan kimlik <see cref="PlaceholderTabView"/> açar.</summary>
    private static object? CreateScreen(string id) => id switch
    {
        "todos" => new Views.Office.TodosView(),
        "manual" => new Views.Help.ManualView(),
        "goodsreceipt" => new Views.Purchasing.GoodsReceiptView(),
        "purchasereturn" => new Views.Purchasing.PurchaseReturnView(),
        "efatura" => new Views.Purchasing.EFaturaImportView(),
        "cari" => new Views.Cari.CariView(),
        "collections" => new Views.Collections.CollectionsView(),
        "customers" => new Views.Customers.CustomersView(),
        "market" => new Views.Market.MarketView(),
        "lists" => new Views.Sales.SchoolListsView(),
        "sales" => new Views.Sales.SalesView(),
        "saleshistory" => new Views.Sales.SalesHistoryView(),
        "home" => new Views.Home.HomeView(),
        "users" => new Views.Users.UsersView(),
        "dailyreport" => new Views.Reports.DailyReportView(),
        "expenses" => new Views.Office.ExpensesView(),
        "products" => new Views.Products.ProductsView(),
        "stock" => new Views.Stock.StockView(),
        "categories" => new Views.Products.CategoryManagementView(),
        "bulkprice" => new Views.Products.BulkPriceUpdateView(),
        "bulkfield" => new Views.Products.BulkFieldEditView(),
        "productmerge" => new Views.Products.ProductMergeView(),
        "lowstock" => new Views.Stock.LowStockSupplierReportView(),
        "wastereport" => new Views.Reports.WasteReportView(),
        "needs" => new Views.Office.NeedsView(),
        "labels" => new Views.Labels.LabelPrintView(),
        "accounting" => new Views.Reports.AccountingView(),
        "categorysales" => new Views.Reports.CategorySalesView(),
        "productanalysis" => new Views.Reports.ProductAnalysisView(),
        _ => null,
    };

    /// <summary>Sekme yerine pencere açan ekran kimlikleri.</summary>
    private static bool OpenWindow(string id)
    {
        // Returning true tells OpenTab the id is handled and it stops before any tab lookup, so
        // these ids never appear in Tabs.
        switch (id)
        {
            case SettingsId: SettingsWindow.Open(); return true;
            case "newproduct": Views.Products.ProductCardWindow.Open(null); return true;
            case "waste": Views.Products.WasteEntryWindow.Open(); return true;
            default: return false;
        }
    }

    /// <summary>Kenar çubuğu öğesi → açtığı ekran kimliği.</summary>
    private static readonly Dictionary<string, string> SidebarScreens = new()
    {
        [Tm.SG_ProductsAndServices()] = "products",
        [Tm.SK_SalesChannels()] = "market",
        [Tm.SB_SalesOperations()] = "saleshistory",
        [Tm.SF_BoxOfficeDeposit()] = "dailyreport",
    };

    /// <summary>
    /// The home tab is opened by the constructor and made non-closable in OpenTab, so CloseTab
    /// ignores it.
    /// </summary>
    private const string HomeId = "home";
    /// <summary>
    /// Used as a case label in OpenWindow, so settings always opens as a window and never as a tab.
    /// </summary>
    private const string SettingsId = "settings";

    /// <summary>
    /// Raised at the end of SelectMenu after QuickAccess is rebuilt, so handlers see the new cards.
    /// The first SelectMenu runs inside the constructor, before any outside handler can attach.
    /// </summary>
    public event Action? ActiveMenuChanged;

    public ObservableCollection<MenuItemModel> MenuItems { get; } = new();
    public ObservableCollection<QuickAccessItemModel> QuickAccess { get; } = new();
    /// <summary>
    /// Plain lists built once in the constructor; bound views will not see later changes to them.
    /// </summary>
    public List<SidebarItemModel> LeftSidebarItems { get; }
    public List<SidebarItemModel> RightSidebarItems { get; }
    public ObservableCollection<TabViewModel> Tabs { get; } = new();
    public CommandPaletteViewModel Palette { get; } = new();
    public ObservableCollection<ProductRow> Favorites { get; } = new();
    public UpdateCoordinator Updates { get; }
    public HostGateViewModel HostGate { get; }
    public ObservableCollection<AccentPresetModel> AccentPresets { get; } = new();
    public ObservableCollection<ZoneModel> Zones { get; } = new();
    public ObservableCollection<NotificationModel> Notifications { get; } = new();
    public ObservableCollection<AnnouncementBannerItemVm> Announcements { get; } = new();
    public string UserName => Session.StampName;

    /// <summary>
    /// In this class it is set only by ActivateTab, which also updates each tab's IsActive flag.
    /// </summary>
    [ObservableProperty] private TabViewModel? _activeTab;
    [ObservableProperty] private bool _isFavoritesOpen;
    /// <summary>
    /// Only CloseUpdatePanel changes it here, and only to true.
    /// </summary>
    [ObservableProperty] private bool _isUpdatePanelClosed;
    /// <summary>
    /// The initializer writes the field directly, so OnIsDarkChanged does not run at startup; only
    /// later changes reach ThemeService.SetTheme.
    /// </summary>
    [ObservableProperty] private bool _isDark = ThemeService.IsDark;

    public ShellViewModel()
    {
        // Menus that fail IsMenuAllowed are dropped. If none remain, no menu is selected and
        // QuickAccess stays empty.
        foreach (var m in NavigationCatalog.CreateMenuItems())
            if (NavigationCatalog.IsMenuAllowed(m.Id)) MenuItems.Add(m);
        LeftSidebarItems = NavigationCatalog.LeftSidebarItems().Where(s => NavigationCatalog.IsSidebarAllowed(s.Id)).ToList();
        RightSidebarItems = NavigationCatalog.RightSidebarItems().Where(s => NavigationCatalog.IsSidebarAllowed(s.Id)).ToList();
        if (MenuItems.Count > 0) SelectMenu(MenuItems[0]);

        Palette.ItemChosen += item => OpenTab(item.Id, item.Label);
        // Static hooks: the most recently constructed ShellViewModel receives every ShellNav call.
        ShellNav.OpenTab = OpenTab;
        ShellNav.OpenSettings = () => SettingsWindow.Open();

        // A preset is marked selected only when its Hex string equals the current accent exactly;
        // if none match, no preset is selected.
        foreach (var p in ThemeService.AccentPresets)
            AccentPresets.Add(new AccentPresetModel { Name = p.Name, Hex = p.Hex, IsSelected = p.Hex == ThemeService.AccentHex });
        foreach (var (zoneId, label) in new[] { (ZoneIds.Toolbar, "Üst Şerit"), (ZoneIds.LeftRail, "Sol Kenar"), (ZoneIds.RightRail, "Sağ Kenar") })
        {
            var zone = new ZoneModel { Id = zoneId, Label = label };
            var current = ThemeService.GetZoneColor(zoneId);
            // The automatic swatch is put first with an empty Hex, so it is the one marked
            // selected when the zone's stored colour is also empty.
            foreach (var (name, hex) in ThemeService.ZonePalette.Select(p => (p.Name, p.Hex)).Prepend(("Otomatik", "")))
                zone.Swatches.Add(new ZoneSwatchModel { ZoneId = zoneId, Name = name, Hex = hex, IsSelected = hex == current });
            Zones.Add(zone);
        }

        var settings = SettingsService.Load();
        // The probe is passed as a delegate so HostGate can re-run it; Start is called right after
        // construction.
        HostGate = new HostGateViewModel(settings.WorkMode, () => HostPresenceService.IsHostAlive(DbConfig.ConnectionString));
        HostGate.Start();

        // Arka plan işleri: uygulama ömründe bir kez başlar.
        FleetResponseCache.Current ??= new FleetResponseCache();
        // Reassigned on every construction. The callback is dispatched with InvokeAsync so
        // LoadAnnouncements touches the collections on the UI thread; if Application.Current is
        // null the update is skipped.
        FleetResponseCache.Current.OnUpdated = () => Application.Current?.Dispatcher.InvokeAsync(LoadAnnouncements);
        // The null checks make each background loop start at most once per process, even if the
        // shell is built again. The returned tasks are discarded, so their exceptions are not
        // observed here.
        if (FleetPulseService.Current == null)
        {
            FleetPulseService.Current = FleetPulseService.CreateDefault();
            _ = FleetPulseService.Current.RunStartupLoopAsync();
        }
        if (MobileSyncService.Current == null)
        {
            MobileSyncService.Current = MobileSyncService.CreateDefault();
            _ = MobileSyncService.Current.RunStartupLoopAsync();
        }
        // An existing coordinator is reused, but RunStartupFlowAsync on the next line runs on
        // every construction in either case.
        Updates = UpdateCoordinator.Current ?? new UpdateCoordinator(UpdateDefaults.ResolveFeedUrl(settings));
        _ = Updates.RunStartupFlowAsync();

        OpenTab(HomeId, "Ana Sayfa");
    }

    /// <summary>Ekranı sekmede açar; aynı ekranın sekmesi açıksa ona geçer.</summary>
    public void OpenTab(string id, string title)
    {
        if (OpenWindow(id))
            return;
        // Tabs are matched by TypeId only. Reopening an id with a different title activates the
        // existing tab and keeps its old title.
        var open = Tabs.FirstOrDefault(t => t.TypeId == id);
        if (open != null)
        {
            ActivateTab(open);
            return;
        }
        var content = CreateScreen(id);
        var tab = new PageTabViewModel { TypeId = id, Title = title, Closable = id != HomeId, Content = content ?? new PlaceholderTabView() };
        // The placeholder's bindings resolve against the tab itself.
        if (content == null) ((PlaceholderTabView)tab.Content).DataContext = tab;
        Tabs.Add(tab);
        ActivateTab(tab);
    }

    [RelayCommand]
    private void ActivateTab(TabViewModel tab)
    {
        // Exactly one tab ends up active when the given tab is in Tabs.
        foreach (var t in Tabs) t.IsActive = t == tab;
        ActiveTab = tab;
    }

    [RelayCommand]
    private void CloseTab(TabViewModel tab)
    {
        if (!tab.Closable) return;
        // The index is read before removal so the neighbour that slides into the slot is picked.
        // Example: tabs [Home, A, B] with B active at index 2; after removal the count is 2,
        // min(2, 1) = 1, so A is activated. Closing a tab that is not active leaves ActiveTab
        // unchanged.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        if (ActiveTab == tab && Tabs.Count > 0)
            ActivateTab(Tabs[Math.Min(index, Tabs.Count - 1)]);
    }

    [RelayCommand]
    private void SelectMenu(MenuItemModel menu)
    {
        // QuickAccess is cleared and refilled from the catalog, keeping only cards that pass
        // IsQuickAccessAllowed.
        foreach (var m in MenuItems) m.IsActive = m == menu;
        QuickAccess.Clear();
        foreach (var q in NavigationCatalog.QuickAccessFor(menu.Id))
            if (NavigationCatalog.IsQuickAccessAllowed(q.Id)) QuickAccess.Add(q);
        ActiveMenuChanged?.Invoke();
    }

    [RelayCommand]
    private void OpenCard(QuickAccessItemModel card) => OpenTab(card.Id, card.Label);

    [RelayCommand]
    private void OpenSidebar(SidebarItemModel item)
    {
        // Items missing from SidebarScreens do nothing. The dictionary keys come from Tm calls
        // that run once, when the type is initialised.
        if (SidebarScreens.TryGetValue(item.Id, out var id)) OpenTab(id, item.Label);
    }

    partial void OnIsFavoritesOpenChanged(bool value)
    {
        // Favourites are reloaded from the database on every open. Closing the panel leaves the
        // list as it is.
        if (!value) return;
        Favorites.Clear();
        foreach (var r in new ProductService(() => new EczaDbContext()).GetFavorites()) Favorites.Add(r);
    }

    [RelayCommand]
    private void ToggleFavorites() => IsFavoritesOpen = !IsFavoritesOpen;

    [RelayCommand]
    private void AddFavoriteToCart(ProductRow r)
    {
        IsFavoritesOpen = false;
        // OpenTab runs first, so the sales view exists before SalesViewModel.Active is read. If
        // Active is still null, the row is not added and no message is shown.
        OpenTab("sales", "Satış");
        SalesViewModel.Active?.AddFavoriteToCart(r);
    }

    [RelayCommand]
    private void CloseUpdatePanel() => IsUpdatePanelClosed = true;

    partial void OnIsDarkChanged(bool value) => ThemeService.SetTheme(value);

    [RelayCommand]
    private void SelectAccent(AccentPresetModel preset)
    {
        foreach (var p in AccentPresets) p.IsSelected = p == preset;
        ThemeService.SetAccent(preset.Hex);
    }

    [RelayCommand]
    private void SelectZoneColor(ZoneSwatchModel swatch)
    {
        // Selection changes only among swatches of the swatch's own zone. First throws if no zone
        // has that id; only the three zones built in the constructor exist.
        foreach (var s in Zones.First(z => z.Id == swatch.ZoneId).Swatches) s.IsSelected = s == swatch;
        ThemeService.SetZoneColor(swatch.ZoneId, swatch.Hex);
    }

    /// <summary>Son nabız yanıtındaki duyurular: kapatılmamışlar bantta, hepsi bildirimlerde.</summary>
    private void LoadAnnouncements()
    {
        // Falls back to an empty list when there is no cache or no last response, which empties
        // the banner.
        var list = FleetResponseCache.Current?.Last?.Announcements ?? [];
        Announcements.Clear();
        foreach (var b in AnnouncementBanner.Gorunur(list, SettingsService.Load().AnnouncementDismissedJson))
            Announcements.Add(new AnnouncementBannerItemVm(b.Id, b.Title, b.Body, b.Severity));
        // The banner is rebuilt in full, but notifications are only added and deduplicated by the
        // "duyuru-" + id key. Each new one is inserted at the top, so for a new list [a1, a2], a2
        // ends up above a1.
        foreach (var a in list)
            if (Notifications.All(n => n.Id != "duyuru-" + a.Id))
                Notifications.Insert(0, new NotificationModel { Id = "duyuru-" + a.Id, Message = a.Title });
    }

    [RelayCommand]
    private void DismissAnnouncement(AnnouncementBannerItemVm item)
    {
        // Fresh settings are loaded so that only the dismissed list changes. The saved value feeds
        // AnnouncementBanner.Gorunur on the next load, and the matching notification stays.
        var s = SettingsService.Load();
        s.AnnouncementDismissedJson = AnnouncementBanner.Kapat(s.AnnouncementDismissedJson, item.Id);
        SettingsService.Save(s);
        Announcements.Remove(item);
    }

    [RelayCommand]
    private void MarkNotificationsRead()
    {
        // Marks every notification read; none are removed.
        foreach (var n in Notifications) n.IsRead = true;
    }
}
