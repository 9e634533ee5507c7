/*
 * Category list row with product count, POS visibility and optional display order.
 */
using CybeZa.WPF.Data;

namespace CybeZa.WPF.Services.Data;

public record CategoryRow(
    int Id,
    string Name,
    int ProductCount,
    bool PosVisible,
    int? PosOrder);
