using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Help;

public partial class ManualView : UserControl
{
    public ManualView()
    {
        InitializeComponent();
        DataContext = new ManualViewModel();
    }
}
