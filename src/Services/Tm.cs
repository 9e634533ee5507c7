/*
 * Keeps the shell's fixed strings as parameterless static methods. Each method returns one
 * literal, except PC_PriceOverride through PC_Refund, which forward to Auth.PermissionCatalog.
 * Members come in families by prefix and pair up by position or by a shared suffix. The top-menu
 * ids line up with the first eight W_ labels, the rail ids line up with the next four, and each
 * quick-access card is a QA_/QN_/QD_/QK_ quartet. The words after a prefix are only tags; what a
 * member stands for is the literal it returns.
 */
namespace CybeZa.WPF.Services;

/// <summary>
/// Kabuğun sabit metin tablosu: üst menü / kenar çubuğu / hızlı erişim kimlikleri (küçük harf, kalıcı),
/// Türkçe etiketler (W_, QN_, QD_, QK_), Lucide simge adları (GI_, QI_, SI_), karo ve grafik
/// renk kaynak anahtarları (TB_, CK_) ve yetki kodları (PC_; PermissionCatalog'daki kodlar).
/// </summary>
public static class Tm
{
    // Üst menü kimlikleri
    public static string GM_CreateInvoice() => "alis";
    /// <summary>
    /// The top-menu ids follow the same order as the first eight W_ labels: "alis" goes with "Alış
    /// &amp; Fatura", "musteriler" with "Müşteriler" and "ofis" with "Ofis &amp; Yardım". The ids
    /// are lowercase ASCII and separate literals from the labels, so rewording a label leaves its
    /// id unchanged.
    /// </summary>
    public static string GC_AddSale() => "satis";
    public static string GP_AddReceipt() => "urunler";
    public static string GD_GoosEntry() => "musteriler";
    public static string GR_GoodsReturn() => "iade-fire";
    public static string GT_ReportDrafts() => "raporlar";
    public static string GF_ExportOperations() => "yonetim";
    public static string GA_Settings() => "ofis";

    // Kenar çubuğu kimlikleri
    public static string SG_ProductsAndServices() => "urun-hizmet";
    /// <summary>
    /// The rail ids line up, in order, with W_UruHizmetler through W_KasaVeYatirim. ManualContent's
    /// hints name these rails by their labels and side as plain text, so renaming or moving a rail
    /// leaves those hints unchanged.
    /// </summary>
    public static string SK_SalesChannels() => "satis-kanallari";
    public static string SB_SalesOperations() => "satis-islemleri";
    public static string SF_BoxOfficeDeposit() => "kasa-yatirim";

    // Etiketler
    public static string W_FaturaOlustur() => "Alış & Fatura";
    /// <summary>
    /// The labels quoted in ManualContent's navigation hints, such as "Satış → Satış Geçmişi" or
    /// "Yönetim → Ayarlar", are copies of these strings, not references to them. A label change
    /// here has to be repeated in the manual text to keep the two in step. W_Tumu pairs with no id
    /// here.
    /// </summary>
    public static string W_SatisIsleme() => "Satış";
    public static string W_UrunEkle() => "Ürünler";
    public static string W_GosGiriSi() => "Müşteriler";
    public static string W_MalIade() => "İade & Fire";
    public static string W_RaporTaslaklari() => "Raporlar";
    public static string W_DisaAktar() => "Yönetim";
    public static string W_Ayarlar() => "Ofis & Yardım";
    public static string W_UruHizmetler() => "Ürün ve Hizmetler";
    public static string W_SatisKanallari() => "Satış Kanalları";
    public static string W_SatisIslemleri() => "Satış İşlemleri";
    public static string W_KasaVeYatirim() => "Kasa ve Yatırım";
    public static string W_Tumu() => "Tümü";

