/*
 * Named accent colour preset whose display brush is derived from its hex code, plus an observable
 * selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace CybeZa.WPF.Models;

public partial class AccentPresetModel : ObservableObject
{
    public required string Name { get; init; }
    public required string Hex { get; init; }
    public Brush Swatch
    {
        get
        {
            // Every read parses Hex and returns a new, frozen brush.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex));
            b.Freeze();
            return b;
        }
    }

    [ObservableProperty]
    private bool _isSelected;
}
