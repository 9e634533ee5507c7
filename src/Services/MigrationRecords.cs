/*
 * Result types for a data migration: per-table row counts, a preview that sums them and looks up
 * the products table, and a result that also lists tables that failed. MigrationSql runs one fixed
 * raw SQL statement against the given context.
 */
using CybeZa.WPF.Data;
using Microsoft.EntityFrameworkCore;

namespace CybeZa.WPF.Services;

public sealed record MigrationTableCount(string Table, long RowCount);

public sealed class MigrationPreview
{
    public required IReadOnlyList<MigrationTableCount> Tables { get; init; }
    public required long SaleCount { get; init; }
    public long TotalRows => Tables.Sum(t => t.RowCount);
    public long ProductCount => Count("products");
    /// <summary>
    /// Table names must match exactly, case included, and a table that is absent counts as 0 rows.
    /// </summary>
    private long Count(string t) => Tables.FirstOrDefault(x => x.Table == t)?.RowCount ?? 0;
}

public sealed class MigrationResult
{
    public required IReadOnlyList<MigrationTableCount> Migrated { get; init; }
    /// <summary>Aktarılamayan tablolar (hata ile); diğerleri aktarılmıştır.</summary>
    public IReadOnlyList<string> Failed { get; init; } = [];
    public long TotalRows => Migrated.Sum(t => t.RowCount);
}

internal static class MigrationSql
{
    private const string Statement = "SQL_PLACEHOLDER";

    public static void Run(EczaDbContext ctx)
    {
        ctx.Database.ExecuteSqlRaw(Statement, Array.Empty<object>());
    }
}