    // Lucide simge adları
    public static string GI_Receipt() => "receipt";
    /// <summary>
    /// Icon names are plain strings, and several members share one. GI_Box and QI_Box both return
    /// "package", GI_Receipt and QI_Receipt both return "receipt", and QI_Cube returns "box".
    /// Choose an icon by the name a member returns; changing one member's value affects only the
    /// callers of that member.
    /// </summary>
    public static string GI_Cart() => "shopping-cart";
    public static string GI_Plus() => "plus";
    public static string GI_Clipboard() => "clipboard-list";
    public static string GI_BoxOpen() => "package-open";
    public static string GI_ChartBar() => "chart-bar";
    public static string GI_Box() => "package";
    public static string GI_Settings() => "settings";
    public static string GI_WorldGlobe() => "globe";
    public static string SI_SalesOperations() => "store";
    public static string QI_ArrowDown() => "arrow-down";
    public static string QI_ArrowUp() => "arrow-up";
    public static string QI_Box() => "package";
    public static string QI_CartArrowDown() => "shopping-basket";
    public static string QI_Check() => "check";
    public static string QI_Checkbox() => "square-check";
    public static string QI_Clock() => "clock";
    public static string QI_Cube() => "box";
    public static string QI_CurrencyLira() => "turkish-lira";
    public static string QI_Discount() => "badge-percent";
    public static string QI_Eye() => "eye";
    public static string QI_Forecast() => "chart-line";
    public static string QI_Hammer() => "hammer";
    public static string QI_Info() => "info";
    public static string QI_Lock() => "lock";
    public static string QI_Money() => "banknote";
    public static string QI_Percent() => "percent";
    public static string QI_Receipt() => "receipt";
    public static string QI_Refund() => "undo-2";
    public static string QI_RotateLeft() => "rotate-ccw";
    public static string QI_Shield() => "shield";
    public static string QI_Star() => "star";
    public static string QI_TrendUp() => "trending-up";

    // Karo fırçaları (Brush kaynak anahtarları)
    public static string TB_Amber() => "EzpTileAmberBrush";
    /// <summary>
    /// Each tile key is "EzpTile" + colour + "Brush". There are nine colours with one key each, and
    /// none of these keys is shared with the chart keys.
    /// </summary>
    public static string TB_Blue() => "EzpTileBlueBrush";
    public static string TB_Green() => "EzpTileGreenBrush";
    public static string TB_Indigo() => "EzpTileIndigoBrush";
    public static string TB_Orange() => "EzpTileOrangeBrush";
    public static string TB_Red() => "EzpTileRedBrush";
    public static string TB_Slate() => "EzpTileSlateBrush";
    public static string TB_Teal() => "EzpTileTealBrush";
    public static string TB_Violet() => "EzpTileVioletBrush";

    // Grafik renkleri (Color kaynak anahtarları)
    public static string CK_Series1() => "EzpChartSeries1Color";
    /// <summary>
    /// The chart keys end in "Color" instead: six numbered series colours and one axis-label
    /// colour. No seventh series key exists here.
    /// </summary>
    public static string CK_Series2() => "EzpChartSeries2Color";
    public static string CK_Series3() => "EzpChartSeries3Color";
    public static string CK_Series4() => "EzpChartSeries4Color";
    public static string CK_Series5() => "EzpChartSeries5Color";
    public static string CK_Series6() => "EzpChartSeries6Color";
    public static string CK_AxisLabel() => "EzpChartAxisLabelColor";

    // Yetki kodları (user_permissions.code)
    public static string PC_PriceOverride() => Auth.PermissionCatalog.ChangePrice;
    /// <summary>
    /// PC_PriceOverride through PC_Refund correspond one to one, in the same order, with the seven
    /// Permission enum members; PriceOverride reads PermissionCatalog.ChangePrice. Because they
    /// forward, a value changed in the catalog is picked up here with no edit.
    /// </summary>
    public static string PC_Discount() => Auth.PermissionCatalog.Discount;
    public static string PC_DeleteRecords() => Auth.PermissionCatalog.DeleteRecords;
    public static string PC_ViewReports() => Auth.PermissionCatalog.ViewReports;
    public static string PC_ManageSettings() => Auth.PermissionCatalog.ManageSettings;
    public static string PC_ManageUsers() => Auth.PermissionCatalog.ManageUsers;
    public static string PC_Refund() => Auth.PermissionCatalog.Refund;
    /// <summary>
    /// The remaining codes are literals with four different prefixes: "scr.", "act.", "eylem." and
    /// "ekran.". A member name does not predict its code: PC_Kasa_Acikla returns "scr.stock" and
    /// PC_SaleKarma returns "eylem.urun_birlestir". Copy a code exactly from its literal.
    /// </summary>
    public static string PC_MalIade_Gonder() => "scr.acceptance";
    public static string PC_Periyodik_Iade() => "act.purchases";
    public static string PC_Satis_Islemi_LOAD() => "scr.suppliers";
    public static string PC_Hareket_Gonder() => "scr.operations";
    public static string PC_Kasa_Acikla() => "scr.stock";
    public static string PC_SaleKarma() => "eylem.urun_birlestir";
    public static string PC_Iade_Kasa_Load() => "scr.cash";
    public static string PC_Odeme_Kapama() => "act.stock_w";
    public static string PC_Satis_Monitor_LOAD() => "ekran.on_muhasebe";

