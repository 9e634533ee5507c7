/*
 * Notification entry stamped with the local creation time unless one is given, with an observable
 * read flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace CybeZa.WPF.Models;

public partial class NotificationModel : ObservableObject
{
    public required string Id { get; init; }
    public required string Message { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;
    
    /// <summary>
    /// HH gives 24-hour time, so 2:05 PM shows as 14:05.
    /// </summary>
    public string TimeText => Timestamp.ToString("HH:mm");
    
    [ObservableProperty]
    private bool _isRead;
}
