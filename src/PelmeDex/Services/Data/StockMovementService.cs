using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record MovementRow(
    string Date,
    string Type,
    int Direction,
    int Quantity,
    int? PrevStock,
    int? NewStock,
    decimal? UnitPrice,
    string InvoiceNo,
    string? CreatedBy = null);

public class StockMovementService
{
    private readonly Func<EczaDbContext> _factory;

    public StockMovementService(Func<EczaDbContext> factory) => _factory = factory;
}
