/*
 * Modal update-check dialog that binds to itself and reuses the current update coordinator when
 * there is one. When the window loads, it starts a check unless the coordinator is already busy.
 */
using System.Windows;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Help;

public partial class UpdateCheckWindow : Window
{
    public UpdateCoordinator Updates { get; }

    public string CurrentVersion => UpdateService.CurrentVersion;

    public UpdateCheckWindow()
    {
        Updates = UpdateCoordinator.Current
                  ?? new UpdateCoordinator(UpdateDefaults.ResolveFeedUrl(SettingsService.Load()));
        DataContext = this;
        InitializeComponent();
        Loaded += (_, _) => BeginCheckIfIdle();
    }

    private void BeginCheckIfIdle()
    {
        // No new check is started while checking, downloading or ready to apply, so that state
        // stays on screen.
        if (Updates.Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.ReadyToApply)
            return;

        Updates.CheckNowAsync();
    }

    private void ApplyNow_Click(object sender, RoutedEventArgs e) => Updates.ApplyNow();

    private void Retry_Click(object sender, RoutedEventArgs e) => Updates.CheckNowAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Yeni sürüm penceresini açar.</summary>
    public static void Open()
    {
        var win = new UpdateCheckWindow
        {
            Owner = Application.Current.MainWindow,
        };
        win.ShowDialog();
    }
}
