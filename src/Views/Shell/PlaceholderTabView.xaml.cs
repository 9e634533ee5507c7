/*
 * Empty user control whose code only loads its markup.
 */
using System.Windows.Controls;

namespace CybeZa.WPF.Views.Shell;

public partial class PlaceholderTabView : UserControl
{
    public PlaceholderTabView()
    {
        InitializeComponent();
    }
}
