/*
 * Collects daily sales figures, receipts, credit balances and low-stock products from the local
 * database and pushes them to a mobile API. PushAsync is the single entry point, and a semaphore
 * lets only one push run at a time. It skips client mode, builds a client through the factory, and
 * registers the shop when no API key is stored. It then sends either a 90-day backfill or the last
 * three days, plus detail data when consent is set. Progress (receipt cursor, backfill flag) is
 * saved after each accepted step. NotifySaleCompleted debounces pushes after sales, and
 * RunStartupLoopAsync repeats pushes on a timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Services.Mobile;

public class MobileSyncService
{
    /// <summary>
    /// Days sent on the first sync, and also the receipt lookback window when the receipt cursor is
    /// still 0.
    /// </summary>
    private const int BackfillDays = 90;
    /// <summary>
    /// Days per request during backfill; 90 days go out as three requests of 30.
    /// </summary>
    private const int BackfillChunk = 30;
    /// <summary>
    /// Maximum receipts per request; a batch shorter than this ends the receipt loop.
    /// </summary>
    private const int ReceiptChunk = 500;

    private readonly Func<EczaDbContext> _dbFactory;
    /// <summary>
    /// May return null, meaning sync is not configured; PushAsync calls it again after registration
    /// so the client is rebuilt.
    /// </summary>
    private readonly Func<MobileApiClient?> _clientFactory;
    private readonly Func<AppSettings> _settings;
    private readonly string _appDataDir;
    private readonly Action<AppSettings> _saveSettings;
    /// <summary>
    /// Serializes PushAsync across debounced, looped and direct callers, so the cursor and backfill
    /// flag are never advanced by two pushes at once.
    /// </summary>
    private readonly SemaphoreSlim _pushLock = new(1, 1);
    /// <summary>
    /// Replaced on every sale; cancelling the previous source restarts the two-minute wait.
    /// </summary>
    private CancellationTokenSource? _debounceCts;

    public static MobileSyncService? Current { get; set; }

    public DateTime? LastSuccessAt { get; private set; }
    public string LastResultText { get; private set; } = "";

    public MobileSyncService(
        Func<EczaDbContext> dbFactory,
        Func<MobileApiClient?> clientFactory,
        Func<AppSettings> settings,
        string appDataDir,
        Action<AppSettings>? saveSettings = null)
    {
        _dbFactory = dbFactory;
        _clientFactory = clientFactory;
        _settings = settings;
        _appDataDir = appDataDir;
        _saveSettings = saveSettings ?? SettingsService.Save;
    }

    /// <summary>
    /// The client factory reloads settings on each call and returns null when sync is off or the
    /// URL is blank. The TryLoad result is not checked, so a client exists before registration,
    /// which PushAsync needs in order to call RegisterAsync.
    /// </summary>
    public static MobileSyncService CreateDefault() => new(
        () => new EczaDbContext(),
        () =>
        {
            var settings = SettingsService.Load();
            if (!settings.MobileSyncEnabled || string.IsNullOrWhiteSpace(settings.MobileSyncUrl))
                return null;
            MobileCredentialStore.TryLoad(DbConfig.AppDataDir,
                out var shopId, out var apiKey);
            return new MobileApiClient(settings.MobileSyncUrl, shopId, apiKey, null);
        },
        SettingsService.Load,
        DbConfig.AppDataDir);

    /// <summary>
    /// Index 0 is today, counting back one day per entry. Only today carries the debt and low-stock
    /// snapshots. Only today and yesterday get hourly curves: today up to the current hour,
    /// yesterday through hour 23. Returns are negated and clamped, so -45.50 is sent as 45.50 and a
    /// positive value as 0.
    /// </summary>
    public List<MobileDayDto> BuildPayload(int days = 3,
        bool includeExpenseCategories = false)
    {
        var reports = new DailyReportService(_dbFactory);
        var expenses = new ExpenseService(_dbFactory);
        var (totalDebt, lowStockCount) = SnapshotTotals();
        var payload = new List<MobileDayDto>();
        for (var i = 0; i < days; i++)
        {
            // Local-time yyyy-MM-dd; the helpers match invoices by this prefix with StartsWith.
            var date = DateTime.Now.AddDays(-i).ToString("yyyy-MM-dd");
            var report = reports.Get(date);
            var payments = report.ByPayment.ToDictionary(p => p.PaymentType, p => p.Amount);
            var (top, categories) = TopProductsAndCategories(date);
            payload.Add(new MobileDayDto(
                date, report.Total, report.SaleCount,
                Math.Max(0m, -report.Returns), payments, top, categories,
                i == 0 ? totalDebt : null,
                Math.Max(0m, report.Collections),
                expenses.GetTotal(date, date),
                i == 0 ? lowStockCount : null,
                i >= 2 ? null
                       : HourlyCumulative(date, i == 0 ? DateTime.Now.Hour : 23),
                includeExpenseCategories
                    ? expenses.GetCategoryTotals(date, date).ToDictionary(t => t.Category, t => t.Total)
                    : null));
        }
        return payload;
    }

    /// <summary>
    /// Returns completed sale and return invoices with Id above the cursor, oldest first, and the
    /// highest Id sent. When nothing is found, the cursor comes back unchanged, so the caller never
    /// moves it backwards.
    /// </summary>
    public (List<MobileReceiptDto> Items, int LastId) BuildReceiptsDelta(int afterId, int max = ReceiptChunk)
    {
        using var db = _dbFactory();
        var query = from i in db.Invoices
                    where i.Id > afterId && i.Status == 1 &&
                          (i.InvoiceType == "sale" ||
                           i.InvoiceType == "return")
                    select i;
        // A cursor of 0 means no receipts have been sent yet. AddDays(1 - 90) reaches 89 days
        // back, so the window is today plus 89 earlier days. The string comparison works because
        // the stored dates begin with yyyy-MM-dd.
        if (afterId == 0)
        {
            var cutoff = DateTime.Now.AddDays(1 - BackfillDays).ToString("yyyy-MM-dd");
            query = query.Where(i => i.InvoiceDate != null &&
                                     i.InvoiceDate.CompareTo(cutoff) >= 0);
        }
        var invoices = query.OrderBy(i => i.Id).Take(max).ToList();
        if (invoices.Count == 0)
            return (new List<MobileReceiptDto>(), afterId);

        var ids = invoices.Select(r => r.Id).ToList();
        // Items for the whole batch come from one query and are grouped in memory; an invoice with
        // no items gets an empty list.
        var itemsByInvoice = db.InvoiceItems.Where(it => ids.Contains(it.InvoiceId))
                               .ToList().GroupBy(it => it.InvoiceId)
                               .ToDictionary(g => g.Key, g => g.ToList());
        var items = invoices.Select(i =>
        {
            var children = itemsByInvoice.TryGetValue(i.Id, out var list) ? list : new List<InvoiceItem>();
            return new MobileReceiptDto(
                string.IsNullOrWhiteSpace(i.InvoiceNumber) ? "ID-" + i.Id : i.InvoiceNumber,
                ParseSoldAt(i.InvoiceDate),
                decimal.Round((decimal)i.Total, 2, MidpointRounding.AwayFromZero),
                string.IsNullOrWhiteSpace(i.PaymentType) ? "Diğer" : i.PaymentType!,
                i.InvoiceType == "return",
                i.PaymentType == "Veresiye" ? i.Customer : null,
                i.CreatedBy,
                children.Select(it => new MobileReceiptItemDto(
                    string.IsNullOrWhiteSpace(it.ProductName) ? "Ürün" : it.ProductName!,
                    it.Quantity,
                    decimal.Round((decimal)it.Total, 2, MidpointRounding.AwayFromZero)))
                .ToList());
        }).ToList();
        // The list is ordered by Id, so the last element holds the new cursor.
        return (items, invoices[^1].Id);
    }

    /// <summary>
    /// Parses with the invariant culture; a value without an offset is treated as local time by
    /// DateTimeOffset. Blank or unparseable input becomes the current time.
    /// </summary>
    private static DateTimeOffset ParseSoldAt(string? invoiceDate)
    {
        if (!string.IsNullOrWhiteSpace(invoiceDate) &&
            DateTime.TryParse(invoiceDate, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt))
            return new DateTimeOffset(dt);
        return DateTimeOffset.Now;
    }

    /// <summary>
    /// Includes negative balances as well as positive ones, unlike the debt total in
    /// SnapshotTotals. Rounding happens in memory after AsEnumerable.
    /// </summary>
    public List<MobileCreditAccountDto> BuildCreditAccounts()
    {
        using var db = _dbFactory();
        return (from c in db.Customers
                where c.IsActive == 1 && c.CurrentBalance != 0
                orderby c.Id
                select c)
                .AsEnumerable()
                .Select(c => new MobileCreditAccountDto(
                    c.Name,
                    decimal.Round((decimal)c.CurrentBalance, 2, MidpointRounding.AwayFromZero)))
                .ToList();
    }

    /// <summary>
    /// Uses the same filter as the count in SnapshotTotals, so the list length matches the sent
    /// count. MinStock 5 with quantity 4 is listed; quantity 5 is not.
    /// </summary>
    public List<MobileLowStockDto> BuildLowStock()
    {
        using var db = _dbFactory();
        return (from p in db.Products
                where p.IsActive == 1 && p.IsService == 0 && p.MinStock > 0 &&
                      p.Quantity < p.MinStock
                orderby p.Name
                select p)
                .AsEnumerable()
                .Select(p => new MobileLowStockDto(p.Name, p.Quantity, p.MinStock))
                .ToList();
    }

    private (decimal TotalDebt, int LowStockCount) SnapshotTotals()
    {
        using var db = _dbFactory();
        // Only positive balances count toward debt; the nullable sum turns an empty set into 0.
        var totalDebt = decimal.Round((decimal)(db.Customers
            .Where(c => c.IsActive == 1 && c.CurrentBalance > 0)
            .Sum(c => (double?)c.CurrentBalance) ?? 0), 2, MidpointRounding.AwayFromZero);
        var lowStockCount = db.Products.Count(p =>
            p.IsActive == 1 && p.IsService == 0 && p.MinStock > 0 &&
            p.Quantity < p.MinStock);
        return (totalDebt, lowStockCount);
    }

    /// <summary>
    /// Reads only completed sale invoices, so returns do not lower these figures. Top products are
    /// grouped by name, ranked by gross with ties broken by name, and cut to 10. Items with no
    /// product id, an unknown product or a blank category are pooled under "Diğer".
    /// </summary>
    private (List<MobileTopProductDto> Top, Dictionary<string, decimal> Categories)
        TopProductsAndCategories(string dateYmd)
    {
        using var db = _dbFactory();
        var ids = db.Invoices.Where(i => i.InvoiceType == "sale" &&
                                         i.Status == 1 &&
                                         i.InvoiceDate != null &&
                                         i.InvoiceDate.StartsWith(dateYmd))
                    .Select(i => i.Id).ToList();
        // Skips the item query when the day has no sales.
        var items = ids.Count == 0
            ? new List<InvoiceItem>()
            : db.InvoiceItems.Where(it => ids.Contains(it.InvoiceId)).ToList();
        var top = items.GroupBy(it => it.ProductName)
            .Select(g => new MobileTopProductDto(
                g.Key, g.Sum(x => x.Quantity),
                decimal.Round((decimal)g.Sum(x => x.Total), 2, MidpointRounding.AwayFromZero)))
            .OrderByDescending(t => t.Gross).ThenBy(t => t.Name).Take(10).ToList();
        var pids = items.Where(it => it.ProductId != null).Select(it => it.ProductId!.Value)
                        .Distinct().ToList();
        var categoryById = pids.Count == 0
            ? new Dictionary<int, string?>()
            : db.Products.Where(p => pids.Contains(p.Id))
                .ToDictionary(p => p.Id, p => p.Category);
        var categories = items.GroupBy(it =>
            it.ProductId != null && categoryById.TryGetValue(it.ProductId.Value, out var c) &&
            !string.IsNullOrWhiteSpace(c)
                ? c! : "Diğer")
            .ToDictionary(g => g.Key,
                g => decimal.Round((decimal)g.Sum(x => x.Total), 2, MidpointRounding.AwayFromZero));
        return (top, categories);
    }

    /// <summary>
    /// Assumes the hour sits at characters 11–12, as in yyyy-MM-dd HH:mm; short or unparseable
    /// dates count toward hour 0. Example: 100 at 09 and 50 at 10 with lastHour 10 give 11 values,
    /// zeros through 08, then 100 and 150.
    /// </summary>
    private List<decimal> HourlyCumulative(string dateYmd, int lastHour)
    {
        using var db = _dbFactory();
        var invoices = db.Invoices.Where(i =>
            i.InvoiceType == "sale" && i.Status == 1 &&
            i.InvoiceDate != null && i.InvoiceDate.StartsWith(dateYmd))
            .Select(i => new { i.InvoiceDate, i.Total }).ToList();
        var hourly = new double[24];
        foreach (var inv in invoices)
        {
            var hour = inv.InvoiceDate.Length >= 13 &&
                       int.TryParse(inv.InvoiceDate.AsSpan(11, 2), out var h) &&
                       h is >= 0 and <= 23
                ? h : 0;
            hourly[hour] += inv.Total;
        }
        // Clamping keeps the loop inside the 24-slot array.
        var end = Math.Min(lastHour, 23);
        var result = new List<decimal>(end + 1);
        double running = 0;
        for (var h = 0; h <= end; h++)
        {
            running += hourly[h];
            result.Add(decimal.Round((decimal)running, 2, MidpointRounding.AwayFromZero));
        }
        return result;
    }

    public async Task<MobileSyncResult> PushAsync()
    {
        // Ayarlar ve istemci kilitten sonra okunur: önceki gönderimin imleci, backfill bayrağı ve kaydı görülür.
        await _pushLock.WaitAsync();
        try
        {
            var settings = _settings();
            // In client mode another machine pushes, so nothing is sent.
            if (settings.WorkMode == "Client")
                return Done(new MobileSyncResult(MobileSyncStatus.SkippedClientMode, 0));

            var client = _clientFactory();
            if (client is null)
                return Done(new MobileSyncResult(MobileSyncStatus.NotConfigured, 0));

            var registered = false;
            // A missing or empty key triggers registration. The new credentials are saved before
            // the factory is called again, so the rebuilt client carries them.
            if (!MobileCredentialStore.TryLoad(_appDataDir, out _, out var apiKey) ||
                apiKey.Length == 0)
            {
                var storeName = string.IsNullOrWhiteSpace(settings.StoreName)
                    ? "Örnek Mağaza" : settings.StoreName;
                var (ok, rid, key, err) = await client.RegisterAsync(storeName);
                if (!ok)
                    return Done(new MobileSyncResult(MobileSyncStatus.Failed, 0, err));
                MobileCredentialStore.Save(_appDataDir, rid!, key!);
                client = _clientFactory();
                if (client is null)
                    return Done(new MobileSyncResult(MobileSyncStatus.NotConfigured, 0));
                registered = true;
            }
            MobileSyncResult summary;
            // A fresh registration always forces a backfill, even if the stored flag says it is
            // done.
            if (registered || !settings.MobileBackfillDone)
            {
                summary = await BackfillAsync(client, settings);
            }
            else
            {
                var payload = await Task.Run(() =>
                    BuildPayload(3, settings.MobileDetailConsent));
                var (ok, count, error) = await client.PushDailySalesAsync(payload);
                summary = ok ? new MobileSyncResult(MobileSyncStatus.Ok, count)
                             : new MobileSyncResult(MobileSyncStatus.Failed, 0, error);
            }
            // Details are sent only after the day summary succeeded and consent is set. A detail
            // error turns the result into Failed but keeps the count of days already pushed.
            if (summary.Status != MobileSyncStatus.Ok || !settings.MobileDetailConsent)
                return Done(summary);
            var detailError = await PushDetailsAsync(client, settings);
            return Done(detailError is null
                ? summary
                : new MobileSyncResult(MobileSyncStatus.Failed, summary.PushedDays, detailError));
        }
        finally { _pushLock.Release(); }
    }

    /// <summary>
    /// Reloads settings, applies the one change and saves. This keeps the possibly stale copy held
    /// by this push from overwriting other settings changed meanwhile.
    /// </summary>
    private void KaydetTaze(Action<AppSettings> degistir)
    {
        var fresh = _settings();
        degistir(fresh);
        _saveSettings(fresh);
    }

    /// <summary>
    /// The cursor is saved after each accepted batch, so a later failure resumes from the last
    /// accepted receipt. Credits and then low stock follow; the first error is returned and later
    /// steps are skipped.
    /// </summary>
    private async Task<string?> PushDetailsAsync(MobileApiClient client, AppSettings settings)
    {
        var cursor = settings.MobileReceiptCursor;
        while (true)
        {
            var (receipts, lastId) = await Task.Run(() => BuildReceiptsDelta(cursor, ReceiptChunk));
            if (receipts.Count == 0)
                break;
            var (ok, _, error) = await client.PushReceiptsAsync(receipts);
            if (!ok)
                return error;
            cursor = lastId;
            // The in-memory copy is updated too, so later steps of this push see the new cursor.
            settings.MobileReceiptCursor = cursor;
            KaydetTaze(t => t.MobileReceiptCursor = lastId);
            if (receipts.Count < ReceiptChunk)
                break;
        }
        var credits = await Task.Run(BuildCreditAccounts);
        var (creditsOk, creditsErr) = await client.PushCreditAccountsAsync(credits);
        if (!creditsOk)
            return creditsErr;
        var lowStock = await Task.Run(BuildLowStock);
        var (stockOk, stockErr) = await client.PushLowStockAsync(lowStock);
        return stockOk ? null : stockErr;
    }

    /// <summary>
    /// On failure it returns the days already accepted. The flag stays false, so the next push
    /// retries the whole 90 days.
    /// </summary>
    private async Task<MobileSyncResult> BackfillAsync(MobileApiClient client, AppSettings settings)
    {
        var payload = await Task.Run(() => BuildPayload(BackfillDays, settings.MobileDetailConsent));
        var totalUpdated = 0;
        for (var i = 0; i < payload.Count; i += BackfillChunk)
        {
            var chunk = payload.Skip(i).Take(BackfillChunk).ToList();
            var (ok, count, error) = await client.PushDailySalesAsync(chunk);
            if (!ok)
                return new MobileSyncResult(MobileSyncStatus.Failed, totalUpdated, error);
            totalUpdated += count;
        }
        settings.MobileBackfillDone = true;
        KaydetTaze(t => t.MobileBackfillDone = true);
        return new MobileSyncResult(MobileSyncStatus.Ok, totalUpdated);
    }

    /// <summary>
    /// Each call cancels the pending timer, so the push runs two minutes after the last sale in a
    /// burst. The task is not awaited.
    /// </summary>
    public void NotifySaleCompleted()
    {
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        _ = DebouncedPushAsync(cts.Token);
    }

    private async Task DebouncedPushAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), ct);
        }
        catch (TaskCanceledException)
        {
            // A newer sale cancelled this wait, and its own timer will push.
            return;
        }
        // Exceptions are swallowed because nothing observes this fire-and-forget task.
        try { await PushAsync(); } catch { }
    }

    /// <summary>
    /// Runs forever: 15 minutes after any non-failed result. A failure doubles the delay with a
    /// 30-minute cap, so 15 becomes 30 and stays at 30 until a push stops failing.
    /// </summary>
    public async Task RunStartupLoopAsync()
    {
        var delay = TimeSpan.FromMinutes(15);
        while (true)
        {
            try
            {
                var result = await PushAsync();
                delay = result.Status == MobileSyncStatus.Failed
                    ? TimeSpan.FromMinutes(Math.Min(delay.TotalMinutes * 2, 30))
                    : TimeSpan.FromMinutes(15);
            }
            catch { }
            await Task.Delay(delay);
        }
    }

    /// <summary>
    /// Every exit of PushAsync passes through here. LastSuccessAt changes only on Ok, and
    /// NotConfigured leaves the text empty.
    /// </summary>
    private MobileSyncResult Done(MobileSyncResult r)
    {
        LastResultText = r.Status switch
        {
            MobileSyncStatus.Ok => $"✓ Son gönderim {DateTime.Now:HH:mm} ({r.PushedDays} gün)",
            MobileSyncStatus.Failed => "✗ " + r.Error,
            MobileSyncStatus.SkippedClientMode => "Client modunda gönderim ana kasadan yapılır",
            _ => "",
        };
        if (r.Status == MobileSyncStatus.Ok)
            LastSuccessAt = DateTime.Now;
        return r;
    }
}
