/*
 * Builds the phone-rep price-variance report by loading flagged sale and return lines, keeping
 * those whose charged price strays from the server's reference, and mapping them to display rows.
 * Sale and return lines are shaped into the same private Line record so that filtering, name
 * lookup and row mapping are shared. Names come from two sources: mobile user names read by raw
 * SQL per document table, with Users names by UserId as the fallback. The result is one list
 * ordered newest first.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Server-side build of the &quot;fake prices&quot; report — the lines a phone rep changed at sale/return time.
    /// Rows live in <c>SaleItems</c>/<c>ReturnItems</c> with
    /// <c>HasPriceVariance = 1</c>, <c>VarianceFlag</c> and the price the server had at sync time
    /// (<c>ServerSalePriceAtSync</c>); the rep's pick is the row's own <c>Price</c>.
    /// A line is &quot;different&quot; when the price on the line differs from that reference by a real sum
    /// (&gt; 0.001). The flag itself rides along as the explanatory note (&quot;بلا سعر&quot;,
    /// &quot;تحت التكلفة&quot;, &quot;فرقٌ كبير&quot;), and the reference price and quantity are shown too.
    /// </summary>
    public class PhonePriceDifferenceService : IPhonePriceDifferenceService
    {
        private readonly AppDbContext _context;

        public PhonePriceDifferenceService(AppDbContext context)
        {
            _context = context;
        }

        // A line counts when the price on it differs from the reference by more than 1 milli-unit.
        private const decimal Tolerance = 0.001m;
        /// <summary>
        /// Price is what the rep charged and ItemPrice is the server's price at sync. DocumentId
        /// holds a SaleId or a ReturnId depending on the source, so ids from the two tables can
        /// overlap.
        /// </summary>
        private sealed record Line(int DocumentId, string Number, DateTime Date, int? UserId, string ProductName,
            string? PackagingName, int PackagingUnits, decimal Price, decimal ItemPrice, double Quantity, string? Flag);

        /// <summary>Mini SqlQueryRaw target for the mobile-device name lookups.</summary>
        private sealed class PhoneName
        {
            /// <summary>
            /// Property names must match the Id and Name columns aliased in the raw query, or
            /// materialisation will not map them.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        public async Task<PhonePriceDifferenceReport> GetAsync(DateTime? from, DateTime? to)
        {
            // Both bounds are whole days and end is exclusive, so a `to` of any time on a day
            // becomes the next midnight and the whole of that day is included.
            DateTime? begin = from?.Date;
            DateTime? end = to?.Date.AddDays(1);

            // The database filter only keeps flagged lines that have a reference price. The
            // tolerance test runs in memory after loading.
            var saleLines = await _context.SaleItems.AsNoTracking()
                .Where(i => i.HasPriceVariance && i.VarianceFlag != null && i.ServerSalePriceAtSync != null
                            && (begin == null || i.Sale!.SaleDate >= begin)
                            && (end == null || i.Sale!.SaleDate < end))
                .Select(i => new Line(i.SaleId, i.Sale!.InvoiceNumber, i.Sale.SaleDate, i.Sale.UserId,
                    i.ProductName, i.PackagingName, i.PackagingUnits,
                    i.Price, i.ServerSalePriceAtSync!.Value, i.Quantity, i.VarianceFlag))
                .ToListAsync();
            // Differs needs the loaded decimals, so it is applied to the materialised list rather
            // than inside the query.
            var saleDiffs = saleLines.Where(Differs).ToList();

            var returnLines = await _context.ReturnItems.AsNoTracking()
                .Where(i => i.HasPriceVariance && i.VarianceFlag != null && i.ServerSalePriceAtSync != null
                            && (begin == null || i.Return!.ReturnDate >= begin)
                            && (end == null || i.Return!.ReturnDate < end))
                .Select(i => new Line(i.ReturnId, i.Return!.ReturnNumber, i.Return.ReturnDate, i.Return.UserId,
                    i.ProductName, i.PackagingName, i.PackagingUnits,
                    i.Price, i.ServerSalePriceAtSync!.Value, i.Quantity, i.VarianceFlag))
                .ToListAsync();
            var returnDiffs = returnLines.Where(Differs).ToList();

            // Name lookups: the user names by UserId in one query, and the mobile user names recorded on the
            // Sales/Returns rows via raw SQL.
            var desktop = await DesktopNamesAsync(saleDiffs.Concat(returnDiffs));
            // Sale and return ids can collide, so each table gets its own name lookup, matched to
            // its own rows in ToRow.
            var saleNames = await PhoneNamesAsync("Sales", saleDiffs);
            var returnNames = await PhoneNamesAsync("Returns", returnDiffs);

            // Ties on date are broken by document number, so rows sharing a timestamp keep a
            // stable order.
            var rows = saleDiffs.Select(l => ToRow(l, false, saleNames, desktop))
                .Concat(returnDiffs.Select(l => ToRow(l, true, returnNames, desktop)))
                .OrderByDescending(r => r.Date).ThenBy(r => r.Number).ToList();
            return new PhonePriceDifferenceReport { Rows = rows };
        }

        /// <summary>
        /// For example, 10.50 against 10.4995 differs by 0.0005 and is dropped, while 10.50 against
        /// 10.49 differs by 0.01 and is kept.
        /// </summary>
        private static bool Differs(Line l) => Math.Abs(l.Price - l.ItemPrice) > Tolerance;

        private static PhonePriceDifferenceRow ToRow(Line l, bool isReturn, Dictionary<int, string> phone,
            Dictionary<int, string> desktop)
        {
            // Any unrecognised flag yields an empty note rather than null.
            string? note = l.Flag switch
            {
                "ZERO" => "بلا سعر",
                "BELOW_COST" => "تحت التكلفة",
                "LARGE" => "فرقٌ كبير",
                _ => string.Empty,
            };
            return new PhonePriceDifferenceRow
            {
                Date = l.Date,
                IsReturn = isReturn,
                Number = l.Number,
                // Without a mobile user name, fall back to the UserId's name so the row still carries a name.
                Employee = phone.TryGetValue(l.DocumentId, out var name) ? name
                    : (l.UserId is { } uid && desktop.TryGetValue(uid, out var dname) ? dname : "—"),
                ItemName = l.PackagingUnits > 1 && !string.IsNullOrWhiteSpace(l.PackagingName)
                    ? $"{l.ProductName} ({l.PackagingName})" : l.ProductName,
                InvoicePrice = l.Price,
                ItemPrice = l.ItemPrice,
                Quantity = l.Quantity,
                Note = note,
            };
        }

        /// <summary>
        /// UserId → Users.Username lookup.
        /// </summary>
        private async Task<Dictionary<int, string>> DesktopNamesAsync(IEnumerable<Line> lines)
        {
            // Lines without a UserId are skipped. An empty id set returns early without querying.
            var ids = lines.Where(l => l.UserId.HasValue).Select(l => l.UserId!.Value).Distinct().ToList();
            if (ids.Count == 0) return new Dictionary<int, string>();
            return await _context.Users.AsNoTracking().Where(u => ids.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.Username);
        }

        /// <summary>
        /// Pulls <c>MobileUserName</c> per document id in one query over the id range of the wanted rows;
        /// any failure yields an empty lookup.
        /// </summary>
        private async Task<Dictionary<int, string>> PhoneNamesAsync(string table, List<Line> lines)
        {
            if (lines.Count == 0) return new Dictionary<int, string>();
            var wanted = lines.Select(l => l.DocumentId).ToHashSet();
            // Any failure here leaves the report intact, and every row then falls back to the
            // Users name or the dash.
            try
            {
                // Only the table name is formatted into the SQL text, and it is always one of the
                // literals "Sales" or "Returns". The doubled braces become {0} and {1}, so the
                // bounds are sent as parameters.
                var rows = await _context.Database.SqlQueryRaw<PhoneName>(
                        $"SELECT Id, MobileUserName AS Name FROM {table} WHERE MobileUserName IS NOT NULL AND Id BETWEEN {{0}} AND {{1}}",
                        wanted.Min(), wanted.Max())
                    .ToListAsync();
                // The query covers the whole id range, so wanted {3, 90} fetches ids 3 through 90,
                // and this keeps only 3 and 90.
                return rows.Where(r => wanted.Contains(r.Id)).ToDictionary(r => r.Id, r => r.Name);
            }
            catch (Exception) { return new Dictionary<int, string>(); }
        }
    }
}
