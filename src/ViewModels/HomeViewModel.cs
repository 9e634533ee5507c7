using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Services.Fleet;
using CybeZa.WPF.Services.Help;

namespace CybeZa.WPF.ViewModels;

public partial class HomeViewModel : BaseViewModel
{
    public ObservableCollection<TodoRow> Tasks { get; } = new();
    public ObservableCollection<ReleaseNote> LatestReleases { get; } = new();

    /// <summary>
    /// Açılış panosu reklamları: Fleet'ten gelen önbellekten, pano yerleşimi +
    /// "gösterilme sayısı" limiti uygun olanlar.
    /// </summary>
    public ObservableCollection<AdCardVm> Ads { get; } = new();

    /// <summary>
    /// Recomputed from Ads.Count at the end of every RefreshAds, so it is false whenever ads are
    /// disabled or none qualify.
    /// </summary>
    [ObservableProperty] private bool _hasAds;

    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _todayText = "";
    [ObservableProperty] private string _userGreeting = "";
    [ObservableProperty] private bool _showMoneyCards;
    [ObservableProperty] private decimal _todayRevenue;
    [ObservableProperty] private int _todaySaleCount;
    [ObservableProperty] private decimal _todayCollections;
    [ObservableProperty] private bool _isTasksEmpty = true;
    [ObservableProperty] private int _criticalStockCount;
    [ObservableProperty] private bool _hasCriticalStock;
    [ObservableProperty] private string _stockMessage = "";
    [ObservableProperty] private bool _showCreditCard;
    [ObservableProperty] private bool _hasOpenCredit;
    [ObservableProperty] private decimal _openCreditTotal;
    [ObservableProperty] private string _creditMessage = "";

    [ObservableProperty] private bool _justUpdated;

    /// <summary>
    /// "Güncellendi" bayrağı — pano kurulmadan set ediliyor, ctor'da tüketiliyor.
    /// </summary>
    public static bool PendingJustUpdated { get; set; }

    /// <summary>
    /// Ad ids already counted by this instance. HashSet.Add returns false for a repeat id, so a
    /// card shown again on later refreshes is not recorded twice.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<long> _panoGosterildi = new(); // oturumda çift sayma

    /// <summary>
    /// Ana sayfadaki reklam kartlarını dışarıdan tazelemek için köprü;
    /// son oluşturulan ana sayfa örneğine bağlanır.
    /// </summary>
    public static Action? RefreshAdsBridge;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _loadWarning;

    /// <summary>
    /// Holds the task of the most recent Refresh so callers can await it. A request merged into a
    /// running load returns at once, so its task finishes before the follow-up load does.
    /// </summary>
    internal Task? RefreshTask;
    private bool _refreshAgain; // yükleme sürerken istenen yenileme, bitince yapılır
    /// <summary>
    /// When set, this delegate runs on the background thread instead of FetchDashboard, so none of
    /// the four services is called.
    /// </summary>
    internal Func<HomeDashboardSnapshot>? FetchOverride;

    #region Yardımcılar

    private readonly DailyReportService _dailySvc = new(() => new());
    private readonly TodoService _todoSvc = new(() => new());
    private readonly ProductService _productSvc = new(() => new());
    private readonly CustomerService _customerSvc = new(() => new());

    #endregion

    public HomeViewModel()
    {
        // Reads the static flag that was set before this instance was constructed.
        JustUpdated = PendingJustUpdated;
        // Each new instance overwrites the bridge, so only the most recently constructed home page
        // answers external ad refreshes.
        RefreshAdsBridge = RefreshAdsOnly; // reklam tazelemesi bu örnekte (ana sayfa)
    }

    [RelayCommand]
    private void Refresh() => RefreshTask = RefreshAsync();

