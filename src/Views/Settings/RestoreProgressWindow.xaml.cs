/*
 * Blocks the user with a modal window while a restore task runs and closes it from the task's
 * continuation.
 */
using System.Windows;

namespace CybeZa.WPF.Views.Settings;

/// <summary>Geri yükleme sürerken açık kalan modal bekleme penceresi; görev bitince kapanır.</summary>
public partial class RestoreProgressWindow : Window
{
    private RestoreProgressWindow()
    {
        InitializeComponent();
    }

    public static void ShowWhile(Task task)
    {
        // An already finished task shows nothing, because no continuation would come to close the
        // window.
        if (task.IsCompleted) return;
        var w = new RestoreProgressWindow();
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? Application.Current?.MainWindow;
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        // The continuation may run on a pool thread, so Close is sent through the window's
        // dispatcher. It is registered before ShowDialog blocks.
        task.ContinueWith(_ => w.Dispatcher.InvokeAsync(w.Close));
        w.ShowDialog();
    }
}
