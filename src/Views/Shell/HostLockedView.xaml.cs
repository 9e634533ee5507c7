using System.Windows.Controls;

namespace CybeZa.WPF.Views.Shell;

/// <summary>Terminal kilidi: ana kasa yokken ana pencerenin üstünde gösterilir (HostGateViewModel.IsLocked).</summary>
public partial class HostLockedView : UserControl
{
    /// <summary>
    /// Display only. Whether it is shown depends on the host, not on this class.
    /// </summary>
    public HostLockedView() => InitializeComponent();
}
