namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Category total row.
/// </summary>
public record CategoryTotalRow(string Category, decimal Total);
