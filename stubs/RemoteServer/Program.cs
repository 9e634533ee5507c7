// Yerine geçen: programın uzak servisleri (shared/gaps/70-remote.md §4), yalnız istemci kodundan yazıldı:
// üreticinin filo ve reklam servisi ile mobil API (tek sunucu: MobileSyncUrl), pazaryeri köprüsü (MarketUrl,
// MarketApiKey), Velopack güncelleme beslemesi (UpdateUrl) ve çökme raporu ucu (CrashReportUrl). Yalnız 127.0.0.1.
//   dotnet RemoteServer.dll --port 5080 [--data KLASÖR] [--orders DOSYA] [--updates KLASÖR] [--market-key ANAHTAR]
// KLASÖR: state.json, crash/*.json ve filonun cevapları (fleet.json: duyurular, reklamlar, güncelleme; ads/ görselleri).
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace RemoteServer;

public static class StandIn
{
    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        var cfg = b.Configuration;
        b.WebHost.UseUrls($"http://127.0.0.1:{cfg["port"] ?? "5080"}");
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        string? data = cfg["data"], ordersFile = cfg["orders"];
        if (data != null) Directory.CreateDirectory(data);
        var st = data != null && File.Exists(Path.Combine(data, "state.json"))
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(data, "state.json")))! : new State();
        st.Orders = ordersFile != null && File.Exists(ordersFile) ? JsonNode.Parse(File.ReadAllText(ordersFile))!.AsArray() : [];
        b.Services.AddSingleton(st);
        var app = b.Build();

        IResult Save(IResult r)
        {
            if (data != null) File.WriteAllText(Path.Combine(data, "state.json"), JsonSerializer.Serialize(st));
            if (ordersFile != null) File.WriteAllText(ordersFile, st.Orders.ToJsonString());
            return r;
        }
        IResult Fail(int code, string key, string msg) => Results.Json(new Dictionary<string, string> { [key] = msg }, statusCode: code);
        string H(HttpRequest r, string name) => r.Headers[name].ToString();
        Shop? ShopOf(HttpRequest r) => st.Shops.TryGetValue(H(r, "X-Shop-Id"), out var s) && s.ApiKey == H(r, "X-Api-Key") ? s : null;
        bool MarketOk(HttpRequest r) => H(r, "X-Api-Key") is { Length: > 0 } k && (cfg["market-key"] is not { } mk || mk == k);
        string NewKey() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
        void Serve(string? dir, string path)
        {
            if (dir == null || !Directory.Exists(dir)) return;
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(dir)), RequestPath = path, ServeUnknownFileTypes = true });
        }
        Serve(cfg["updates"], "/updates");
        Serve(data == null ? null : Path.Combine(data, "ads"), "/ads");

        // Fleet (Kule): kurulum kaydı ve nabız; cevap veri klasöründeki fleet.json'dan (yoksa boş).
        app.MapPost("/v1/installs/register", (JsonNode body) =>
        {
            lock (st)
            {
                var id = Guid.NewGuid().ToString();
                st.Installs[id] = new Install { Key = NewKey(), Registration = body };
                return Save(Results.Json(new { installId = id, installKey = st.Installs[id].Key }));
            }
        });
        app.MapPost("/v1/installs/me/heartbeat", (HttpRequest r, JsonNode body) =>
        {
            lock (st)
            {
                if (!st.Installs.TryGetValue(H(r, "X-Install-Id"), out var i) || i.Key != H(r, "X-Install-Key"))
                    return Fail(401, "hata", "Kurulum tanınmadı");
                i.Heartbeats.Add(body);
                var f = data != null && File.Exists(Path.Combine(data, "fleet.json"))
                    ? JsonNode.Parse(File.ReadAllText(Path.Combine(data, "fleet.json")))! : new JsonObject();
                return Save(Results.Json(new { announcements = f["announcements"] ?? new JsonArray(), update = f["update"], ads = f["ads"] ?? new JsonArray() }));
            }
        });

        // Mobil API: dükkân kaydı; günler tarihe, fişler numaraya göre güncellenir; cari ve az stok listesi yenilenir.
        app.MapPost("/v1/shops/register", (JsonNode body) =>
        {
            lock (st)
            {
                var id = Guid.NewGuid().ToString();
                st.Shops[id] = new Shop { Name = (string?)body["name"] ?? "", ApiKey = NewKey() };
                return Save(Results.Json(new { shopId = id, apiKey = st.Shops[id].ApiKey }));
            }
        });
        var me = app.MapGroup("/v1").AddEndpointFilter(async (c, next) =>
            ShopOf(c.HttpContext.Request) != null ? await next(c) : Fail(401, "error", "Dükkân tanınmadı"));
        IResult Upsert(HttpRequest r, JsonNode body, string list, string key, Func<Shop, Dictionary<string, JsonNode?>> map, string answer)
        {
            lock (st)
            {
                var to = map(ShopOf(r)!);
                var items = body[list]!.AsArray();
                foreach (var x in items) to[(string)x![key]!] = x.DeepClone();
                return Save(Results.Json(new Dictionary<string, int> { [answer] = items.Count }));
            }
        }
        me.MapPut("/shops/me/daily-sales", (HttpRequest r, JsonNode body) => Upsert(r, body, "days", "date", s => s.Days, "updated"));
        me.MapPut("/shops/me/receipts", (HttpRequest r, JsonNode body) => Upsert(r, body, "receipts", "receiptNo", s => s.Receipts, "upserted"));
        me.MapPut("/shops/me/credit-accounts", (HttpRequest r, JsonNode body) => { lock (st) { ShopOf(r)!.Accounts = body["accounts"]; return Save(Results.NoContent()); } });
        me.MapPut("/shops/me/low-stock", (HttpRequest r, JsonNode body) => { lock (st) { ShopOf(r)!.LowStock = body["items"]; return Save(Results.NoContent()); } });
        me.MapPost("/shops/me/mobile-account", (HttpRequest r, JsonNode body) => { lock (st) { ShopOf(r)!.Email = (string?)body["email"]; return Save(Results.NoContent()); } });
        me.MapPost("/shops/me/mobile-account/reset", (HttpRequest r) =>
            ShopOf(r)!.Email == null ? Fail(404, "error", "Mobil hesap yok") : Results.NoContent());
        me.MapGet("/devices", (HttpRequest r) => Results.Json(ShopOf(r)!.Devices));
        // Telefonun eşleşmesinin yerine: bir cihaz ekler.
        me.MapPost("/devices", (HttpRequest r, JsonNode body) =>
        {
            lock (st)
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                var d = new Device(Guid.NewGuid(), (string?)body["name"] ?? "Telefon", now, now);
                ShopOf(r)!.Devices.Add(d);
                return Save(Results.Json(d));
            }
        });
        me.MapDelete("/devices/{id:guid}", (HttpRequest r, Guid id) =>
        {
            lock (st) return ShopOf(r)!.Devices.RemoveAll(d => d.Id == id) == 0 ? Fail(404, "error", "Cihaz yok") : Save(Results.NoContent());
        });

        // Pazaryeri köprüsü: ürünler sku'ya göre, stok; siparişler --orders dosyasından, durumları oraya yazılır.
        var market = app.MapGroup("/api").AddEndpointFilter(async (c, next) =>
            MarketOk(c.HttpContext.Request) ? await next(c) : Fail(401, "error", "API anahtarı geçersiz"));
        market.MapGet("/ping", () => Results.Json(new { ok = true, shop = cfg["shop"] ?? "Yerel mağaza" }));
        market.MapPut("/products", (JsonNode body) =>
        {
            lock (st)
            {
                var items = body["products"]!.AsArray();
                foreach (var p in items) st.Products[(string)p!["sku"]!] = p.DeepClone();
                return Save(Results.Json(new { upserted = items.Count }));
            }
        });
        market.MapPost("/products/{sku}/stock", (string sku, JsonNode body) =>
        {
            lock (st)
            {
                if (!st.Products.TryGetValue(sku, out var p)) return Fail(404, "error", "Ürün yok");
                p!["stock"] = body["stock"]!.DeepClone();
                return Save(Results.Ok());
            }
        });
        market.MapGet("/orders/new", () => { lock (st) return Results.Text(new JsonArray(st.Orders.Where(o => (string?)o!["status"] == "new").Select(o => o!.DeepClone()).ToArray()).ToJsonString(), "application/json"); });
        market.MapPost("/orders/{id:int}/status", (int id, JsonNode body) =>
        {
            lock (st)
            {
                var o = st.Orders.FirstOrDefault(o => (int?)o!["id"] == id);
                if (o == null) return Fail(404, "error", "Sipariş yok");
                o["status"] = (string?)body["status"];
                return Save(Results.Ok());
            }
        });

        // Çökme raporları: zarflar saklanır (veri klasöründe crash/*.json).
        foreach (var path in new[] { "/hata.php", "/v1/telemetry/errors" })
            app.MapPost(path, (JsonNode body) =>
            {
                lock (st)
                {
                    st.Crashes.Add(body);
                    if (data != null)
                    {
                        Directory.CreateDirectory(Path.Combine(data, "crash"));
                        File.WriteAllText(Path.Combine(data, "crash", $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{st.Crashes.Count}.json"), body.ToJsonString());
                    }
                    return Save(Results.Ok());
                }
            });
        return app;
    }
}

public sealed class State
{
    public Dictionary<string, Install> Installs { get; set; } = [];
    public Dictionary<string, Shop> Shops { get; set; } = [];
    public Dictionary<string, JsonNode?> Products { get; set; } = [];
    public List<JsonNode?> Crashes { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public JsonArray Orders { get; set; } = [];
}

public sealed class Install
{
    public string Key { get; set; } = "";
    public JsonNode? Registration { get; set; }
    public List<JsonNode?> Heartbeats { get; set; } = [];
}

public sealed class Shop
{
    public string Name { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string? Email { get; set; }
    public Dictionary<string, JsonNode?> Days { get; set; } = [];
    public Dictionary<string, JsonNode?> Receipts { get; set; } = [];
    public JsonNode? Accounts { get; set; }
    public JsonNode? LowStock { get; set; }
    public List<Device> Devices { get; set; } = [];
}

public sealed record Device(Guid Id, string Name, string CreatedAt, string LastSeenAt);
