/*
 * Builds fresh lists of top-menu, sidebar and quick-access models on every call, and decides
 * visibility from permissions. Quick-access items are chosen per menu id, and a top menu counts as
 * allowed only when at least one of its items passes IsQuickAccessAllowed. That check looks the
 * item id up in QuickAccessPermissionMap and asks Session.HasPermission for the mapped code, while
 * an id missing from the map is allowed outright. Sidebar entries are not filtered. Menu ids,
 * quick-access ids and map keys must be the same strings for the switch and the map lookup to find
 * anything.
 */
using CybeZa.WPF.Models;

namespace CybeZa.WPF.Services;

/// <summary>
/// Üst menü, kenar çubuğu ve hızlı erişim öğelerinin kataloğu; hızlı erişim
/// öğeleri tanımlı yetki koduna göre süzülür.
/// </summary>
public static class NavigationCatalog
{
    /// <summary>
    /// Each Id here is the value QuickAccessFor compares menuId against, so a menu added here
    /// without a matching arm there gets an empty quick-access list, and IsMenuAllowed then reports
    /// false for it because Any over an empty list is false. A new list is built on every call, so
    /// callers can change it freely.
    /// </summary>
    public static List<MenuItemModel> CreateMenuItems()
    {
        // Of these eight menus, Settings is the only one whose quick-access items have no entry in
        // QuickAccessPermissionMap, so IsMenuAllowed returns true for it whatever the session
        // holds; the other seven depend on at least one mapped code being granted.
        return new List<MenuItemModel>
        {
            new() { Id = Tm.GM_CreateInvoice(), Label = Tm.W_FaturaOlustur(), Icon = Tm.GI_Receipt() },
            new() { Id = Tm.GC_AddSale(), Label = Tm.W_SatisIsleme(), Icon = Tm.GI_Cart() },
            new() { Id = Tm.GP_AddReceipt(), Label = Tm.W_UrunEkle(), Icon = Tm.GI_Plus() },
            new() { Id = Tm.GD_GoosEntry(), Label = Tm.W_GosGiriSi(), Icon = Tm.GI_Clipboard() },
            new() { Id = Tm.GR_GoodsReturn(), Label = Tm.W_MalIade(), Icon = Tm.GI_BoxOpen() },
            new() { Id = Tm.GT_ReportDrafts(), Label = Tm.W_RaporTaslaklari(), Icon = Tm.GI_ChartBar() },
            new() { Id = Tm.GF_ExportOperations(), Label = Tm.W_DisaAktar(), Icon = Tm.GI_Box() },
            new() { Id = Tm.GA_Settings(), Label = Tm.W_Ayarlar(), Icon = Tm.GI_Settings() }
        };
    }

    /// <summary>
    /// Sidebar ids are never passed to QuickAccessFor or the permission map, and IsSidebarAllowed
    /// accepts any id, so both left entries pass the visibility check for every user.
    /// </summary>
    public static List<SidebarItemModel> LeftSidebarItems()
    {
        return new List<SidebarItemModel>
        {
            new() { Id = Tm.SG_ProductsAndServices(), Label = Tm.W_UruHizmetler(), Icon = Tm.GI_Box() },
            new() { Id = Tm.SK_SalesChannels(), Label = Tm.W_SatisKanallari(), Icon = Tm.GI_WorldGlobe() }
        };
    }

    /// <summary>
    /// Same as the left side: a fresh list per call and no permission filtering. GI_Settings also
    /// serves as the icon of SF_BoxOfficeDeposit and of other entries, so icon keys are not unique
    /// and cannot stand in for ids.
    /// </summary>
    public static List<SidebarItemModel> RightSidebarItems()
    {
        return new List<SidebarItemModel>
        {
            new() { Id = Tm.SB_SalesOperations(), Label = Tm.W_SatisIslemleri(), Icon = Tm.SI_SalesOperations() },
            new() { Id = Tm.SF_BoxOfficeDeposit(), Label = Tm.W_KasaVeYatirim(), Icon = Tm.GI_Settings() }
        };
    }

