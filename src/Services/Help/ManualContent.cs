/*
 * Defines the built-in user manual as a fixed sequence of sections, one per screen, each with a
 * title and a body. The helper writes every body in the line format that ManualRenderer reads, so
 * each section renders as a bold heading followed by two paragraphs. The sequence is built once,
 * on first use of the class, and the property has no setter. The top-menu group names inside the
 * navigation hints repeat Tm's W_ labels as plain text, so they do not follow a label change made
 * there.
 */
namespace CybeZa.WPF.Services.Help;

/// <summary>Kılavuzun bir konusu: başlık ve ManualRenderer'ın işlediği gövde metni.</summary>
public record ManualSection(string Title, string Body);

/// <summary>Programla gelen kullanım kılavuzu: her ekran için bir konu — ne yapar, nasıl açılır
/// (üst menü → kart; Ctrl+K ile de aranır).</summary>
public static class ManualContent
{
    /// <summary>
    /// Joins the three parts with '\n'. For example, S("Stok", "Stok durumu…", "Ürünler → Stok.")
    /// gives three lines: "# Stok", the description, and "Nasıl açılır: Ürünler → Stok.".
    /// ManualRenderer turns the first line into an 18-point bold heading without the "# ". None of
    /// the what or how texts here contains a line break, and a what text that began with "- " would
    /// render as a one-item bullet list instead of a paragraph.
    /// </summary>
    private static ManualSection S(string title, string what, string how) =>
        new(title, $"# {title}\n{what}\nNasıl açılır: {how}");

