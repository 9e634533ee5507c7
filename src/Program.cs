using System;
using System.Threading;
using CybeZa.WPF.Services;
using Velopack;

namespace CybeZa.WPF;

public static partial class Program
{
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's startup hooks run before anything else, including the single-instance check.
        VelopackApp.Build().Run();

        // Tek örnek: program zaten açıksa mevcut pencere öne getirilir.
        _singleInstanceMutex = new Mutex(true, "Global\\SytatoPosInstance", out bool createdNew);
        if (!createdNew)
        {
            SingleInstanceActivator.BringExistingToFront();
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
        GC.KeepAlive(_singleInstanceMutex);
    }

    /// <summary>Yeniden başlatmada yeni kopya tek örnek kilidine takılıp çıkmasın: kilit önce bırakılır.</summary>
    internal static void ReleaseSingleInstance() => _singleInstanceMutex?.Dispose();
}
