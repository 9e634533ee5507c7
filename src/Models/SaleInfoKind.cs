namespace CybeZa.WPF.Models;

/// <summary>Satış durum bandının türü — LastSaleInfo'nun ilk işaretinden (✓ ⚠ ✗).</summary>
public enum SaleInfoKind { Success, Warning, Error, Info }
