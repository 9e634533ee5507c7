/*
 * Holds the fixed set of permission codes that the auth layer accepts, each with a display name, a
 * module label and a kind. PermissionService checks every code it writes against All. A code that
 * is missing here therefore can't be granted, revoked or stamped by a role template. The string
 * constants let call sites and the list share one literal for the codes that code refers to
 * directly.
 */
using System;
using System.Collections.Generic;

namespace CybeZa.WPF.Services.Auth;

/// <summary>12 ekran + 11 işlem + 2 alan = sabit kod listesi.</summary>
public record PermissionDef(string Code, string Name, string Module, PermKind Kind);

/// <summary>
/// Kind is set separately for each entry and does not follow the code prefix, so act.purchases and
/// act.managers are Screen entries. PermissionService never reads it.
/// </summary>
public enum PermKind { Screen, Action, Field }

public static class PermissionCatalog
{
    /// <summary>
    /// These constants are reused inside All, so each of these codes changes in one place.
    /// PermissionService treats ManageUsers as the manager right when it refuses to remove that
    /// right from the last active manager.
    /// </summary>
    public const string ViewReports = "ekran.raporlar";
    public const string ChangePrice = "eylem.fiyat_degistir";
    public const string Discount = "eylem.iskonto";
    public const string DeleteRecords = "eylem.kayit_sil";
    public const string Refund = "eylem.iade";
    public const string ManageSettings = "ekran.ayarlar";
    public const string ManageUsers = "ekran.kullanicilar";

    /// <summary>
    /// Codes are matched by exact string, and every code in this list is distinct.
    /// StampRoleTemplate writes one row per entry in list order, so a repeated code would be
    /// written twice in one pass. A new entry becomes part of every role template: patrons get it
    /// allowed, and other roles get it stored as denied unless it is also in BaseRoleCodes.
    /// </summary>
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
        new(ViewReports,       "Raporlar ekranı",        "Rapor", PermKind.Screen),
        new("ekran.on_muhasebe", "Ön muhasebe ekranı",   "Rapor", PermKind.Screen),
        new("ekran.isletme",   "İşletme ekranı",         "Rapor", PermKind.Screen),
        new(ManageSettings,    "Ayarları yönetme",       "Patron",PermKind.Screen),
        new(ManageUsers,       "Kullanıcıları yönetme",  "Patron",PermKind.Screen),
        new(ChangePrice,       "Fiyatı elle değiştirme", "Satış", PermKind.Action),
        new(Discount,          "İskonto yapma",          "Satış", PermKind.Action),
        new(DeleteRecords,     "Kayıt silme",            "Genel", PermKind.Action),
        new(Refund,            "İade alma",              "Satış", PermKind.Action),
        new("eylem.tahsilat_duzelt", "Tahsilat düzeltme", "Kasa", PermKind.Action),
        new("eylem.devir_bakiye", "Devir bakiyesi girişi", "Kasa", PermKind.Action),
        new("eylem.toplu_urun_duzenle", "Toplu ürün düzenleme", "Stok", PermKind.Action),
        new("eylem.urun_birlestir", "Ürün birleştirme",  "Stok",  PermKind.Action),
        new("alan.karlilik",   "Kârlılık gösterimi",     "Rapor", PermKind.Field),
        new("alan.maliyet",    "Maliyet gösterimi",      "Stok",  PermKind.Field),
    };
}
