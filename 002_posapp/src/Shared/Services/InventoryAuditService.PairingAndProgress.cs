/*
 * Reads and interprets stocktake data for one audit: replaced counts, phones paired to it,
 * products counted or still uncounted, and product merges that happened after an item was counted.
 * GetMergeStateAsync and GetMergedInAfterCountAsync both go through GetMergedSinceAsync and
 * keep only merges later than a count stamp. Phone pairing goes through the shared
 * StocktakeWriteGate, so it never overlaps other audit writes. AfterInstantApply runs after a
 * count is applied: it logs, then raises change events so open windows refresh. Most readers
 * swallow exceptions and return an empty result instead of failing.
 */
using pos_app.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>أصناف جرد قيد العدّ + عدود محفوظة (ربط صنف↔باركود كاف للعرض وإدخال العدد).</summary>
    public partial class InventoryAuditService : IInventoryAuditService
    {
        public async Task<List<StocktakeReplacedCount>> GetReplacedCountsAsync(int auditId)
        {
            try
            {
                // The result is ordered by ReplacedAt, with Id as the tie-break, so rows with the
                // same timestamp keep a stable order. Any exception gives an empty list rather
                // than an error.
                return await _context.StocktakeReplacedCounts.AsNoTracking()
                    .Where(r => r.InventoryAuditId == auditId)
                    .OrderBy(r => r.ReplacedAt).ThenBy(r => r.Id).ToListAsync();
            }
            catch (Exception) { return new List<StocktakeReplacedCount>(); }
        }

        /// <summary>هل صار الرصيد مختلفاً عمّا عُدَّ (نفس معيار الحفظ الذكي: 0,0005)؟</summary>
        public static bool StockMovedSinceCount(double live, double? stockAtCount, double currentQuantity)
            => Math.Abs(live - StocktakeRules.CountSnapshot(stockAtCount, currentQuantity)) > 0.0005;

        /// <summary>
        /// Each audit log entry and each event sits in its own try block. A failure in one never
        /// stops the later ones, and never undoes the stock change that was already applied.
        /// </summary>
        private void AfterInstantApply(CountWrite w, double stored, string productName, string barcode,
            double stockBefore, double delta, double newStock, StocktakeReplacedCount? replaced)
        {
            try
            {
                AuditService.Log("AuditItemSave", "InventoryAuditItem", w.ProductId, productName,
                    new { w.AuditId, Counted = stored, Adding = w.AddToExisting ? (double?)w.Quantity : null,
                        By = w.CounterName, Src = w.CounterSource, Via = w.Method });
                // A stock entry is written only when the stock really moved. The 1e-9 threshold
                // skips saves where the new count equals the previous stock.
                if (Math.Abs(delta) > 1e-9)
                    AuditService.Log("AuditApply", "InventoryAuditItem", w.ProductId, productName,
                        new { w.AuditId, Op = "فوري — " + w.Method, Before = stockBefore, After = newStock, Delta = delta, By = w.CounterName });
                if (replaced != null)
                    AuditService.Log("AuditCountReplaced", "InventoryAuditItem", w.ProductId, productName,
                        new { w.AuditId, From = replaced.ActualQuantity, FromBy = replaced.CountedByName, To = stored, To2 = w.CounterName });
            }
            catch { /* لا يُفشل التطبيق لسجّل */ }
            // This runs outside the logging try block, so quantity notifications are sent even
            // when logging threw.
            NotifyQuantityChange(w.ProductId, productName, stockBefore, newStock, w.GuardName);
            try { pos_app.Shared.Events.InventoryAuditEvents.RaiseItemsChanged(w.AuditId); } catch { }
            // جسر سطح المكتب: حرّر الواجهة صنفاً تغيّر رصيده (آخر عدد، تعديل يدوي، مزامنة Android…) يعرض رصيداً من كاشه القديم.
            try { pos_app.Shared.Events.InventoryEvents.RaiseProductQuantityChanged(w.ProductId); } catch { }
            // وكلّ نافذةٍ مفتوحةٍ تختار صنفاً بهذا الباركود تتبع الرصيد الجديد (عدّ فوري من المكتب أو من الهاتف).
            try { if (!string.IsNullOrWhiteSpace(barcode)) pos_app.Shared.Events.InventoryEvents.RaiseStockQuantityChanged(barcode, newStock); } catch { }
        }

        /// <summary>
        /// Each item is stamped with its CountedAt time, or its CreatedAt time if it was never
        /// counted. The merge check therefore also works for items that have no count time.
        /// </summary>
        public async Task<StocktakeMergeState> GetMergeStateAsync(int auditId,
            IReadOnlyCollection<InventoryAuditItem> items)
        {
            try
            {
                return await MergeStateCoreAsync(auditId,
                    items.Select(i => new CountedStamp(i.ProductId, i.CountedAt ?? i.CreatedAt))
                        .ToList());
            }
            catch (Exception)
            {
                // لا تُبقِ الكائنات في التتبّع ليُطلقها أيّ حفظٍ لاحق.
                try { _context.ChangeTracker.Clear(); } catch { }
                return StocktakeMergeState.Empty;
            }
        }

        private async Task<StocktakeMergeState> MergeStateCoreAsync(int auditId, List<CountedStamp> items)
        {
            // With no items there is no earliest stamp, and calling Min on an empty list would
            // throw. Returning early avoids that.
            if (items.Count == 0) return StocktakeMergeState.Empty;
            // كل عملية مزج منذ أقدم عدّ في الجرد تُفحص: المزج يجوز من خارج الجرد أصلاً
            // (حوسبة المدير أو الفاتورة)، فمع الفلترة على الجرد وحده تفوتنا عمليّات كاملة.
            var since = items.Min(i => i.At);
            var merged = await GetMergedSinceAsync(since);
            if (merged.Count == 0) return StocktakeMergeState.Empty;
            // Merges into a host are reported only while the audit still has the status value
            // checked here. AbsorbedBy below is filled whatever the status.
            var stillMember = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(_context.InventoryAudits)
                .AnyAsync(a => a.Id == auditId && a.Status == "مفتوح");
            var result = new StocktakeMergeState();
            var byProduct = items.ToLookup(i => i.ProductId);
            foreach (var m in merged)
            {
                if (stillMember)
                {
                    // One entry is added for every stamp of the host that is older than the merge.
                    // For example, a host counted at 09:00 and merged into at 11:00 gets an entry,
                    // while a count at 11:30 is skipped.
                    foreach (var it in byProduct[m.HostId])
                    {
                        if (it.At >= m.MergedAt) continue;   // عدٌّ بعد المزج: لا مزج «بعده»
                        if (!result.MergedIntoHost.TryGetValue(m.HostId, out var list))
                            result.MergedIntoHost[m.HostId] = list = new List<MergedInAfterCount>();
                        list.Add(new MergedInAfterCount(m.AbsorbedId, m.AbsorbedName,
                            m.AbsorbedBarcode, m.MergedAt));
                    }
                }
                // This marks a counted product that was later absorbed. For that product, the map
                // holds the host that now owns it.
                if (byProduct[m.AbsorbedId].Any())   // الصنف الممزوج معدودٌ في الجرد
                    result.AbsorbedBy[m.AbsorbedId] = (m.HostId, m.HostName);
            }
            foreach (var list in result.MergedIntoHost.Values)
                list.Sort((a, x) => x.MergedAt.CompareTo(a.MergedAt));
            return result;
        }

        /// <summary>عمليّات مزج الأصناف بعد لحظة العدّ — لنطق صنفٍ معدود بلا وحدته المدمجة (التعداد سطراً سطراً).</summary>
        public async Task<IReadOnlyList<MergedInAfterCount>> GetMergedInAfterCountAsync(
            int auditId, int productId, DateTime? countedAt)
        {
            // With no count time there is nothing to compare against, so the result is empty.
            if (countedAt == null) return Array.Empty<MergedInAfterCount>();
            try
            {
                // The strict "greater than" test drops any merge stamped exactly at the count
                // time, even if the query since that time returned it.
                return (await GetMergedSinceAsync(countedAt.Value))
                    .Where(m => m.HostId == productId && m.MergedAt > countedAt.Value)
                    .OrderByDescending(m => m.MergedAt)
                    .Select(m => new MergedInAfterCount(m.AbsorbedId, m.AbsorbedName,
                        m.AbsorbedBarcode, m.MergedAt))
                    .ToList();
            }
            catch (Exception) { return Array.Empty<MergedInAfterCount>(); }
        }

        private Task<Dictionary<string, (int Id, string Name)>> LiveOwnersOfAsync(List<string> codes)
            => MergedHeirs.LiveOwnersAsync(_context, codes);

        public async Task<(StocktakeDevice device, string message)> PairPhoneAsync(
            int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip)
        {
            // This overload always pairs as a normal phone, with no force option and no activity
            // check, and it discards the reason code.
            var r = await PairPhoneAsync(auditId, name, tokenHash, deviceLabel, userAgent, ip, false, null);
            return (r.device, r.message);
        }

        public Task<(StocktakeDevice device, string message, string reason)> PairPhoneAsync(
            int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip,
            bool force, Func<int, bool>? isActiveNow)
            => PairPhoneAsync(auditId, name, tokenHash, deviceLabel, userAgent, ip, force, isActiveNow, false);

        public async Task<(StocktakeDevice device, string message, string reason)> PairPhoneAsync(
            int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip,
            bool force, Func<int, bool>? isActiveNow, bool supervisor)
        {
            // تسلسل الاقتران مع كل عمليات الكتابة على الجرد.
            await StocktakeWriteGate.WaitAsync();
            // The gate is released in finally, so a failed pairing never blocks later audit
            // writes.
            try { return await PairPhoneCoreAsync(auditId, name, tokenHash, deviceLabel, userAgent, ip, force, isActiveNow, supervisor); }
            finally { StocktakeWriteGate.Release(); }
        }

        /// <summary>
        /// Phones are listed most recent first, by last-seen time. A phone that was never seen is
        /// placed by its pairing time.
        /// </summary>
        public Task<List<StocktakeDevice>> GetPhonesAsync(int auditId)
            => _context.StocktakeDevices.AsNoTracking()
                .Where(d => d.InventoryAuditId == auditId)
                .OrderByDescending(d => d.LastSeenAt ?? d.PairedAt).ToListAsync();

        /// <summary>
        /// Counts made by this phone count as "same counter" only when the source is the phone
        /// source and the counter id equals this device's id.
        /// </summary>
        public Task<PhoneLookupResult> LookupForPhoneAsync(int auditId, int deviceId, string barcode)
            => LookupAsync(auditId, barcode, (source, countedById, _) => IsSamePhone(source, countedById, deviceId));

        public Task<PhoneLookupResult> LookupForDesktopAsync(int auditId, string barcode)
            => LookupAsync(auditId, barcode, (source, countedById, countedByName) => IsSameCounter(source, countedById, countedByName));

        /// <summary>
        /// The source is compared ordinally. A null countedById never matches, so desktop counts
        /// never look like this phone's counts.
        /// </summary>
        private static bool IsSamePhone(string? source, int? countedById, int deviceId)
            => string.Equals(source, SourcePhone, StringComparison.Ordinal) && countedById == deviceId;

        /// <summary>توأم UPC-A/EAN-13: 12 رقماً ↔ 13 رقماً تبدأ بصفر.</summary>
        internal static string? UpcEanTwin(string? code)
        {
            // Any non-digit character means there is no twin. For example, "12A" gives null.
            if (string.IsNullOrEmpty(code) || !code.All(char.IsDigit)) return null;
            // A 12-digit code such as 123456789012 becomes 0123456789012. A 13-digit code starting
            // with '0' loses that zero. Any other length gives null.
            if (code.Length == 12) return "0" + code;
            if (code.Length == 13 && code[0] == '0') return code.Substring(1);
            return null;
        }

        private static string? Trim(string? s, int max)
        {
            // Blank input gives null rather than an empty string.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // The value is cut after trimming. For example, "  abcdef " with max 3 gives "abc".
            return s.Length > max ? s.Substring(0, max) : s;
        }

        private static PhoneCountResult Conflict(InventoryAuditItem other, int deviceId, bool stale)
        {
            // The conflict reports the other count's quantity as both OtherQuantity and
            // StoredQuantity. The message names either this phone or the other counter, and adds a
            // marker when the count is stale.
            var name = CounterDisplayName(other.CountedByName);
            var mine = IsSamePhone(other.CountedBySource, other.CountedById, deviceId);
            return new PhoneCountResult
            {
                Conflict = true, Stale = stale, CountedByName = name, CountedByMe = mine,
                OtherQuantity = other.ActualQuantity, OtherAt = other.CountedAt,
                StoredQuantity = other.ActualQuantity,
                Message = (mine ? "عددتَه أنت" : "عدّه " + name) + ": " + StocktakeRules.Qty(other.ActualQuantity)
                    + (stale ? " (تغيّر منذ رأيته)" : string.Empty) + " — هل تريد المتابعة؟"
            };
        }

        private async Task<int?> ResolveListQueryAsync(string query)
        {
            // Queries that don't look like a barcode give null. The caller then treats the text as
            // something other than a product code.
            if (!PhoneCountedListRules.LooksLikeBarcode(query)) return null;
            var code = query.Trim();
            var match = await BarcodeResolver.ResolveAnyAsync(_context, code, true);
            if (match == null)
            {
                // The UPC/EAN twin is tried only when the code as typed matched nothing.
                var twin = UpcEanTwin(code);
                if (twin != null) match = await BarcodeResolver.ResolveAnyAsync(_context, twin, true);
            }
            return match?.Product.Id;
        }

        private IQueryable<int> CountedProductIds(int auditId)
            => _context.InventoryAuditItems.Where(i => i.InventoryAuditId == auditId).Select(i => i.ProductId);

        private IQueryable<Product> RemainingQuery(int auditId)
        {
            var counted = CountedProductIds(auditId);
            // The counted-ids subquery stays an IQueryable, so the NOT IN test is translated into
            // the same database query. Inactive products never count as remaining.
            return _context.Products.AsNoTracking().Where(p => p.IsActive && !counted.Contains(p.Id));
        }

        public async Task<StocktakeProgress> GetProgressAsync(int auditId)
        {
            // The counted figure is the number of item rows in the audit. The remaining figure
            // comes from a second, separate query.
            var counted = await _context.InventoryAuditItems.AsNoTracking().CountAsync(i => i.InventoryAuditId == auditId);
            var remaining = await RemainingQuery(auditId).CountAsync();
            return new StocktakeProgress(counted, remaining);
        }

        public Task<List<RemainingProduct>> GetRemainingProductsAsync(int auditId)
            => RemainingQuery(auditId).OrderBy(p => p.Name).ThenBy(p => p.Id)
                .Select(p => new RemainingProduct(p.Id, p.Barcode ?? string.Empty, p.Name ?? string.Empty,
                    p.CategoryId, p.Quantity, p.PurchasePrice))
                .ToListAsync();
    }
}
