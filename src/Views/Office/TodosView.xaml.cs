using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CybeZa.WPF.ViewModels;

namespace CybeZa.WPF.Views.Office;

public partial class TodosView : System.Windows.Controls.UserControl {
    private TodosViewModel Vm => (TodosViewModel)DataContext;

    public TodosView() {
        InitializeComponent();
        DataContext = new TodosViewModel();
    }

    // Ay gezinmede gorunum degisince o ayin isaretlerini yukle
    private void TaskCalendar_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e) {
        // Passes the calendar's current DisplayDate rather than a value from the event args.
        Vm.RefreshMonthMarkers(TaskCalendar.DisplayDate);
    }

    // Saga tiklanan satiri da secili yap (duzelt/sil hedefi)
    private void Grid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
        var el = e.OriginalSource as DependencyObject;
        while (el != null && el is not DataGridRow)
            el = VisualTreeHelper.GetParent(el);
        if (el is DataGridRow row) row.IsSelected = true;
    }
}
