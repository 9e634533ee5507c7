/*
 * Zone with a fixed id and label, holding an observable list of swatch options that can be filled
 * after creation.
 */
using System.Collections.ObjectModel;

namespace CybeZa.WPF.Models;


public class ZoneModel
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public ObservableCollection<ZoneSwatchModel> Swatches { get; } = new();
}
