using CybeZa.WPF.Data;
using Npgsql;

// Program kodu statik durum (DbConfig, SettingsService, Session) taşır: testler sırayla çalışır.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeZa.WPF.Tests;

/// <summary>.ci/run'ın başlattığı PostgreSQL'de her çalışma için boş bir veritabanı açar.</summary>
public static class TestDb
{
    public static string Server =>
        Environment.GetEnvironmentVariable("CYBEZA_TEST_PG")
        ?? throw new InvalidOperationException("CYBEZA_TEST_PG tanımlı değil (.ci/run ayarlar).");

    /// <summary>Yeni, boş bir veritabanı yaratır (adı verilmezse rastgele) ve bağlantı cümlesini döndürür.</summary>
    public static string CreateEmpty(string? name = null)
    {
        // "N" gives 32 hex digits with no dashes, so "t_" plus 16 of them is an 18-character
        // lowercase name that needs no quoting and fits PostgreSQL's 63-character limit.
        name ??= "t_" + Guid.NewGuid().ToString("N")[..16];
        // Connects to the database named in Server, because the new one cannot be opened before it
        // exists.
        using (var c = new NpgsqlConnection(Server))
        {
            c.Open();
            using var cmd = new NpgsqlCommand($"CREATE DATABASE {name}", c);
            cmd.ExecuteNonQuery();
        }
        // With pooling off, disposed connections really close instead of staying open to a
        // database only this run uses.
        return new NpgsqlConnectionStringBuilder(Server) { Database = name, Pooling = false }.ConnectionString;
    }

    /// <summary>Şeması kurulmuş, tohumsuz yeni bir veritabanının bağlamı.</summary>
    public static Func<EczaDbContext> NewDb()
    {
        var cs = CreateEmpty();
        DbInitializer.Initialize(cs, seedIfEmpty: false);
        return () => new EczaDbContext(cs);
    }
}
