using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;
using NpgsqlTypes;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// Eski SQLite veritabanındaki verileri PostgreSQL'e kopyalar.
/// Depolar (<c>warehouses</c>) diğer tablolardan sonra ayrıca kopyalanır.
/// </summary>
public static class LegacyMigrator
{
    /// <summary>Taşınacak tablolar — yeni PostgreSQL şemasındaki adlarla aynı.</summary>
    private static readonly string[] AllTables =
    [
        "companies", "categories", "products", "product_prices", "product_barcodes",
        "customers", "invoices", "invoice_items",
        "movement_types", "stock_movements", "customer_ledger",
        "purchase_invoices", "purchase_items", "expenses", "needs_list", "todo_tasks",
        "school_lists", "school_list_items"
    ];

    /// <summary>
    /// Tables missing from the source count as 0 rows. SaleCount is the invoices row count.
    /// </summary>
    public static MigrationPreview Analyze(string sqlitePath)
    {
        if (!File.Exists(sqlitePath)) throw new FileNotFoundException("SQLite bulunamadı", sqlitePath);
        using var sqlite = OpenSqlite(sqlitePath);

        var tables = new List<MigrationTableCount>();
        foreach (var t in AllTables)
            tables.Add(new MigrationTableCount(t, CountRows(sqlite, t)));

        var saleCount = 0L;
        if (TableExists(sqlite, "invoices"))
        {
            using var cmd = sqlite.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM invoices";
            saleCount = Convert.ToInt64(cmd.ExecuteScalar());
        }
        return new MigrationPreview { Tables = tables, SaleCount = saleCount };
    }

