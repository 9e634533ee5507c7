using CybeZa.WPF.Data;
using CybeZa.WPF.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeZa.WPF.Services.Data;

/// <summary>Basit "Yapılacaklar" listesi — TodoTasks tablosu üzerinde.</summary>
public class TodoService
{
    /// <summary>
    /// Called once per operation, so no context is shared between calls.
    /// </summary>
    private readonly Func<EczaDbContext> _factory;
    public TodoService(Func<EczaDbContext> factory) => _factory = factory;

    public int Add(string title, string? note = null, string? dueDate = null)
    {
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException("Görev başlığı gerekli.");
        using var db = _factory();
        var t = new TodoTask
        {
            Title = title.Trim(), Note = note, DueDate = dueDate,
            IsDone = 0, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        };
        db.TodoTasks.Add(t);
        db.SaveChanges();
        // The Id is filled in by SaveChanges, so it is only valid after that call.
        return t.Id;
    }

    /// <summary>Görev "yapıldı"/"geri al" döner; yapılınca tarih damgası basılır, geri alınınca temizlenir.</summary>
    public void SetDone(int id, bool done)
    {
        using var db = _factory();
        // First throws InvalidOperationException when no task has this id; Delete behaves the same
        // way.
        var t = db.TodoTasks.First(x => x.Id == id);
        t.IsDone = done ? 1 : 0;
        t.DoneAt = done ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : null;
        db.SaveChanges();
    }

    public void Delete(int id)
    {
        using var db = _factory();
        db.TodoTasks.Remove(db.TodoTasks.First(x => x.Id == id));
        db.SaveChanges();
    }

    private static TodoRow ToRow(TodoTask t)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Done and undated tasks are never overdue. A due date that sorts below today's text is
        // overdue, while one equal to today is not.
        bool overdue = t.IsDone == 0 && t.DueDate != null && t.DueDate.CompareTo(today) < 0;
        return new TodoRow(t.Id, t.Title, t.Note, t.DueDate, t.IsDone == 1, overdue);
    }

    /// <summary>Tüm görevler — gecikmişler üstte; sonra tarihli (yaklaşan) → tarihsiz.</summary>
    public List<TodoRow> GetAll(bool includeDone = false)
    {
        using var db = _factory();
        IQueryable<TodoTask> q = db.TodoTasks.AsQueryable();
        if (!includeDone) q = q.Where(t => t.IsDone == 0);
        // Rows are materialized first because ToRow works out overdue in memory. Order is overdue
        // first, then dated tasks by date, then undated ones, with Id breaking ties.
        return q.AsEnumerable().Select(ToRow)
            .OrderByDescending(r => r.IsOverdue)
            .ThenBy(r => r.DueDate == null ? 1 : 0)
            .ThenBy(r => r.DueDate).ThenBy(r => r.Id).ToList();
    }

    /// <summary>Belirli tarihin etkinlikleri (yalnız tarihli) — takvim gün kutusu için.</summary>
    public List<TodoRow> GetForDate(string date)
    {
        using var db = _factory();
        return db.TodoTasks.Where(t => t.DueDate == date).AsEnumerable().Select(ToRow).OrderBy(r => r.Id).ToList();
    }

    /// <summary>Belirli tarih aralığındaki bekleyen, tarihli görevlerin gün listesi — takvim gösterimi için.</summary>
    public List<string> GetDatesWithTasks(string fromDate, string toDate)
    {
        using var db = _factory();
        // Distinct runs in the database, while the range filter runs in memory and includes both
        // ends.
        var q = db.TodoTasks
            .Where(t => t.IsDone == 0 && t.DueDate != null)
            .Select(t => t.DueDate).Distinct().AsEnumerable()
            .Where(d => d!.CompareTo(fromDate) >= 0 && d.CompareTo(toDate) <= 0).OrderBy(d => d);
        return q.ToList()!;
    }
}
