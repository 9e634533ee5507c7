/*
 * Modal license-agreement dialog that shows a fixed Turkish text and records whether the user
 * accepted it. The scroll handler enables the accept button and hides the scroll hint once the
 * text has been scrolled to its end. Open shows the dialog modally and returns the Accepted flag
 * after it closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace CybeZa.WPF.Views.Shell;

public partial class EulaWindow : Window
{
    /// <summary>
    /// Stays false unless Accept_Click runs, so Reject and closing through the title bar both yield
    /// false.
    /// </summary>
    public bool Accepted { get; private set; }

    public EulaWindow()
    {
        InitializeComponent();
        // The text comes from the constant below rather than from the markup, so changing the
        // agreement means editing EulaText.
        EulaTextBlock.Text = EulaText;
    }

    /// <summary>
    /// Verbatim string: the doubled quotes inside it are literal quote marks, and its line breaks
    /// are shown in the dialog exactly as written.
    /// </summary>
    private const string EulaText = @"DRALATO YÖNETİM SİSTEMİ — SON KULLANICI LİSANS SÖZLEŞMESİ

Son güncelleme: Temmuz 2026 · Sürüm 1.3

Bu yazılımı (""Yazılım"") kurarak veya kullanarak, aşağıdaki koşulları kabul etmiş olursunuz.
Koşulları kabul etmiyorsanız Yazılımı kullanmayın.

1. LİSANS
MELSAVIA, size bu Yazılımı işletmenizde (bir veya birden çok kasada) kullanmanız için devredilemez,
münhasır olmayan bir kullanım hakkı verir. Yazılımın mülkiyeti ve tüm fikri mülkiyet hakları
MELSAVIA'e aittir; bu sözleşme size yalnızca kullanım hakkı tanır, mülkiyet devretmez.

2. KISITLAMALAR
Yazılımı; kaynak koda dönüştüremez, tersine mühendislik yapamaz, kopyalayıp dağıtamaz, kiralayamaz
veya üçüncü kişilere devredemezsiniz. Yazılım üzerindeki telif, marka ve diğer bildirimleri
kaldıramaz veya değiştiremezsiniz.

3. VERİLERİNİZ VE YEDEKLEME
Yazılım tüm iş verilerinizi (satış, stok, cari, kullanıcı vb.) TAMAMEN YEREL olarak, sizin
bilgisayarınızda saklar; bu veriler sizin sorumluluğunuzdadır. Veri kaybına karşı düzenli yedek
almanız önemle önerilir (Yazılım otomatik ve elle yedekleme sağlar). Disk arızası, yanlış kullanım
veya benzeri nedenlerle oluşabilecek veri kaybından MELSAVIA sorumlu tutulamaz. Yazılım, hataların
giderilmesi amacıyla kişisel veri içermeyen anonim hata raporlarını geliştiriciye iletebilir.

MELSAVIA MOBİL (İSTEĞE BAĞLI BULUT AKTARIMI): MELSAVIA Mobil özelliğini etkinleştirirseniz günlük satış
özet rakamları; ayrıca uygulama içinde AÇIK ONAY vermeniz hâlinde satış fişi detayları
(satırlarıyla), veresiye bakiye listesi ve kritik stok listesi MELSAVIA bulut sunucusuna şifreli
bağlantıyla aktarılır. Bu veriler YALNIZCA mobil uygulamanın size raporlama yapması amacıyla
işlenir; üçüncü kişilerle paylaşılmaz ve yalnız dükkân sahibinin yetkilendirdiği telefonlardan
erişilebilir. Özelliği ve onayı Ayarlar → Mobil ekranından dilediğiniz an kapatabilirsiniz;
kapatıldığında detay veriler dükkândan çıkmaz.

MELSAVIA Kule bağlantısı: Program, düzgün çalışması, güncellenmesi ve desteklenmesi için MELSAVIA sunucularına düzenli olarak teknik ve kullanım bilgileri gönderir. Bunlar: yazılım ve işletim sistemi sürümü; çalışma modu (ana/terminal) ve bağlı terminal sayısı; varsa MELSAVIA Mobil dükkân kimliğiniz; son yedekleme bilgisi (zaman, boyut, başarı durumu); açılış süresi ve bekleyen hata raporu sayısı; günlük toplam işlem sayıları; gösterilen ve tıklanan reklam sayıları ile kapatılan duyurular gibi teknik ve toplu kullanım bilgileridir. Bu bilgiler işletmenizin teknik ve toplu kullanım verileridir. MELSAVIA Kule'ye ilk bağlantıda cihazınızın anonim bir kimliği kaydedilir; ayarlarda girdiğiniz işletme adı ise her nabızda güncellenerek gönderilir. Ayrıca bilgisayarınızın makine adı ve bağlantınızın IP adresi, filo yönetimi ve kötüye kullanım tespiti amacıyla işlenir; bu iki bilginin yalnızca en son değeri saklanır. Bunun dışında müşteri bilgileri, satış kalemleri, tutarlar gibi işletme verileri gönderilmez. Reklam ve duyuru etkileşimi yalnızca toplam sayılar olarak ölçülür; kişi bazlı davranış profillemesi yapılmaz.

Ücretsiz sürüm: DraleNia ücretsiz sunulur. Bu sürümde, açılışta ve Ana Sayfa'da sektörünüze
uygun tanıtım/duyuru içerikleri gösterilebilir. Reklamlar yalnızca işletmenizin sektörüne göre
seçilir — kişisel veri veya davranış profillemesi KULLANILMAZ. Reklam pencereleri kapatılabilir ve
satış işlemlerinizi engellemez.

4. GÜNCELLEMELER
Yazılım, hata düzeltmeleri ve yeni özellikler için otomatik güncelleme alabilir. Güncellemeler bu
sözleşmeye tabidir. Sözleşme metni değişirse, güncellenmiş metni onaylamanız istenebilir.

5. GARANTİ REDDİ
Yazılım ""OLDUĞU GİBİ"" sunulur. MELSAVIA, Yazılımın kesintisiz veya hatasız çalışacağını, belirli bir
amaca uygunluğunu açık veya zımni olarak garanti etmez.

6. SORUMLULUK SINIRI
Yürürlükteki yasaların izin verdiği azami ölçüde, MELSAVIA; Yazılımın kullanımından doğan dolaylı,
arızi veya sonuçsal zararlardan (kâr kaybı, veri kaybı, iş kesintisi vb.) sorumlu değildir.

7. FESİH
Bu sözleşme koşullarını ihlal etmeniz hâlinde lisansınız kendiliğinden sona erer. Fesih sonrası
Yazılımı kullanmayı durdurmanız gerekir.

8. UYGULANACAK HUKUK
Bu sözleşme Türkiye Cumhuriyeti yasalarına tabidir. Uyuşmazlıklarda Türkiye mahkemeleri yetkilidir.

İletişim / destek: MELSAVIA Yazılım

Bu Yazılımı kullanmaya devam ederek yukarıdaki koşulları okuduğunuzu ve kabul ettiğinizi beyan edersiniz.";

    /// <summary>
    /// Runs on every scroll or size change of the text's scroll viewer. It only ever enables the
    /// button and never disables it again, so once the end has been reached the button stays
    /// available.
    /// </summary>
    private void TextScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Kaydırma sonuna gelindiğinde kabul düğmesini aç
        if (e.ExtentHeight <= e.ViewportHeight ||
            e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 4)
        {
            // Unlocks when the content fits without scrolling, or when the bottom edge is within 4
            // pixels of the end. With ExtentHeight 1000 and ViewportHeight 300, an offset of 697
            // gives 997, which passes the 996 threshold. The tolerance lets an offset a few pixels
            // short still count as the end.
            AcceptButton.IsEnabled = true;
            ScrollHintText.Visibility = Visibility.Collapsed;
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }

    /// <summary>
    /// Blocks until the dialog closes, then reports the result. Callers get false for any close
    /// other than the accept button.
    /// </summary>
    public static bool Open()
    {
        var w = new EulaWindow();
        w.ShowDialog();
        return w.Accepted;
    }
}
