using System;
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Auth;

/// <summary>12 ekran + 11 işlem + 2 alan = sabit kod listesi.</summary>
public record PermissionDef(string Code, string Name, string Module, PermKind Kind);

public static class PermissionCatalog
{
    public static readonly IReadOnlyList<PermissionDef> All = new List<PermissionDef>
    {
        new("scr.operations", "Operasyon ekranları",    "Satış", PermKind.Screen),
        new("scr.settings",   "Ayarlar ekranı",         "Satış", PermKind.Screen),
        new("scr.cash",       "Kasa",                   "Kasa",  PermKind.Screen),
        new("scr.checks",     "Çekler ekranı",          "Kasa",  PermKind.Screen),
        new("scr.reports",    "Rapor",                  "Rapor", PermKind.Screen),
        new("scr.suppliers",  "Tedarikçiler ekranı",    "Satış", PermKind.Screen),
        new("scr.stock",      "Stok",                   "Stok",  PermKind.Screen),
        new("scr.contracts",  "Sözleşmeler",            "Sözleşmeler", PermKind.Screen),
        new("scr.acceptance", "Mal Kabul ekranı",       "Alım",  PermKind.Screen),
        new("act.purchases",  "Alım",                   "Alım",  PermKind.Screen),
        new("act.managers",   "Yönetici atama",         "Patron",PermKind.Screen),
        new("scr.users",      "Kullanıcı Yönetimi",     "Patron",PermKind.Screen),
        new("act.void",       "Fiş iptali",             "Satış", PermKind.Action),
        new("act.price",      "Fiyat değiştirme",       "Satış", PermKind.Action),
        new("act.paramedic",  "Paramedik işlem",        "İşlem", PermKind.Action),
        new("act.extra_disc", "Ek iskonto",             "Satış", PermKind.Action),
        new("act.reports",    "Rapor üretme",           "Rapor", PermKind.Action),
        new("act.cash_deduct","Kasadan düşme",          "Kasa",  PermKind.Action),
        new("act.stock_w",    "Stok düzenleme",         "Stok",  PermKind.Action),
        new("act.contracts_w","Sözleşme düzenleme",     "Sözleşmeler", PermKind.Action),
        new("act.supplier",   "Tedarikçi ödeme",        "Kasa",  PermKind.Action),
        new("act.stock_disc", "Stok uyarısını geç",     "Kasa",  PermKind.Action),
        new("act.reports_export", "Rapor dışa aktarma", "Rapor", PermKind.Action),
        new("fld.cost_price",  "Alış fiyatı gösterimi", "Alım",  PermKind.Field),
        new("fld.unit_profit", "Birim kar gösterimi",    "Kasa",  PermKind.Field),
    };
}
