/*
 * Deactivates the card denominations listed in Retired, but only rows that are still active and
 * that no card outside Deleted status still points to. Apply counts the rows it retires and
 * returns that count.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public static class RetiredCardDenominations
    {
        public static readonly decimal[] LttDefaults = { 5m, 10m, 20m };

        public static readonly (string company, decimal value)[] Retired =
        {
            ("LTT", 30m)
        };

        public static int Apply(AppDbContext db)
        {
            var retired = 0;
            foreach (var (company, value) in Retired)
            {
                // Companies are matched on an exact NameEn, and every company with that name is
                // processed.
                var companyIds = db.TelecomCompanies.Where(c => c.NameEn == company).Select(c => c.Id).ToList();
                foreach (var companyId in companyIds)
                {
                    var rows = db.CardDenominations.Where(d => d.TelecomCompanyId == companyId && d.Value == value && d.IsActive).ToList();
                    foreach (var row in rows)
                    {
                        // Only retire when no card still references it (a deleted card's row is gone).
                        if (db.Cards.Any(c => c.CardDenominationId == row.Id))
                            continue;
                        row.IsActive = false;
                        retired++;
                    }
                }
            }
            // Saves once for all changes, and only when at least one row was retired.
            if (retired > 0) db.SaveChanges();
            return retired;
        }
    }
}