    /// <summary>
    /// Tüm tabloları tek bir transaction içinde PostgreSQL'e kopyalar.
    /// Herhangi bir hata olursa transaction geri alınır.
    /// </summary>
    public static MigrationResult Migrate(string sqlitePath, string pgConnectionString)
    {
        if (!File.Exists(sqlitePath)) throw new FileNotFoundException("SQLite bulunamadı", sqlitePath);

        using var sqlite = OpenSqlite(sqlitePath);
        using var pg = new NpgsqlConnection(pgConnectionString);
        pg.Open();
        // The transaction is opened before the try block, so the outer catch can always roll it
        // back.
        using var tx = pg.BeginTransaction();

        try
        {
            // Hedefte var olan tablolar önce temizlenir, kimlik sayaçları sıfırlanır.
            var existing = AllTables.Where(t => TableExists(pg, tx, t)).ToList();
            // One TRUNCATE covers every listed table that exists. CASCADE also empties any table
            // that references them, and RESTART IDENTITY resets their sequences.
            if (existing.Count > 0)
            {
                var quoted = string.Join(", ", existing.Select(t => "\"" + t + "\""));
                using var truncate = new NpgsqlCommand(
                    "TRUNCATE TABLE " + quoted + " RESTART IDENTITY CASCADE", pg, tx);
                truncate.ExecuteNonQuery();
            }

            // Kopyalama süresince FK tetikleyicileri bu transaction için devre dışı bırakılır.
            using var disableFkTriggers = new NpgsqlCommand(
                "SET LOCAL session_replication_role = 'replica'", pg, tx);
            // SET LOCAL lasts only until this transaction ends. The replica role skips FK
            // triggers, so tables can be filled in any order without reference errors.
            disableFkTriggers.ExecuteNonQuery();

            var counts = new List<MigrationTableCount>();
            var failed = new List<string>();
            // Her tablo kendi kayıt noktasında: biri hata verirse yalnız o geri alınır, diğerleri kalır.
            foreach (var table in AllTables)
            {
                // The savepoint name is reused on every pass. It is released or rolled back before
                // the next table starts.
                tx.Save("t");
                try
                {
                    counts.Add(new MigrationTableCount(table, CopyTable(sqlite, pg, tx, table, "")));
                    // Kopyalanan id'lerden sonra sekanslar en büyük id'den devam etsin.
                    ResetIdentity(pg, tx, table);
                    tx.Release("t");
                }
                catch (Exception ex) when (ex is PostgresException or FormatException or InvalidCastException or OverflowException)
                {
                    tx.Rollback("t");
                    failed.Add(table + " (" + ex.Message + ")");
                }
            }
            // Warehouses are not in the truncated list, so existing rows remain. Conflicting rows
            // are skipped, and any other failure here aborts everything because no savepoint
            // guards this copy.
            CopyTable(sqlite, pg, tx, "warehouses", " ON CONFLICT DO NOTHING");
            ResetIdentity(pg, tx, "warehouses");

            tx.Commit();
            return new MigrationResult { Migrated = counts, Failed = failed };
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    // ----- yardımcı

    private static SqliteConnection OpenSqlite(string path)
    {
        // Kaynak dosya salt okunur açılır.
        var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly };
        var conn = new SqliteConnection(b.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>SQLite tablosundaki satır sayısı; tablo yoksa 0.</summary>
    private static long CountRows(SqliteConnection sqlite, string table)
    {
        if (!TableExists(sqlite, table)) return 0;
        using var cmd = sqlite.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static bool TableExists(SqliteConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name=@t";
        cmd.Parameters.AddWithValue("@t", table);
        // ExecuteScalar returns null when sqlite_master has no matching row.
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>SQLite PRAGMA table_info — kolon adlarını tanım sırasıyla döndürür.</summary>
    private static List<string> GetSqliteColumns(SqliteConnection conn, string table)
    {
        var cols = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info(\"{table}\")";
        using var r = cmd.ExecuteReader();
        while (r.Read()) cols.Add(r.GetString(r.GetOrdinal("name")));
        return cols;
    }

    private static bool TableExists(NpgsqlConnection conn, NpgsqlTransaction tx, string table)
    {
        using var cmd = new NpgsqlCommand("SELECT to_regclass(@t) IS NOT NULL", conn, tx);
        cmd.Parameters.AddWithValue("@t", table);
        // to_regclass yields NULL rather than an error for a missing table.
        return cmd.ExecuteScalar() is true;
    }

    /// <summary>Verilen transaction üzerinden tablonun PG kolon tiplerini döndürür.</summary>
    private static List<(string Name, string DataType)> GetPgColumns(
        NpgsqlConnection conn, NpgsqlTransaction tx, string table)
    {
        var list = new List<(string, string)>();
        using var cmd = new NpgsqlCommand(
            "SELECT column_name, data_type FROM information_schema.columns " +
            "WHERE table_name = @t ORDER BY ordinal_position", conn, tx);
        cmd.Parameters.AddWithValue("@t", table);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1)));
        return list;
    }

    /// <summary>
    /// Tek bir tabloyu satır satır kopyalar.
    /// 1. SQLite kolonlarını PRAGMA'dan al.
    /// 2. PG kolonlarını ve tiplerini information_schema'dan al.
    /// 3. Sadece her iki tarafta da olan kolonları PG sırasıyla kullan.
    /// 4. id kolonu varsa satırları id sırasıyla oku ve id değerlerini koru.
    /// <paramref name="conflictClause"/> INSERT komutunun sonuna eklenir.
    /// </summary>
    private static long CopyTable(SqliteConnection sqlite, NpgsqlConnection pg, NpgsqlTransaction tx, string table,
                                  string conflictClause = "")
    {
        if (!TableExists(sqlite, table)) return 0;

        var sqliteCols = GetSqliteColumns(sqlite, table);

        // Ortak kolonlar — SQLite / PG şemasında farklı sürümler olsa bile çalışır.
        var commonCols = GetPgColumns(pg, tx, table)
            .Where(p => sqliteCols.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (commonCols.Count == 0) return 0;

        var colList = string.Join(", ", commonCols.Select(c => "\"" + c.Name + "\""));
        var hasId = commonCols.Any(c => string.Equals(c.Name, "id", StringComparison.OrdinalIgnoreCase));
        // Copying in id order inserts rows in their original key order.
        var orderBy = hasId ? " ORDER BY id" : "";

        using var selectCmd = sqlite.CreateCommand();
        selectCmd.CommandText = $"SELECT {colList} FROM \"{table}\"{orderBy}";
        using var rd = selectCmd.ExecuteReader();

        // Builds $1..$n positional parameters. Parameter i matches reader column i because both
        // follow the commonCols order.
        var paramList = string.Join(", ", Enumerable.Range(1, commonCols.Count).Select(i => "$" + i));
        // Lets explicit id values be written into a GENERATED ALWAYS identity column.
        var overriding = hasId ? " OVERRIDING SYSTEM VALUE" : "";

        using var ins = new NpgsqlCommand(
            $"INSERT INTO \"{table}\" ({colList}){overriding} VALUES ({paramList}){conflictClause}", pg, tx);

        foreach (var (_, dataType) in commonCols)
            ins.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = MapDataType(dataType) });

        var copied = 0L;
        while (rd.Read())
        {
            for (int i = 0; i < commonCols.Count; i++)
            {
                var val = rd.IsDBNull(i) ? null : rd.GetValue(i);
                ins.Parameters[i].Value = ConvertValue(val, commonCols[i].DataType);
            }

            // One INSERT per row. A row skipped by ON CONFLICT DO NOTHING is still counted as
            // copied.
            ins.ExecuteNonQuery();
            copied++;
        }
        return copied;
    }

    /// <summary>PG veri tipine göre NpgsqlDbType.</summary>
    private static NpgsqlDbType MapDataType(string pgType) => pgType switch
    {
        "integer" => NpgsqlDbType.Integer,
        "bigint" => NpgsqlDbType.Bigint,
        "smallint" => NpgsqlDbType.Smallint,
        "double precision" => NpgsqlDbType.Double,
        "real" => NpgsqlDbType.Real,
        "numeric" => NpgsqlDbType.Numeric,
        "boolean" => NpgsqlDbType.Boolean,
        _ => NpgsqlDbType.Text
    };

    /// <summary>Bir SQLite sütun değerini PG'nin beklediği türe dönüştürür.</summary>
    private static object ConvertValue(object? raw, string pgType)
    {
        if (raw is null || raw is DBNull) return DBNull.Value;
        return pgType switch
        {
            "integer" => Convert.ToInt32(raw),
            "bigint" => Convert.ToInt64(raw),
            "smallint" => Convert.ToInt16(raw),
            "double precision" or "real" or "numeric" => Convert.ToDouble(raw),
            "boolean" =>
                Convert.ToInt64(raw) != 0,          // SQLite 0/1 → bool
            _ => raw.ToString() ?? ""
        };
    }

    private static void ResetIdentity(NpgsqlConnection pg, NpgsqlTransaction tx, string table)
    {
        // id sekansını tablodaki en büyük id'nin ardına taşır; sekansı olmayan tablolar yok sayılır.
        if (!TableExists(pg, tx, table)) return;
        using var cmd = new NpgsqlCommand(
            $"SELECT setval(pg_get_serial_sequence('\"{table}\"', 'id'), COALESCE((SELECT MAX(id) FROM \"{table}\"), 0) + 1, false) WHERE pg_get_serial_sequence('\"{table}\"', 'id') IS NOT NULL",
            pg, tx);
        cmd.ExecuteNonQuery();
    }

}
