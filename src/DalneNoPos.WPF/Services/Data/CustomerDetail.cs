using Microsoft.Data.Sqlite;
using CybeZa.WPF.Core;
using CybeZa.WPF.Data;
using CybeZa.WPF.Models.Entities;
using CybeZa.WPF.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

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
