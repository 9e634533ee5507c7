using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.ViewModels;

/// <summary>Workspace sekmesinin soyut tabanı: açılan sayfa(lar)
/// doğrudan workspace'te bir sekme olarak gösterilir.</summary>
public partial class TabViewModel : ObservableObject
{
    private static int _counter;

    public TabViewModel()
    {
        // Interlocked keeps ids unique across threads. The counter is static and never reset, so
        // ids run "tab-1", "tab-2", … for the whole process.
        Id = $"tab-{Interlocked.Increment(ref _counter)}";
    }

    /// <summary>Ana sekme ayırt edici anahtarı: sadece Topbar'dan sabit
    /// bir ana nav hedefine atlanınca set edilir; ikincil (list-item tıklama) atlama
    /// "generic" kalır. Chrome = Home hangi sekmenin ana/ikincil olduğunu bu alan ve
    /// Title'dan çözer — Title'ın çok-locale geçmişinden bağımsız, 3 dilde de doğru.</summary>
    public string TypeId { get; init; } = "generic";

    public string Id { get; }
    public required string Title { get; init; }
    public bool Closable { get; init; } = true;

    [ObservableProperty]
    private bool _isActive;
}
