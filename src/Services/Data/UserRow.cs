using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CybeZa.WPF.Services.Data;

/// <summary>Kullanıcı/rol görünüm satırı (DataGrid/UI için view-model).</summary>
public record UserRow(
    int Id,
    string Name,
    string Role,
    bool IsActive,
    bool CanViewReports,
    bool CanChangePrice,
    bool CanDiscount,
    bool CanDeleteRecords,
    bool CanRefund,
    bool CanManageSettings,
    bool CanManageUsers,
    double? MaxDiscountPct = null,
    double? MaxDiscountAmount = null);
