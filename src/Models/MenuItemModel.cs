/*
 * Menu entry with a fixed id, label and icon; only its active flag changes and raises change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.Models;

public partial class MenuItemModel : ObservableObject
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Icon { get; init; }

    [ObservableProperty]
    private bool _isActive;
}
