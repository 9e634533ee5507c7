using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>Duyuru (banner) satırının görünüm modeli.</summary>
public sealed record AnnouncementBannerItemVm(long Id, string Title, string Body, string Severity);
