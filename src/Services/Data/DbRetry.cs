using System;
using System.IO;
using Npgsql;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Npgsql veya IO hatasında bağlantı havuzunu temizleyip çağrıyı TAM BİR KEZ daha dener.
/// Yalnız idempotent ve bir transaction bloğunun içinde olmayan çağrılar için uygundur.
/// </summary>
internal static class DbRetry
{
    /// <summary>Aksiyonu bir kez çalıştırır; bağlantı hatasında havuzu temizleyip bir kez daha dener.</summary>
    public static void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) when (IsTransient(ex))
        {
            // Clearing every pool makes the second attempt open a new connection instead of
            // reusing a broken pooled one.
            NpgsqlConnection.ClearAllPools();
            // A second failure propagates to the caller. A partly completed first run repeats, so
            // only idempotent actions belong here.
            action();
        }
    }


    /// <summary>T döndüren aksiyonun retry eden sürümü.</summary>
    public static T Run<T>(Func<T> action)
    {
        try { return action(); }
        catch (Exception ex) when (IsTransient(ex))
        {
            NpgsqlConnection.ClearAllPools();
            return action();
        }
    }

    /// <summary>Yalnız yeniden denenmeye değer hata türleri: NpgsqlException veya IOException.</summary>
    public static bool IsTransient(Exception ex) => ex is NpgsqlException or IOException;
}