    // Hızlı erişim kartları: kimlik (ekran kimliği), ad, açıklama, arama kelimeleri
    public static string QA_WholesalePrice() => "goodsreceipt";
    /// <summary>
    /// Each of the 32 cards is a quartet tied together only by a shared suffix. The WholesalePrice
    /// members make the card with id "goodsreceipt" and title "Mal Kabul". PC_SaleKarma shares a
    /// suffix with the bulk-field card but is not one of its four members.
    /// </summary>
    public static string QN_WholesalePrice() => "Mal Kabul";
    public static string QD_WholesalePrice() => "Tedarikçiden gelen malı stoğa al";
    public static string QK_WholesalePrice() => "alış fatura mal kabul giriş tedarikçi";
    /// <summary>
    /// Card ids are lowercase and unhyphenated, and none of them equals a top-menu or rail id.
    /// </summary>
    public static string QA_OfferDecrease() => "efatura";
    public static string QN_OfferDecrease() => "E-Fatura Aktar";
    public static string QD_OfferDecrease() => "UBL e-faturayı içe aktar, kalemleri eşleştir";
    public static string QK_OfferDecrease() => "e-fatura ubl xml içe aktar alış";
    /// <summary>
    /// Keywords are lowercase and space-separated, and some words repeat across cards. "cari" is in
    /// this card's id and keywords and also in the customer card's keywords, and "barkod" appears
    /// in the sales, label and product cards. A search on such a word can therefore match several
    /// cards.
    /// </summary>
    public static string QA_OfferAlways() => "cari";
    public static string QN_OfferAlways() => "Tedarikçiler";
    public static string QD_OfferAlways() => "Tedarikçi kartları: ekle, düzenle, pasifleştir";
    public static string QK_OfferAlways() => "tedarikçi firma cari";
    public static string QA_PeriodicReturnRate() => "sales";
    public static string QN_PeriodicReturnRate() => "Satış";
    public static string QD_PeriodicReturnRate() => "Kasa satış ekranı";
    public static string QK_PeriodicReturnRate() => "satış kasa sepet barkod fiş";
    /// <summary>
    /// Most QN_ titles repeat a ManualContent section title word for word, as "Satış Geçmişi" does
    /// here, but each is its own literal, so renaming a screen means editing both places.
    /// </summary>
    public static string QA_PeriodicCashReturn() => "saleshistory";
    public static string QN_PeriodicCashReturn() => "Satış Geçmişi";
    public static string QD_PeriodicCashReturn() => "Geçmiş satışlar, fiş detayı ve iade";
    public static string QK_PeriodicCashReturn() => "satış geçmişi fiş iade iptal";
    public static string QA_PeriodicEndsAt() => "home";
    public static string QN_PeriodicEndsAt() => "Ana Sayfa";
    public static string QD_PeriodicEndsAt() => "Günün özeti, görevler ve kritik stok";
    public static string QK_PeriodicEndsAt() => "ana sayfa özet pano";
    public static string QA_FirmCashBalance() => "lists";
    public static string QN_FirmCashBalance() => "Okul Listeleri";
    public static string QD_FirmCashBalance() => "Okul ihtiyaç listeleri";
    public static string QK_FirmCashBalance() => "okul liste kırtasiye";
    public static string QA_SuggestedMinPrice() => "needs";
    public static string QN_SuggestedMinPrice() => "İhtiyaç Listesi";
    public static string QD_SuggestedMinPrice() => "Sipariş edilecek ürünler";
    public static string QK_SuggestedMinPrice() => "ihtiyaç sipariş eksik";
    public static string QA_SaleInvoice() => "labels";
    public static string QN_SaleInvoice() => "Etiket Bas";
    public static string QD_SaleInvoice() => "Raf etiketi ve barkod yazdır";
    public static string QK_SaleInvoice() => "etiket barkod raf yazdır";
    public static string QA_PharmacyDeposit() => "products";
    public static string QN_PharmacyDeposit() => "Ürünler";
    public static string QD_PharmacyDeposit() => "Ürün listesi, fiyat ve barkodlar";
    public static string QK_PharmacyDeposit() => "ürün fiyat barkod liste";
    public static string QA_Substitute() => "productmerge";
    public static string QN_Substitute() => "Ürün Birleştir";
    public static string QD_Substitute() => "Çift kayıtlı ürünleri tek üründe birleştir";
    public static string QK_Substitute() => "ürün birleştir çift kayıt";
    public static string QA_PendingSale() => "stock";
    public static string QN_PendingSale() => "Stok";
    public static string QD_PendingSale() => "Stok durumu ve hareketler";
    public static string QK_PendingSale() => "stok miktar hareket sayım";
    public static string QA_PendingDeposit() => "categories";
    public static string QN_PendingDeposit() => "Kategoriler";
    public static string QD_PendingDeposit() => "Kategori ekle, birleştir, sırala";
    public static string QK_PendingDeposit() => "kategori grup";
    /// <summary>
    /// This card's title appears in the manual only inside the Ürünler section's hint, "Ürünler →
    /// Ürünler ya da Yeni Ürün".
    /// </summary>
    public static string QA_MonthlyTargetGap() => "newproduct";
    public static string QN_MonthlyTargetGap() => "Yeni Ürün";
    public static string QD_MonthlyTargetGap() => "Yeni ürün kartı aç";
    public static string QK_MonthlyTargetGap() => "ürün ekle yeni kart";
    /// <summary>
    /// The description names three ways to change prices, by percent, by amount or by hand, which
    /// are the three choices PriceChangeMode lists. "yuvarlama" in the keywords matches
    /// RoundingMode. Both are text only and are not checked against those enums.
    /// </summary>
    public static string QA_AutomaticDiscount() => "bulkprice";
    public static string QN_AutomaticDiscount() => "Toplu Fiyat Güncelle";
    public static string QD_AutomaticDiscount() => "Yüzde, tutar ya da elle toplu fiyat değişikliği";
    public static string QK_AutomaticDiscount() => "toplu fiyat zam indirim yuvarlama";
    public static string QA_SaleKarma() => "bulkfield";
    public static string QN_SaleKarma() => "Toplu Alan Düzenle";
    public static string QD_SaleKarma() => "Birden çok ürünün alanlarını birlikte değiştir";
    public static string QK_SaleKarma() => "toplu düzenle alan kategori kdv";
    public static string QA_PaymentClosing() => "customers";
    public static string QN_PaymentClosing() => "Müşteriler";
    public static string QD_PaymentClosing() => "Müşteri kartları ve veresiye bakiyeleri";
    public static string QK_PaymentClosing() => "müşteri veresiye cari";
    public static string QA_DueTreasury() => "collections";
    public static string QN_DueTreasury() => "Tahsilat";
    public static string QD_DueTreasury() => "Müşteriden ödeme al, makbuz yazdır";
    public static string QK_DueTreasury() => "tahsilat ödeme makbuz veresiye";
    public static string QA_ReceiptCloseUnit() => "purchasereturn";
    public static string QN_ReceiptCloseUnit() => "Alış İade";
    public static string QD_ReceiptCloseUnit() => "Tedarikçiye mal iadesi";
    public static string QK_ReceiptCloseUnit() => "iade alış tedarikçi";
    /// <summary>
    /// Waste has two cards: "waste", titled "Fire Girişi", and "wastereport", titled "Fire Raporu".
    /// The manual covers both under the single section "Fire Raporu", whose hint names "Fire
    /// Girişi" as a second way in.
    /// </summary>
    public static string QA_UnpaidInvoices() => "waste";
    public static string QN_UnpaidInvoices() => "Fire Girişi";
    public static string QD_UnpaidInvoices() => "Bozulan, kırılan ürünü stoktan düş";
    public static string QK_UnpaidInvoices() => "fire zayi bozuk kırık";
    public static string QA_PaymentDueSales() => "wastereport";
    public static string QN_PaymentDueSales() => "Fire Raporu";
    public static string QD_PaymentDueSales() => "Dönemin fire kayıtları ve tutarı";
    public static string QK_PaymentDueSales() => "fire rapor zayi";
    public static string QA_HighValueCustomer() => "accounting";
    public static string QN_HighValueCustomer() => "Ön Muhasebe";
    public static string QD_HighValueCustomer() => "Gelir, gider, kâr ve KDV özeti";
    public static string QK_HighValueCustomer() => "muhasebe gelir gider kâr kdv";
    public static string QA_AccDayModel() => "dailyreport";
    public static string QN_AccDayModel() => "Gün Sonu Raporu";
    public static string QD_AccDayModel() => "Günlük satış ve ödeme özeti";
    public static string QK_AccDayModel() => "gün sonu rapor z raporu kasa";
    public static string QA_SalesForecast() => "categorysales";
    public static string QN_SalesForecast() => "Kategori Satışları";
    public static string QD_SalesForecast() => "Kategorilere göre satış dağılımı";
    public static string QK_SalesForecast() => "kategori satış grafik rapor";
    public static string QA_ABCClassification() => "productanalysis";
    public static string QN_ABCClassification() => "Ürün Analizi";
    public static string QD_ABCClassification() => "En çok satan ve kârlı ürünler";
    public static string QK_ABCClassification() => "ürün analiz abc kârlılık";
    public static string QA_ProfitabilityAnalysis() => "lowstock";
    public static string QN_ProfitabilityAnalysis() => "Eksik Stok Raporu";
    public static string QD_ProfitabilityAnalysis() => "Kritik stoktaki ürünler, tedarikçiye göre";
    public static string QK_ProfitabilityAnalysis() => "eksik stok kritik tedarikçi sipariş";
    public static string QA_ReportSource() => "settings";
    public static string QN_ReportSource() => "Ayarlar";
    public static string QD_ReportSource() => "Dükkân, yazıcı, yedekleme ve bağlantı ayarları";
    public static string QK_ReportSource() => "ayarlar yazıcı yedek güncelleme";
    public static string QA_ExchangeRate() => "users";
    public static string QN_ExchangeRate() => "Kullanıcılar";
    public static string QD_ExchangeRate() => "Kullanıcılar, roller ve yetkiler";
    public static string QK_ExchangeRate() => "kullanıcı rol yetki şifre";
    public static string QA_AmountCheck() => "todos";
    public static string QN_AmountCheck() => "Görevler & Takvim";
    public static string QD_AmountCheck() => "Yapılacaklar ve hatırlatmalar";
    public static string QK_AmountCheck() => "görev takvim hatırlatma yapılacak";
    public static string QA_ProductMention() => "market";
    public static string QN_ProductMention() => "Pazaryeri";
    public static string QD_ProductMention() => "Ürünleri çevrim içi mağazaya gönder";
    public static string QK_ProductMention() => "pazaryeri market online mağaza";
    public static string QA_EArchiveStatus() => "manual";
    public static string QN_EArchiveStatus() => "Kullanım Kılavuzu";
    public static string QD_EArchiveStatus() => "Programın kullanım rehberi";
    public static string QK_EArchiveStatus() => "yardım kılavuz rehber";
    /// <summary>
    /// This is the last card. A new card takes four members under one new suffix. Every card id
    /// here is distinct and differs from all menu and rail ids, which keeps any lookup by id
    /// unambiguous.
    /// </summary>
    public static string QA_SalePendingKeyboard() => "expenses";
    public static string QN_SalePendingKeyboard() => "Giderler";
    public static string QD_SalePendingKeyboard() => "Dükkân giderlerini kaydet";
    public static string QK_SalePendingKeyboard() => "gider masraf kira fatura";
}