    /// <summary>
    /// Guards of the form _ when are needed because the ids come from method calls, and C# case
    /// patterns only accept constants. Arms are tested from top to bottom with ordinal string
    /// equality and the first match wins; an id that matches none, null included, falls to the last
    /// arm and yields an empty list instead of throwing.
    /// </summary>
    public static List<QuickAccessItemModel> QuickAccessFor(string menuId)
    {
        // Each call rebuilds the matched list and evaluates the guard calls up to the match, and
        // IsMenuAllowed calls this on every check. For example, for the GC_AddSale id all four
        // items map to PC_Hareket_Gonder, so that menu is allowed exactly when
        // Session.HasPermission grants that code.
        return menuId switch
        {
            _ when menuId == Tm.GM_CreateInvoice() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_WholesalePrice(), Tm.QN_WholesalePrice(), Tm.QI_Money(), Tm.TB_Violet(), Tm.QD_WholesalePrice(), Tm.QK_WholesalePrice()),
                Qa(Tm.QA_OfferDecrease(), Tm.QN_OfferDecrease(), Tm.QI_ArrowDown(), Tm.TB_Orange(), Tm.QD_OfferDecrease(), Tm.QK_OfferDecrease()),
                Qa(Tm.QA_OfferAlways(), Tm.QN_OfferAlways(), Tm.QI_ArrowUp(), Tm.TB_Green(), Tm.QD_OfferAlways(), Tm.QK_OfferAlways())
            },
            _ when menuId == Tm.GC_AddSale() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_PeriodicReturnRate(), Tm.QN_PeriodicReturnRate(), Tm.GI_Cart(), Tm.TB_Teal(), Tm.QD_PeriodicReturnRate(), Tm.QK_PeriodicReturnRate()),
                Qa(Tm.QA_PeriodicCashReturn(), Tm.QN_PeriodicCashReturn(), Tm.QI_Checkbox(), Tm.TB_Blue(), Tm.QD_PeriodicCashReturn(), Tm.QK_PeriodicCashReturn()),
                Qa(Tm.QA_PeriodicEndsAt(), Tm.QN_PeriodicEndsAt(), Tm.QI_Info(), Tm.TB_Indigo(), Tm.QD_PeriodicEndsAt(), Tm.QK_PeriodicEndsAt()),
                Qa(Tm.QA_FirmCashBalance(), Tm.QN_FirmCashBalance(), Tm.QI_Box(), Tm.TB_Teal(), Tm.QD_FirmCashBalance(), Tm.QK_FirmCashBalance())
            },
            _ when menuId == Tm.GP_AddReceipt() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_SuggestedMinPrice(), Tm.QN_SuggestedMinPrice(), Tm.QI_CartArrowDown(), Tm.TB_Violet(), Tm.QD_SuggestedMinPrice(), Tm.QK_SuggestedMinPrice()),
                Qa(Tm.QA_SaleInvoice(), Tm.QN_SaleInvoice(), Tm.QI_Receipt(), Tm.TB_Blue(), Tm.QD_SaleInvoice(), Tm.QK_SaleInvoice()),
                Qa(Tm.QA_PharmacyDeposit(), Tm.QN_PharmacyDeposit(), Tm.GI_Cart(), Tm.TB_Indigo(), Tm.QD_PharmacyDeposit(), Tm.QK_PharmacyDeposit()),
                Qa(Tm.QA_Substitute(), Tm.QN_Substitute(), Tm.QI_Cube(), Tm.TB_Blue(), Tm.QD_Substitute(), Tm.QK_Substitute()),
                Qa(Tm.QA_PendingSale(), Tm.QN_PendingSale(), Tm.QI_Lock(), Tm.TB_Amber(), Tm.QD_PendingSale(), Tm.QK_PendingSale()),
                Qa(Tm.QA_PendingDeposit(), Tm.QN_PendingDeposit(), Tm.QI_Refund(), Tm.TB_Red(), Tm.QD_PendingDeposit(), Tm.QK_PendingDeposit()),
                Qa(Tm.QA_MonthlyTargetGap(), Tm.QN_MonthlyTargetGap(), Tm.QI_Refund(), Tm.TB_Indigo(), Tm.QD_MonthlyTargetGap(), Tm.QK_MonthlyTargetGap()),
                Qa(Tm.QA_AutomaticDiscount(), Tm.QN_AutomaticDiscount(), Tm.QI_Discount(), Tm.TB_Teal(), Tm.QD_AutomaticDiscount(), Tm.QK_AutomaticDiscount()),
                Qa(Tm.QA_SaleKarma(), Tm.QN_SaleKarma(), Tm.QI_Hammer(), Tm.TB_Indigo(), Tm.QD_SaleKarma(), Tm.QK_SaleKarma())
            },
            _ when menuId == Tm.GD_GoosEntry() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_PaymentClosing(), Tm.QN_PaymentClosing(), Tm.QI_TrendUp(), Tm.TB_Violet(), Tm.QD_PaymentClosing(), Tm.QK_PaymentClosing()),
                Qa(Tm.QA_DueTreasury(), Tm.QN_DueTreasury(), Tm.QI_CurrencyLira(), Tm.TB_Green(), Tm.QD_DueTreasury(), Tm.QK_DueTreasury())
            },
            _ when menuId == Tm.GR_GoodsReturn() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_ReceiptCloseUnit(), Tm.QN_ReceiptCloseUnit(), Tm.QI_Shield(), Tm.TB_Indigo(), Tm.QD_ReceiptCloseUnit(), Tm.QK_ReceiptCloseUnit()),
                Qa(Tm.QA_UnpaidInvoices(), Tm.QN_UnpaidInvoices(), Tm.QI_Clock(), Tm.TB_Blue(), Tm.QD_UnpaidInvoices(), Tm.QK_UnpaidInvoices()),
                Qa(Tm.QA_PaymentDueSales(), Tm.QN_PaymentDueSales(), Tm.QI_RotateLeft(), Tm.TB_Teal(), Tm.QD_PaymentDueSales(), Tm.QK_PaymentDueSales())
            },
            _ when menuId == Tm.GT_ReportDrafts() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_HighValueCustomer(), Tm.QN_HighValueCustomer(), Tm.QI_Star(), Tm.TB_Teal(), Tm.QD_HighValueCustomer(), Tm.QK_HighValueCustomer()),
                Qa(Tm.QA_AccDayModel(), Tm.QN_AccDayModel(), Tm.QI_Star(), Tm.TB_Blue(), Tm.QD_AccDayModel(), Tm.QK_AccDayModel()),
                Qa(Tm.QA_SalesForecast(), Tm.QN_SalesForecast(), Tm.QI_Forecast(), Tm.TB_Blue(), Tm.QD_SalesForecast(), Tm.QK_SalesForecast()),
                Qa(Tm.QA_ABCClassification(), Tm.QN_ABCClassification(), Tm.QI_Lock(), Tm.TB_Amber(), Tm.QD_ABCClassification(), Tm.QK_ABCClassification()),
                Qa(Tm.QA_ProfitabilityAnalysis(), Tm.QN_ProfitabilityAnalysis(), Tm.QI_Percent(), Tm.TB_Violet(), Tm.QD_ProfitabilityAnalysis(), Tm.QK_ProfitabilityAnalysis())
            },
            _ when menuId == Tm.GF_ExportOperations() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_ReportSource(), Tm.QN_ReportSource(), Tm.GI_Settings(), Tm.TB_Slate(), Tm.QD_ReportSource(), Tm.QK_ReportSource()),
                Qa(Tm.QA_ExchangeRate(), Tm.QN_ExchangeRate(), Tm.GI_Clipboard(), Tm.TB_Blue(), Tm.QD_ExchangeRate(), Tm.QK_ExchangeRate())
            },
            _ when menuId == Tm.GA_Settings() => new List<QuickAccessItemModel>
            {
                Qa(Tm.QA_AmountCheck(), Tm.QN_AmountCheck(), Tm.QI_Check(), Tm.TB_Indigo(), Tm.QD_AmountCheck(), Tm.QK_AmountCheck()),
                Qa(Tm.QA_ProductMention(), Tm.QN_ProductMention(), Tm.QI_ArrowUp(), Tm.TB_Blue(), Tm.QD_ProductMention(), Tm.QK_ProductMention()),
                Qa(Tm.QA_EArchiveStatus(), Tm.QN_EArchiveStatus(), Tm.QI_Eye(), Tm.TB_Teal(), Tm.QD_EArchiveStatus(), Tm.QK_EArchiveStatus()),
                Qa(Tm.QA_SalePendingKeyboard(), Tm.QN_SalePendingKeyboard(), Tm.GI_Settings(), Tm.TB_Orange(), Tm.QD_SalePendingKeyboard(), Tm.QK_SalePendingKeyboard())
            },
            _ => new List<QuickAccessItemModel>()
        };
    }

    /// <summary>
    /// All six parameters are strings, so positional arguments swapped by mistake still compile;
    /// every call above passes id, label, icon, tile brush key, description and keywords in this
    /// order. Only id takes part in permission checks, as the key in QuickAccessPermissionMap,
    /// whose indexer-style initializer would let a repeated key silently replace the earlier code
    /// rather than throw.
    /// </summary>
    private static QuickAccessItemModel Qa(string id, string label, string icon, string tileBrushKey, string description, string keywords)
    {
        // A new model is created per call, so lists returned by separate QuickAccessFor calls
        // never share an item instance and changes to one list's items do not reach another's.
        return new QuickAccessItemModel
        {
            Id = id,
            Label = label,
            Icon = icon,
            TileBrushKey = tileBrushKey,
            Description = description,
            Keywords = keywords
        };
    }

    /// <summary>
    /// Hızlı erişim öğesi için yetki kodu tanımlı değilse ya da kullanıcı bu yetkiye
    /// sahipse true döner.
    /// </summary>
    public static bool IsQuickAccessAllowed(string quickAccessId)
        => !QuickAccessPermissionMap.TryGetValue(quickAccessId, out var requiredCode)
            || Session.HasPermission(requiredCode);

    /// <summary>
    /// Üst menü, hızlı erişim öğelerinden en az birine izin varsa gösterilir.
    /// </summary>
    public static bool IsMenuAllowed(string menuId)
        => QuickAccessFor(menuId).Any(q => IsQuickAccessAllowed(q.Id));

    /// <summary>
    /// Returns true for any id, unknown ones included, unlike IsMenuAllowed, which depends on
    /// quick-access permissions.
    /// </summary>
    public static bool IsSidebarAllowed(string sidebarId) => true;

    /// <summary>
    /// Hızlı erişim öğesi → gereken yetki kodu.
    /// </summary>
    private static readonly Dictionary<string, string> QuickAccessPermissionMap = new()
    {
        [Tm.QA_WholesalePrice()] = Tm.PC_MalIade_Gonder(),
        [Tm.QA_OfferDecrease()] = Tm.PC_Periyodik_Iade(),
        [Tm.QA_OfferAlways()] = Tm.PC_Satis_Islemi_LOAD(),
        [Tm.QA_PeriodicReturnRate()] = Tm.PC_Hareket_Gonder(),
        [Tm.QA_PeriodicCashReturn()] = Tm.PC_Hareket_Gonder(),
        [Tm.QA_PeriodicEndsAt()] = Tm.PC_Hareket_Gonder(),
        [Tm.QA_FirmCashBalance()] = Tm.PC_Hareket_Gonder(),
        [Tm.QA_SuggestedMinPrice()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_SaleInvoice()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_Substitute()] = Tm.PC_SaleKarma(),
        [Tm.QA_PendingSale()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_PendingDeposit()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_MonthlyTargetGap()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_AutomaticDiscount()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_PharmacyDeposit()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_SaleKarma()] = Tm.PC_Kasa_Acikla(),
        [Tm.QA_PaymentClosing()] = Tm.PC_Iade_Kasa_Load(),
        [Tm.QA_DueTreasury()] = Tm.PC_Iade_Kasa_Load(),
        [Tm.QA_ReceiptCloseUnit()] = Tm.PC_Odeme_Kapama(),
        [Tm.QA_UnpaidInvoices()] = Tm.PC_Odeme_Kapama(),
        [Tm.QA_PaymentDueSales()] = Tm.PC_Odeme_Kapama(),
        [Tm.QA_HighValueCustomer()] = Tm.PC_Satis_Monitor_LOAD(),
        [Tm.QA_AccDayModel()] = Tm.PC_ViewReports(),
        [Tm.QA_SalesForecast()] = Tm.PC_ViewReports(),
        [Tm.QA_ABCClassification()] = Tm.PC_ViewReports(),
        [Tm.QA_ProfitabilityAnalysis()] = Tm.PC_ViewReports(),
        [Tm.QA_ReportSource()] = Tm.PC_ManageSettings(),
        [Tm.QA_ExchangeRate()] = Tm.PC_ManageUsers()
    };
}
