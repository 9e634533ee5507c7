/*
 * Modal dialog that shows a connection error and returns the user's button choice; Show blocks on
 * ShowDialog, then reads the stored Result.
 */
using System.Windows;

namespace CybeZa.WPF.Views.Shell;

public partial class ConnectionErrorWindow : Window
{
    public enum Choice { Retry, Settings, Exit }
    /// <summary>
    /// Defaults to Exit, so closing the window without pressing a button counts as Exit.
    /// </summary>
    public Choice Result { get; private set; } = Choice.Exit;

    private ConnectionErrorWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    public static Choice Show(string message)
    {
        var w = new ConnectionErrorWindow(message);
        w.ShowDialog();
        return w.Result;
    }

    private void Retry_Click(object sender, RoutedEventArgs e) { Result = Choice.Retry; Close(); }
    private void Settings_Click(object sender, RoutedEventArgs e) { Result = Choice.Settings; Close(); }
    private void Exit_Click(object sender, RoutedEventArgs e) { Result = Choice.Exit; Close(); }
}
