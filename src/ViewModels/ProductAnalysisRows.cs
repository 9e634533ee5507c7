using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Services.Data;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace CybeZa.WPF.ViewModels;

/// Bir listelik raporda görüntülenen satır — TopProducts ile SlowMovers ayrı kayıt
/// türleri olduğu için ortak tip yerine her rapor kendi satır şablonunu kullanır.
public record TopProductDisplayRow(string Name, int Quantity, string RevenueText, string ProfitText, bool CostKnown, double BarWidth, int? ProductId);
/// <summary>
/// Unlike TopProductDisplayRow, ProductId is not nullable here and StockValue stays a decimal
/// rather than preformatted text.
/// </summary>
public record SlowMoverDisplayRow(int ProductId, string Name, string Category, int Stock, decimal StockValue, string LastSaleText);
