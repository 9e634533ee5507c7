using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.Models;

public partial class SidebarItemModel : ObservableObject
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Icon { get; init; }

    /// <summary>
    /// Modüle bağlı dinamik verilerin (Örn: Eksik=3, Onay=2) ekranda gösterilmesi.
    /// Sıfırdan büyükse <see cref="HasBadge"/> true olur.
    /// </summary>
    public int Badge { get; init; } = 0;
    /// <summary>
    /// Badge is init-only, so HasBadge is fixed per instance and never notifies; zero or negative
    /// hides it.
    /// </summary>
    public bool HasBadge => Badge > 0;
    
    [ObservableProperty]
    private bool _isActive;
}