    internal async Task RefreshAsync()
    {
        // Arka plan yenilemesi sırasında panonun üstüne ikinci çalışma binmesin.
        if (IsLoading) { _refreshAgain = true; return; }
        IsLoading = true;
        var panoSaat = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var s = SettingsService.Load();
            StoreName = s.StoreName;

            var today = DateTime.Today;
            var todayYmd = today.ToString("yyyy-MM-dd");
            TodayText = today.ToString("D", new System.Globalization.CultureInfo("tr-TR"));

            var u = Session.CurrentUser;
            UserGreeting = u != null ? "· " + u.Name : "";

            // The revenue cards and the credit card share the ViewReports permission.
            ShowMoneyCards = Permissions.Has(Permission.ViewReports);
            ShowCreditCard = ShowMoneyCards;

            LatestReleases.Clear();
            foreach (var r in ReleaseNotes.All.Take(2)) LatestReleases.Add(r);

            RefreshAds(s, today);

            // Günlük ciro + tahsilat, görevler, kritik-stok sayımı ve
            // açık-bakiye toplamı arka planda okunur.
            var includeMoney = ShowMoneyCards;
            // The fetch runs on the thread pool. The await resumes on the captured context, which
            // lets ApplySnapshot modify the ObservableCollections after the await.
            var snapshot = await Task.Run(
                FetchOverride ?? (() => FetchDashboard(todayYmd, includeMoney)));
            ApplySnapshot(snapshot);
            LoadWarning = null;
            // Load timing is recorded only when the snapshot was applied without an exception.
            App.StartupClock.MarkSub("anaekran", "pano", panoSaat.Elapsed.TotalSeconds);
        }
        catch (Exception ex)
        {
            // Pano yüklenemezse durumu rapora not et ve kullanıcıyı uyar.
            CrashReporter.LogNote($"Ana Sayfa panosu yüklenemedi (yok sayıldı): {ex.Message}");
            // The cards keep their previous values; only this warning signals that they may be
            // stale.
            LoadWarning = "⚠ Pano verileri yüklenemedi — kartlar güncel olmayabilir, Yenile'ye basın.";
        }
        finally
        {
            IsLoading = false;
            // The rerun goes through Refresh, so RefreshTask is replaced with the follow-up task.
            if (_refreshAgain) { _refreshAgain = false; Refresh(); }
        }
    }

    private HomeDashboardSnapshot FetchDashboard(string todayYmd, bool includeMoney)
    {
        // Without the money permission, the report and the customer query are skipped and their
        // figures become 0.
        var report = includeMoney ? _dailySvc.Get(todayYmd) : null;
        return new HomeDashboardSnapshot(
            report?.Total ?? 0,
            report?.SaleCount ?? 0,
            report?.Collections ?? 0,
            SelectTodayAndOverdue(_todoSvc.GetAll(false), todayYmd, 8),
            CountCriticalStock(_productSvc.GetAll()),
            includeMoney
                ? _customerSvc.GetAll().Where(c => c.Balance > 0).Sum(c => c.Balance)
                : 0m);
    }

    /// <summary>Snapshot'ı observable özelliklere uygular (UI iş parçacığında).</summary>
    internal void ApplySnapshot(HomeDashboardSnapshot s)
    {
        TodayRevenue = s.TodayRevenue;
        TodaySaleCount = s.TodaySaleCount;
        TodayCollections = s.TodayCollections;

        Tasks.Clear();
        foreach (var t in s.Tasks)
            Tasks.Add(t);
        IsTasksEmpty = Tasks.Count == 0;

        CriticalStockCount = s.CriticalStockCount;
        HasCriticalStock = CriticalStockCount > 0;
        StockMessage = HasCriticalStock
            ? $"⚠ {CriticalStockCount} ürün kritik stokta"
            : "Stok seviyeleri sağlıklı";

        OpenCreditTotal = s.OpenCreditTotal;
        HasOpenCredit = OpenCreditTotal > 0;
        // N2 formats two decimals using the current culture. Without permission, the message is
        // empty whatever the total is.
        CreditMessage = ShowCreditCard
            ? (HasOpenCredit ? $"Açık veresiye: ₺{OpenCreditTotal:N2}" : "Veresiye alacağı yok")
            : "";
    }

    [RelayCommand]
    private void ToggleTask(TodoRow? row)
    {
        if (row == null) return;
        // The whole dashboard is reloaded after the flag flips. A task marked done drops out
        // because SelectTodayAndOverdue excludes done items.
        _todoSvc.SetDone(row.Id, !row.IsDone);
        Refresh();
    }

    [RelayCommand]
    private void GoToTasks() => ShellNav.OpenTab?.Invoke("todos", "Görevler & Takvim");
    [RelayCommand]
    private void GoToStock() => ShellNav.OpenTab?.Invoke("needs", "İhtiyaç Listesi");
    [RelayCommand]
    private void GoToCredit() => ShellNav.OpenTab?.Invoke("collections", "Tahsilat");

    /// <summary>
    /// Ana sayfa görev listesi: yalnız tamamlanmamış "bugün" ve geciken görevler,
    /// en fazla <paramref name="max"/> satır. Geciken önce, sonra DueDate sırası.
    /// </summary>
    public static List<TodoRow> SelectTodayAndOverdue(System.Collections.Generic.IReadOnlyList<TodoRow> all, string todayYmd, int max = 8)
    {
        // OrderByDescending on the bool places overdue items (true) before today's items. ThenBy
        // on the yyyy-MM-dd strings puts earlier due dates first, and Take cuts the list to max
        // rows.
        return all
            .Where(t => !t.IsDone && (t.IsOverdue || t.DueDate == todayYmd))
            .OrderByDescending(t => t.IsOverdue)
            .ThenBy(t => t.DueDate)
            .Take(max)
            .ToList();
    }

    /// <summary>Düşük stoklu ürün adedi ("Kritik Stok" kartı): eşik koyulmuş,
    /// minimumun altındaki ürünler; hizmet kalemleri hariç.</summary>
    public static int CountCriticalStock(System.Collections.Generic.IEnumerable<ProductRow> products) =>
        products.Count(p => p.MinStock > 0 && p.Quantity < p.MinStock && !p.IsService);

    #region reklam

    /// <summary>
    /// Pano reklamlarını Fleet cevap önbelleğinden doldurur; onay ve reklam
    /// ayarı açık değilse liste boş kalır.
    /// </summary>
    private void RefreshAds(AppSettings settings, DateTime today)
    {
        // Clearing first means that turning off consent or ads empties the panel on the next
        // refresh.
        Ads.Clear();
        if (settings.AdConsent && settings.AdsEnabled)
        {
            var todayD = DateOnly.FromDateTime(today);

            // The cache is rooted in the "ads" folder under the app data directory. Its YerelYol
            // resolves each ad to a local file path, or null.
            var adCache = new AdCache(
                System.IO.Path.Combine(Data.DbConfig.AppDataDir, "ads"), null);
            var cards = SelectPanoAds(
                FleetResponseCache.Current?.Last?.Ads,
                settings.AdImpressionsJson, todayD, adCache.YerelYol);
            PublishPanoAds(cards, todayD, RecordImpression);
        }
        HasAds = Ads.Count > 0;
    }

    /// <summary>
    /// Köprüden gelen tazeleme: UI iş parçacığında değilse dispatcher'a
    /// aktarır, sonra reklamları yeniden doldurur.
    /// </summary>
    private void RefreshAdsOnly()
    {
        var d = Application.Current?.Dispatcher;
        // CheckAccess returns false off the UI thread, so the method re-posts itself to the
        // dispatcher. With no application dispatcher, it runs directly.
        if (d != null && !d.CheckAccess())
        {
            d.InvokeAsync(RefreshAdsOnly);
            return;
        }
        RefreshAds(SettingsService.Load(), DateTime.Today);
    }

    /// <summary>
    /// Hazırlanan reklam kartlarını panoya koyar; her kartın gösterimi
    /// oturumda bir kez kaydedilir.
    /// </summary>
    internal void PublishPanoAds(
        System.Collections.Generic.IReadOnlyList<AdCardVm> cards,
        DateOnly today, Action<long, DateOnly> recordImpression)
    {
        foreach (var card in cards)
        {
            Ads.Add(card);
            // Oturumda bir kez sayılır.
            if (_panoGosterildi.Add(card.Id))
                recordImpression(card.Id, today);
        }
    }

    /// <summary>Önbellekteki reklamlardan pano yerleşimli ve gösterilebilir olanları karta çevirir.</summary>
    internal static List<AdCardVm> SelectPanoAds(
        System.Collections.Generic.IReadOnlyList<FleetAd>? ads, string? impressionsJson,
        DateOnly today, Func<FleetAd, string?> yerelYol)
    {
        var list = new List<AdCardVm>();
        // A missing ad list yields an empty list rather than an exception.
        if (ads == null) return list;
        foreach (var a in ads)
        {
            if (a.Placement != "pano") continue;
            // The frequency and daily cap are checked against the stored impression JSON for
            // today.
            if (!AdCounter.GosterebilirMi(impressionsJson, a.Id, today, a.Frequency, a.DailyCap))
                continue;
            var dosya = yerelYol(a); // yerel dosya yoksa kart eklenmez
            if (dosya != null) list.Add(new AdCardVm(a.Id, dosya, a.ClickUrl, a.Title));
        }
        return list;
    }

    [RelayCommand]
    private void OpenAd(AdCardVm? ad)
    {
        if (ad == null) return;
        var today = DateOnly.FromDateTime(DateTime.Today);
        var settings = SettingsService.Load();
        // The click is written to the settings and saved before the browser is asked to open the
        // link.
        settings.AdImpressionsJson = AdCounter.TiklamaEkle(settings.AdImpressionsJson, ad.Id, today);
        SettingsService.Save(settings);
        AdBrowser.TryOpen(ad.ClickUrl);
    }

    private static void RecordImpression(long adId, DateOnly today)
    {
        // Each impression loads, updates and saves the settings separately, so every write builds
        // on the latest stored JSON.
        var settings = SettingsService.Load();
        settings.AdImpressionsJson = AdCounter.GosterimEkle(settings.AdImpressionsJson, adId, today);
        SettingsService.Save(settings);
    }

    #endregion
}
