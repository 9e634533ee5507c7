/*
 * Hosts the EFatura import screen, creating EFaturaImportViewModel as its own DataContext.
 */
namespace CybeZa.WPF.Views.Purchasing;

public partial class EFaturaImportView : System.Windows.Controls.UserControl
{
    public EFaturaImportView()
    {
        InitializeComponent();
        DataContext = new ViewModels.EFaturaImportViewModel();
    }
}
