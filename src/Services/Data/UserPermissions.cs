/*
 * Holds a user's seven independent permission flags as an immutable record, with two shared
 * instances granting every flag or none.
 */
namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Kullan?c? bazl? izinler
/// </summary>
public record UserPermissions(
    bool CanViewReports,
    bool CanChangePrice,
    bool CanDiscount,
    bool CanDeleteRecords,
    bool CanRefund,
    bool CanManageSettings,
    bool CanManageUsers)
{
    /// <summary>
    /// Record equality compares all seven flags, so any instance with every flag true equals this
    /// one.
    /// </summary>
    public static UserPermissions AllGranted { get; } = new(true, true, true, true, true, true, true);
    public static UserPermissions None { get; } = new(false, false, false, false, false, false, false);
}
