using Microsoft.Data.Sqlite;
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>Tam müşteri profili — düzenleme formundaki verileri taşır.</summary>
public record CustomerDetail(
    int Id,
    string Name,
    string CustomerType,
    string? TaxId,
    string? Phone,
    string? Email,
    string? Address,
    string? Notes,
    decimal CreditLimit,
    int? ParentCustomerId,
    string? ContactTitle);
