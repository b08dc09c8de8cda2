/*
 * The database side of PriceRoundingStore: the rounding step goes into CompanySettings, the row
 * the other shop-wide settings share.
 */
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

public static partial class PriceRoundingStore
{
    /// <summary>Writes the step into the first CompanySettings row, creating the row when the table is empty.</summary>
    private static void Write(AppDbContext db, decimal step)
    {
        var row = db.CompanySettings.FirstOrDefault();
        if (row == null)
        {
            row = new CompanySettings { CreatedAt = DateTime.Now };
            db.CompanySettings.Add(row);
        }
        row.PriceRoundingValue = step;
        row.UpdatedAt = DateTime.Now;
        db.SaveChanges();
    }
}
