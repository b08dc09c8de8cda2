/*
 * Writes the price-rounding step to the database at most once per distinct value, and holds the
 * counters of a barcode sync.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

/// <summary>
/// تكتب خطوة التقريب في قاعدة البيانات، مرة واحدة لكل قيمة جديدة.
/// </summary>
public static partial class PriceRoundingStore
{
    /// <summary>
    /// Last step written without error; it is null until the first success, so the first call
    /// always writes.
    /// </summary>
    static decimal? _pushed;
    public static void SyncToDb(decimal step)
    {
        if (App.ServiceProvider == null) return;
        // Repeating a step does nothing; for example, 0.05 then 0.05 skips the write, while 0.05
        // then 0.10 writes again.
        if (_pushed == step) return;
        try
        {
            // The scope is disposed at the end of the block, which releases the context it
            // resolved.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Write(db, step);
            // Set only after Write returns, so a failed write leaves the cache unchanged and the
            // next call with the same step retries; exceptions are swallowed.
            _pushed = step;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Puts the step on the shop's settings row (the first one); with no row yet there is nothing
    /// to write to, and the step comes from the local settings until one exists.
    /// </summary>
    static void Write(AppDbContext db, decimal step)
    {
        var row = db.CompanySettings.OrderBy(c => c.Id).FirstOrDefault();
        if (row == null || row.PriceRoundingValue == step) return;
        row.PriceRoundingValue = step;
        db.SaveChanges();
    }
}

/// <summary>
/// نتيجة تزامن الباركودات.
/// </summary>
public class BarcodeSyncResult
{
    public bool Ran { get; set; }
    public int Inserted { get; set; }
    public int Deactivated { get; set; }
    public int Reactivated { get; set; }
    public int Total { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Total is ignored here: zero for all three counters gives false whatever Total is.
    /// </summary>
    public bool Changed => Inserted + Deactivated + Reactivated > 0;
    /// <summary>
    /// Error takes precedence over the counters whenever it is non-null.
    /// </summary>
    public override string ToString()
        => Error != null ? "فشل: " + Error
           : $"إجمالي {Total} · أُدرج {Inserted} · أُطفئ {Deactivated} · أُعيد {Reactivated}";
}
