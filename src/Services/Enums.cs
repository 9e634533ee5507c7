namespace CybeZa.WPF.Services;

/// <summary>Patron PIN'ine bağlanabilen yetkiler (Permissions.Ensure).</summary>
public enum Permission { PriceOverride, Discount, DeleteRecords, ViewReports, ManageSettings, ManageUsers, Refund }

/// <summary>Tarih aralığı hazır seçenekleri; Tumu sonda kalır.</summary>
public enum DateRangePreset { Bugun, Dun, BuHafta, BuAy, GecenAy, Son30Gun, Tumu }

/// <summary>Toplu fiyat değişikliği: yüzde, tutar ya da elle yeni fiyat.</summary>
public enum PriceChangeMode { Percent, Amount, Manual }

/// <summary>Fiyat yuvarlama: yok (kuruş), tam lira, ,90.</summary>
public enum RoundingMode { None, ToLira, To90 }