    /// <summary>
    /// There are thirty sections, yielded in the order they are listed. Each title here is also the
    /// QN_ title of a quick-access card in Tm. Tm has only two card titles without a section here,
    /// "Yeni Ürün" and "Fire Girişi", and both appear inside other sections' hints. Nothing here is
    /// generated from Tm, so a section for a new screen has to be written by hand.
    /// </summary>
    public static IEnumerable<ManualSection> Sections { get; } =
    [
        S("Ana Sayfa", "Günün cirosu, satış ve tahsilatları, bekleyen görevler, kritik stok ve açık veresiyeler.", "program açılınca gelir; Satış → Ana Sayfa."),
        S("Satış", "Barkod ya da arama ile ürünü sepete ekleyin, miktar, fiyat ve iskontoyu düzeltin, müşteri seçin ve ödeme türüyle satışı tamamlayın; yazıcı tanımlıysa fiş basılır. F10 kartla öder.", "Satış → Satış."),
        S("Satış Geçmişi", "Geçmiş satışları tarih aralığı ve metinle arayın, ayrıntıya bakın, fişi yeniden basın, iade alın ya da iadeyi iptal edin, Excel'e aktarın.", "Satış → Satış Geçmişi; sağ kenarda Satış İşlemleri."),
        S("Okul Listeleri", "Sepetten kaydedilen listeleri görün, silin; satış ekranında bir listeyi sepete yükleyin.", "Satış → Okul Listeleri."),
        S("Ürünler", "Ürün listesi ve arama; yeni ürün, ürün kartı (fiyat, barkod, resim), silme, kasada görünme ve favori.", "Ürünler → Ürünler ya da Yeni Ürün; sol kenarda Ürün ve Hizmetler."),
        S("Stok", "Stok durumu ve değeri, yalnız azalanlar, hareketler ve fire kaydı.", "Ürünler → Stok."),
        S("Kategoriler", "Kategori ekleme, silme, yeniden adlandırma, birleştirme; kasada görünme ve sıra.", "Ürünler → Kategoriler."),
        S("Toplu Fiyat Güncelle", "Seçilen ürünlerin fiyatını yüzde, tutar ya da elle değiştirin; yuvarlayın, önizleyin, uygulayın.", "Ürünler → Toplu Fiyat Güncelle."),
        S("Toplu Alan Düzenle", "Birçok ürünün kategorisini, kasada görünmesini ya da favorisini tek seferde değiştirin.", "Ürünler → Toplu Alan Düzenle."),
        S("Ürün Birleştir", "Aynı ürünün iki kaydını önizleyip tek kayıtta birleştirin (geri alınamaz).", "Ürünler → Ürün Birleştir."),
        S("Etiket Bas", "Raf etiketi için ürün ekleyin, adet ve şablon seçin, önizleyip yazdırın.", "Ürünler → Etiket Bas; ürün satırında sağ tık."),
        S("İhtiyaç Listesi", "Alınacaklar: ekleyin, azalan stoğu ekleyin, alındı işaretleyin, silin.", "Ürünler → İhtiyaç Listesi; Ana Sayfa'daki kritik stok kartı."),
        S("Eksik Stok Raporu", "Azalan ürünler tedarikçiye göre gruplanır; bir grubu ihtiyaç listesine ekleyin.", "Raporlar → Eksik Stok Raporu."),
        S("Müşteriler", "Müşteri listesi ve kartı, bakiye, hesap hareketleri, devir bakiyesi.", "Müşteriler → Müşteriler."),
        S("Tahsilat", "Bakiyesi olan müşterilerden ödeme alın, makbuz basın, tahsilatı düzeltin ya da iptal edin.", "Müşteriler → Tahsilat; müşteri kartından."),
        S("Tedarikçiler", "Tedarikçi listesi ve kartı, son alışlar, aktif/pasif.", "Alış & Fatura → Tedarikçiler."),
        S("Mal Kabul", "Tedarikçiden gelen malı satır satır girin; stok ve alış fiyatı güncellenir.", "Alış & Fatura → Mal Kabul; tedarikçi listesinden."),
        S("E-Fatura Aktar", "e-Fatura XML dosyasını seçin, tedarikçi ve ürünleri eşleyin, alış olarak aktarın.", "Alış & Fatura → E-Fatura Aktar."),
        S("Alış İade", "Tedarikçiye iade edilen malı girin; stoktan düşülür.", "İade & Fire → Alış İade."),
        S("Fire Raporu", "Dönemin fire kayıtları ve maliyeti; fire girişi; Excel.", "İade & Fire → Fire Raporu ya da Fire Girişi."),
        S("Gün Sonu Raporu", "Seçilen günün satışları, iadeler, ödeme türleri, KDV dökümü, veresiye tahsilatı ve kaporalar; Excel'e aktarılır.", "Raporlar → Gün Sonu Raporu; sağ kenarda Kasa ve Yatırım."),
        S("Ön Muhasebe", "Dönemin cirosu, alış fiyatına göre maliyet ve kârı, KDV, fire, giderler ve net kazanç; günlük ciro grafiği; Excel (2 sayfa). Kâr yalnız karlılık yetkisiyle görünür.", "Raporlar → Ön Muhasebe."),
        S("Kategori Satışları", "Dönemin kategorilere göre cirosu, kârı ve adedi; çubuk, pasta ve tablo; Excel.", "Raporlar → Kategori Satışları."),
        S("Ürün Analizi", "En çok ciro yapan 10 ürün ve satılmayan stok; Excel.", "Raporlar → Ürün Analizi."),
        S("Giderler", "Dönemin giderleri ve kategori toplamları; gider ekleme, silme (tezgâhtar için patron onayı), not kopyalama, Excel.", "Ofis & Yardım → Giderler."),
        S("Görevler & Takvim", "Takvimde seçili günün görevleri; görev ekleme, yapıldı işaretleme, silme, başlığı kopyalama.", "Ofis & Yardım → Görevler & Takvim; Ana Sayfa'daki görev kartı."),
        S("Pazaryeri", "Ürünleri çevrim içi kataloğa gönderin ve eşitleyin.", "Ofis & Yardım → Pazaryeri; sol kenarda Satış Kanalları."),
        S("Kullanım Kılavuzu", "Bu kılavuz: soldan konu seçin ya da arayın.", "Ofis & Yardım → Kullanım Kılavuzu."),
        S("Kullanıcılar", "Kullanıcı ekleme, aktif/pasif, rol, şifre, yetkiler ve iskonto sınırları.", "Yönetim → Kullanıcılar."),
        S("Ayarlar", "Mağaza bilgisi, yazıcı, çalışma modu, yedekleme, mobil, güncelleme.", "Yönetim → Ayarlar."),
    ];
}
