using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace CybeZa.WPF.Models;


/// <summary>Bölge paleti seçeneği. Hex "" = Otomatik.</summary>
public partial class ZoneSwatchModel : ObservableObject
{
    public required string ZoneId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty marks the Auto option; any other value must parse as a color or Swatch throws.
    /// </summary>
    public required string Hex { get; init; }

    /// <summary>Otomatik seçenek: renk değeri boş.</summary>
    public bool IsAuto => Hex.Length == 0;

    /// <summary>Renk örneği fırçası; Otomatik seçenekte null.</summary>
    public Brush? Swatch
    {
        get
        {
            // Return before parsing, since Auto has no color to convert.
            if (IsAuto) return null;
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex));
            b.Freeze();
            return b;
        }
    }

    [ObservableProperty]
    private bool _isSelected;
}
