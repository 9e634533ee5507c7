/*
 * Keeps a list of need records in the NeedsItems table. Each method opens its own context from the
 * injected factory and disposes it before returning. GetAll returns NeedRow projections with open
 * items first. The write methods add, toggle, delete, and bulk-add low-stock products, skipping
 * any product that already has an open record. IsDone is stored as the integer 0 or 1, and
 * timestamps as local-time "yyyy-MM-dd HH:mm:ss" text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;

namespace CybeZa.WPF.Services.Data;

/// <summary>
/// «Talep Listem»: eksik ürün / malzeme kayıtlarını tutar.
/// </summary>
public class NeedsListService
{
    /// <summary>
    /// Invoked once per method call, so no context or tracked entity survives between calls.
    /// </summary>
    private readonly Func<EczaDbContext> _dbFactory;

    public NeedsListService(Func<EczaDbContext> factory) => _dbFactory = factory;

    // ───── Okuma ─────

    /// <summary>
    /// IsDone=0 olanlar üstte, sonra IsDone=1 olanlar (DESC created).
    /// </summary>
    public List<NeedRow> GetAll(bool includeDone = false)
    {
        using var c = _dbFactory();
        var q = c.NeedsItems.AsQueryable();
        // By default only open rows are read, so ordering on IsDone matters only when includeDone
        // is true. Sorting runs in memory after AsEnumerable. Because the CreatedAt text format is
        // fixed-width, descending string order is newest first, and Id breaks ties between rows
        // created in the same second.
        if (!includeDone) q = q.Where(x => x.IsDone == 0);

        // Aktifler önce, sonra tamamlananlar; tüm gruplarda en yeni en üstte.
        return q.AsEnumerable()
                .OrderBy(x => x.IsDone)
                .ThenByDescending(x => x.CreatedAt)
                .ThenByDescending(x => x.Id)
                .Select(x => new NeedRow(
                    Id:        x.Id,
                    ProductId: x.ProductId,
                    Title:     x.Title,
                    Note:      x.Note,
                    IsDone:    x.IsDone == 1,
                    CreatedAt: x.CreatedAt ?? ""))
                .ToList();
    }

    // ───── Yazma ─────

    public int Add(string title, string? note = null, int? productId = null)
    {
        // Whitespace-only titles are rejected too. The stored title is trimmed, but the note is
        // stored as given.
        if (string.IsNullOrWhiteSpace(title))
            throw new InvalidOperationException("Başlık boş olamaz.");

        using var c = _dbFactory();
        var ent = new NeedsItem
        {
            Title     = title.Trim(),
            Note      = note,
            ProductId = productId,
            IsDone    = 0,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        c.NeedsItems.Add(ent);
        c.SaveChanges();
        // The returned Id is read after SaveChanges has written the row.
        return ent.Id;
    }

    public void SetDone(int id, bool done)
    {
        using var c = _dbFactory();
        // First throws when no row has this id, so an unknown id surfaces as an exception rather
        // than a silent no-op.
        var ent = c.NeedsItems.First(x => x.Id == id);
        ent.IsDone = done ? 1 : 0;
        // Reopening an item clears DoneAt, so no stale completion time remains.
        ent.DoneAt = done ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : null;
        c.SaveChanges();
    }

    public void Delete(int id)
    {
        using var c = _dbFactory();
        // As in SetDone, a missing id throws here.
        var ent = c.NeedsItems.First(x => x.Id == id);
        c.NeedsItems.Remove(ent);
        c.SaveChanges();
    }

    /// <summary>
    /// Aynı ürün için zaten açık (IsDone=0) bir kayıt varsa atlanır (idempotent);
    /// yoksa yeni talep eklenir.
    /// </summary>
    public bool AddIfNotOpen(string title, string? note, int productId)
    {
        using var c = _dbFactory();
        // Only an open record for the same product blocks the insert. If the earlier record was
        // marked done, a new one is added and true is returned.
        bool exists = c.NeedsItems.Any(x => x.IsDone == 0 && x.ProductId == productId);
        if (exists) return false;

        c.NeedsItems.Add(new NeedsItem
        {
            Title     = title.Trim(),
            Note      = note,
            ProductId = productId,
            IsDone    = 0,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        });
        c.SaveChanges();
        return true;
    }

    /// <summary>Aktif, hizmet olmayan, MinStock&gt;0 ve Quantity&lt;MinStock olan ürünler için açık talep yoksa ekler.</summary>
    public int AddLowStockProducts()
    {
        using var c = _dbFactory();
        // MinStock > 0 excludes products with no minimum set. For example, Quantity 2 with
        // MinStock 5 is selected, while Quantity 5 with MinStock 5 is not.
        var low = c.Products.Where(p =>
            p.IsActive == 1 && p.IsService == 0 &&
            p.MinStock > 0 && p.Quantity < p.MinStock).ToList();

        // Rows without a ProductId are excluded before unwrapping, so the set holds only the
        // product ids that have open records.
        var openProductIds = c.NeedsItems
            .Where(x => x.IsDone == 0 && x.ProductId != null)
            .Select(x => x.ProductId!.Value)
            .ToHashSet();

        int n = 0;
        // One timestamp is shared by the whole batch, so these rows tie on CreatedAt and GetAll
        // orders them by Id.
        var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        foreach (var p in low)
        {
            if (openProductIds.Contains(p.Id)) continue;
            c.NeedsItems.Add(new NeedsItem
            {
                ProductId = p.Id,
                Title     = p.Name,
                Note      = $"Stok: {p.Quantity} (Min: {p.MinStock})",
                IsDone    = 0,
                CreatedAt = ts,
            });
            n++;
        }
        // The whole batch is written in one SaveChanges call, which is skipped when nothing was
        // added. The return value is the number of records created.
        if (n > 0) c.SaveChanges();
        return n;
    }
}
