// Yalnız testler için: CrashReporter.Install'ın adını andığı birkaç System.Windows türü.
// Böylece CrashReporter'a günlük yazan (LogNote) WPF'siz servisler net10.0'da derlenir.
// Install testlerde çağrılmaz; WPF'nin yerine geçmez.
namespace System.Windows
{
    public class Window { public bool IsVisible { get; set; } }
    public class Application
    {
        /// <summary>
        /// Always null, so callers take their no-interface path.
        /// </summary>
        public static Application? Current => null; // UpdateCoordinator: testlerde arayüz iş parçacığı yok
        public Threading.Dispatcher Dispatcher { get; } = new();
        public event Action<object, Threading.DispatcherUnhandledExceptionEventArgs>? DispatcherUnhandledException;
        public System.Collections.Generic.List<Window> Windows { get; } = new();
        /// <summary>
        /// Only drops the handlers; the test process keeps running.
        /// </summary>
        public void Shutdown(int exitCode = 0) => DispatcherUnhandledException = null;
    }
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel, YesNo }
    public enum MessageBoxImage { None, Error, Warning, Information, Question }
    public enum MessageBoxResult { None, OK, Cancel, Yes, No }
    public static class MessageBox
    {
        /// <summary>
        /// Always None, so no dialog blocks a test and callers never see OK or Yes.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton b, MessageBoxImage i)
            => MessageBoxResult.None;
    }
}
namespace System.Windows.Threading
{
    /// <summary>
    /// Every thread counts as the interface thread, and Invoke runs the action at once on the
    /// caller's thread.
    /// </summary>
    public class Dispatcher { public bool CheckAccess() => true; public void Invoke(Action a) => a(); }
    public class DispatcherUnhandledExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; init; } = new();
        public bool Handled { get; set; }
    }
}
