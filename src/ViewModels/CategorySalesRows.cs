namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Raw figures; CategoryDisplayRow carries the formatted text for display.
/// </summary>
public record CategoryTableRow(string Category, decimal Revenue, decimal Profit, int Quantity);

/// <summary>Dashboard kategori satırı — biçimlenmiş ciro/kâr metinleri ve bar genişliği.</summary>
public record CategoryDisplayRow(string Category, string RevenueText, string ProfitText, double BarWidth);
