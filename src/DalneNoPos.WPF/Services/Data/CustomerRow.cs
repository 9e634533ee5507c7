using Microsoft.Data.Sqlite;
using CybeZa.WPF.Core;
using CybeZa.WPF.Data;
using CybeZa.WPF.Models.Entities;
using CybeZa.WPF.Models.Enums;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services.Data;

public record CustomerRow(
    int Id,
    string Name,
    string? TaxId,
    string? Phone,
    decimal CreditLimit,
    decimal Balance,
    string CustomerType,
    string? ParentName);
