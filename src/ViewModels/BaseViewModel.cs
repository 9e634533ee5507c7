/*
 * Holds the title, loading flag and error message as observable properties for derived view
 * models.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.ViewModels;

public partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage;
}
