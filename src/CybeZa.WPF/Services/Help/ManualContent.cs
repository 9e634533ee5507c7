namespace CybeZa.WPF.Services.Help;

/// <summary>Kılavuzun bir konusu: başlık ve ManualRenderer'ın işlediği gövde metni.</summary>
public record ManualSection(string Title, string Body);

/// <summary>Programla gelen kullanım kılavuzu: her ekran için bir konu — ne yapar, nasıl açılır.</summary>
public static class ManualContent
{
    private static ManualSection S(string title, string what, string how) =>
        new(title, $"# {title}\n{what}\nNasıl açılır: {how}");

    public static IEnumerable<ManualSection> Sections { get; } =
    [
        S("Ana Sayfa", "Günün cirosu, satış ve tahsilatları, bekleyen görevler, kritik stok ve açık veresiyeler.", "program açılınca gelir; sol menüden Ana Sayfa."),
        S("Satış", "Barkod ya da arama ile ürünü sepete ekleyin, miktar, fiyat ve iskontoyu düzeltin, müşteri seçin ve ödeme türüyle satışı tamamlayın; fiş yazıcı tanımlıysa basılır. F10 kartla öder.", "menüden Satış."),
        S("Satış Geçmişi", "Geçmiş satışları tarih aralığı ve metinle arayın, ayrıntıya bakın, fişi yeniden basın, iade alın ya da iadeyi iptal edin, Excel'e aktarın.", "menüden Satış Geçmişi."),
        S("Okul Listeleri", "Sepetten kaydedilen listeleri görün, silin; satış ekranında bir listeyi sepete yükleyin.", "menüden Okul Listeleri."),
        S("Ürünler", "Ürün listesi ve arama; yeni ürün, ürün kartı (fiyat, barkod, resim), silme, kasada görünme ve favori.", "menüden Ürünler."),
        S("Stok", "Stok durumu ve değeri, yalnız azalanlar, hareketler ve fire kaydı.", "menüden Stok."),
        S("Kategoriler", "Kategori ekleme, silme, yeniden adlandırma, birleştirme; kasada görünme ve sıra.", "menüden Kategoriler."),
        S("Toplu Fiyat Güncelleme", "Seçilen ürünlerin fiyatını yüzde, tutar ya da elle değiştirin; yuvarlayın, önizleyin, uygulayın.", "menüden Toplu Fiyat."),
        S("Toplu Alan Düzenleme", "Birçok ürünün kategorisini, kasada görünmesini ya da favorisini tek seferde değiştirin.", "menüden Toplu Alan Düzenleme."),
        S("Ürün Birleştirme", "Aynı ürünün iki kaydını önizleyip tek kayıtta birleştirin (geri alınamaz).", "menüden Ürün Birleştirme."),
        S("Etiket Yazdırma", "Raf etiketi için ürün ekleyin, adet ve şablon seçin, önizleyip yazdırın.", "menüden Etiketler; ürün satırında sağ tık → Etiket."),
        S("Azalan Stok (Tedarikçiye Göre)", "Azalan ürünler tedarikçiye göre gruplanır; bir grubu ihtiyaç listesine ekleyin.", "menüden Azalan Stok."),
        S("İhtiyaç Listesi", "Alınacaklar: ekleyin, azalan stoğu ekleyin, alındı işaretleyin, silin.", "menüden İhtiyaç Listesi; ana sayfadaki kritik stok kartından."),
        S("Müşteriler", "Müşteri listesi ve kartı, bakiye, hesap hareketleri, devir bakiyesi.", "menüden Müşteriler."),
        S("Tahsilat", "Bakiyesi olan müşterilerden ödeme alın, makbuz basın, tahsilatı düzeltin ya da iptal edin.", "menüden Tahsilat; müşteri kartından Tahsilat."),
        S("Cari (Tedarikçiler)", "Tedarikçi listesi ve kartı, son alışlar, aktif/pasif.", "menüden Cari."),
        S("Mal Kabul", "Tedarikçiden gelen malı satır satır girin; stok ve alış fiyatı güncellenir.", "menüden Mal Kabul; tedarikçi listesinden."),
        S("Alış İade", "Tedarikçiye iade edilen malı girin; stoktan düşülür.", "menüden Alış İade."),
        S("e-Fatura Aktarma", "e-Fatura XML dosyasını seçin, tedarikçi ve ürünleri eşleyin, alış olarak aktarın.", "menüden e-Fatura."),
        S("Gün Sonu", "Seçilen günün satışları, iadeler, ödeme türleri, KDV dökümü, tahsilatlar ve kaporalar; Excel'e aktarılır.", "menüden Raporlar → Gün Sonu."),
        S("Ön Muhasebe", "Dönemin cirosu, alış fiyatına göre maliyet ve kârı, KDV, fire, giderler ve net kazanç; günlük ciro grafiği; Excel (2 sayfa). Kâr yalnız karlılık yetkisiyle görünür.", "menüden Raporlar → Ön Muhasebe."),
        S("Kategori Bazında Satış", "Dönemin kategorilere göre cirosu, kârı ve adedi; çubuk, pasta ve tablo; Excel.", "menüden Raporlar → Kategori Satış."),
        S("Ürün Analizi", "En çok ciro yapan 10 ürün ve satılmayan stok; Excel.", "menüden Raporlar → Ürün Analizi."),
        S("Fire Raporu", "Dönemin fire kayıtları ve maliyeti; yeni fire girişi; Excel.", "menüden Raporlar → Fire."),
        S("Giderler", "Dönemin giderleri ve kategori toplamları; gider ekleme, silme (tezgâhtar için patron onayı), not kopyalama, Excel.", "menüden Giderler."),
        S("Yapılacaklar", "Takvimde günün görevleri; görev ekleme, yapıldı işaretleme, silme, başlığı kopyalama.", "menüden Yapılacaklar; ana sayfadaki görev kartından."),
        S("Market", "Ürünleri çevrim içi kataloğa gönderin ve eşitleyin.", "menüden Market."),
        S("Kullanıcılar", "Kullanıcı ekleme, aktif/pasif, rol, şifre, yetkiler ve iskonto sınırları.", "menüden Kullanıcılar (patron)."),
        S("Ayarlar", "Mağaza bilgisi, yazıcı, çalışma modu, yedekleme, mobil, güncelleme.", "menüden Ayarlar."),
        S("Kullanım Kılavuzu", "Bu kılavuz: soldan konu seçin ya da arayın.", "menüden Kılavuz."),
    ];
}
