using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.Models;

/// <summary>
/// Komut paleti adayı: gezinilebilir menü ekranları ve araçlar.
/// </summary>
public partial class PaletteItemModel : ObservableObject
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Icon { get; init; }
    /// <summary>
    /// Only a resource key name; nothing here checks that the resource exists.
    /// </summary>
    public required string TileBrushKey { get; init; }

    /// <summary>Adayın grubu (ör. «Menü» / «Araçlar»).</summary>
    public required string Group { get; init; }

    /// <summary>
    /// Öğenin ne iş yaptığını anlatan kısa açıklama.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Aramada eşleşme için kullanılan anahtar kelimeler.
    /// </summary>
    public required string Keywords { get; init; }

    /// <summary>
    /// Only IsSelected changes after creation and notifies; every other member is fixed at init.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
