namespace CybeZa.WPF;

public static partial class Program
{
    /// <summary>%AppData% altındaki program klasörü (DbConfig.AppDataDir ile aynı).</summary>
    public const string AppFolderName = "PelmeDex";
}
