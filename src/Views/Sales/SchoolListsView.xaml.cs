using System.Windows.Controls;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Sales;

/// <summary>"Listeler" sekmesi: kaydedilmiş okul/sınıf listeleri ve kalemleri.</summary>
public partial class SchoolListsView : UserControl
{
    public SchoolListsView()
    {
        InitializeComponent();
        DataContext = new SchoolListsViewModel();
    }
}
