/*
 * Holds one need-list entry with an optional product link and its creation time as text.
 */
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record NeedRow(
    int Id,
    int? ProductId,
    string Title,
    string? Note,
    bool IsDone,
    string CreatedAt);
