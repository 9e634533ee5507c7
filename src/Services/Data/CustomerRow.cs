using Microsoft.Data.Sqlite;
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

/// <summary>Müşteri listesi için kullanıcı arabirimine uygun satır tasarımı.</summary>
public record CustomerRow(
    int Id,
    string Name,
    string? TaxId,
    string? Phone,
    decimal CreditLimit,
    decimal Balance,
    string CustomerType,
    string? ParentName);
