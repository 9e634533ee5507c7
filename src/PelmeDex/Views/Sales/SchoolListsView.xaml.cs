using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Sales;

// "Listeler" sekmesi — kaydedilmiş okul/sınıf listeleri.
public partial class SchoolListsView : UserControl
{
    public SchoolListsView()
    {
        InitializeComponent();
        DataContext = new SchoolListsViewModel();
    }
}
