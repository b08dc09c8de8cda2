/*
 * The stocktake writes the other parts call: pairing a phone to an audit (refusing a name another
 * active phone holds unless forced), touching, revoking and promoting phones, a phone's count
 * routed through the same single count write the desktop uses, renaming and opening or closing an
 * audit, and applying a counted line (or all of an audit's unapplied lines) to the stock. The two
 * small write steps of the count path live here too: adding a delta to a product's stock, and
 * rewriting an existing count before its stock delta is applied.
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public partial class InventoryAuditService : IInventoryAuditService
    {
        /// <summary>Pairs a phone: the audit must be open, and a name held by another phone that is
        /// active right now is refused unless forced (the old phone is then revoked).</summary>
        private async Task<(StocktakeDevice device, string message, string reason)> PairPhoneCoreAsync(
            int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip,
            bool force, Func<int, bool>? isActiveNow, bool supervisor)
        {
            // Only the status column is read. A null result is treated as no audit with this id.
            // The third tuple value ("gone", "closed", "nameTaken") is the short reason code
            // returned alongside the message.
            var status = await _context.InventoryAudits.AsNoTracking().Where(a => a.Id == auditId)
                .Select(a => a.Status).FirstOrDefaultAsync();
            if (status == null) return (null, "جلسة الجرد غير موجودة — امسح الرمز الظاهر على شاشة الكمبيوتر الآن", "gone");
            if (status != InventoryAudit.StatusOpen) return (null, "جلسة الجرد مغلقة — لا تعديل منها", "closed");

            var now = DateTime.Now;
            // This collects the same audit's non-revoked phones with exactly this name, as the
            // database compares it. They are tracked so the revoking below is saved together with
            // the new device.
            var sameName = await _context.StocktakeDevices
                .Where(d => d.InventoryAuditId == auditId && !d.IsRevoked && d.Name == name)
                .ToListAsync();
            // Whether a phone is active comes from the caller's isActiveNow. When that callback is
            // null, no phone counts as active and the name is never refused.
            var active = sameName.Where(d => isActiveNow?.Invoke(d.Id) == true).ToList();
            if (active.Count > 0 && !force)
                return (null, $"الاسم «{name}» مستعملٌ الآن على هاتفٍ آخر في هذا الجرد — اختر اسماً آخر أو تابع باسمك على هذا الهاتف", "nameTaken");
            // The phones this one replaces under the same name stop counting.
            foreach (var old in sameName)
            {
                old.IsRevoked = true;
                old.RevokedAt = now;
            }

            var device = new StocktakeDevice
            {
                InventoryAuditId = auditId,
                Name = name,
                TokenHash = tokenHash,
                DeviceLabel = deviceLabel,
                UserAgent = userAgent,
                IpAddress = ip,
                PairedAt = now,
                LastSeenAt = now,
                IsSupervisor = supervisor,
            };
            _context.StocktakeDevices.Add(device);
            // One save writes the revocations and the new device, and fills in device.Id. Clearing
            // the tracker detaches everything, but the returned device keeps its values.
            await _context.SaveChangesAsync();
            _context.ChangeTracker.Clear();
            return (device, string.Empty, string.Empty);
        }

        /// <summary>
        /// An unknown id updates nothing and raises no error.
        /// </summary>
        public async Task TouchPhoneAsync(int deviceId)
        {
            var now = DateTime.Now;
            await _context.StocktakeDevices.Where(d => d.Id == deviceId)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.LastSeenAt, now));
        }

        public async Task<(bool Success, string Message)> SetPhoneRevokedAsync(int deviceId, bool revoked)
        {
            // Revoking stamps RevokedAt with the current time; restoring clears it back to null.
            DateTime? at = revoked ? DateTime.Now : null;
            var n = await _context.StocktakeDevices.Where(d => d.Id == deviceId)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.IsRevoked, revoked).SetProperty(d => d.RevokedAt, at));
            return n == 0
                ? (false, "الهاتف غير موجود")
                : (true, revoked ? "أُوقف الهاتف — لا يحفظ عدّاً بعد الآن" : "أُعيد الهاتف إلى الجرد");
        }

        public async Task<(bool success, string message)> SetPhoneSupervisorAsync(int deviceId, bool supervisor)
        {
            // Revoked phones are excluded from the filter. A revoked phone and a missing phone
            // therefore return the same failure.
            var n = await _context.StocktakeDevices.Where(d => d.Id == deviceId && !d.IsRevoked)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.IsSupervisor, supervisor));
            return n == 0
                ? (false, "الهاتف غير موجود أو موقوف")
                : (true, supervisor ? "صار الهاتف مراجِعاً" : "سُحب دور المراجعة من الهاتف");
        }

        /// <summary>A phone's count: the same single write as the desktop, named after the phone.</summary>
        public async Task<PhoneCountResult> SaveCountFromPhoneAsync(PhoneCountRequest request)
        {
            // A blank device name falls back to a fixed label. Any other name is trimmed and used
            // both as the counter's name and as the note's name argument.
            var name = string.IsNullOrWhiteSpace(request.DeviceName) ? "هاتف" : request.DeviceName.Trim();
            // The two flags come from the request. The first is set by Replace or AddToExisting.
            // The second is set by AddToExisting, or by Replace when a SeenQuantity was sent. For
            // example, Replace with no SeenQuantity gives true and false. The note text prefers
            // add, then replace, then the plain phone label.
            var write = new CountWrite(
                request.AuditId,
                request.ProductId,
                request.Quantity,
                request.Uuid,
                name,
                request.DeviceId,
                SourcePhone,
                request.Replace || request.AddToExisting,
                request.AddToExisting || (request.Replace && request.SeenQuantity.HasValue),
                request.SeenQuantity,
                request.SeenName,
                true,
                request.AddToExisting ? "الهاتف — إضافة" : request.Replace ? "الهاتف — استبدال" : "الهاتف",
                name,
                request.SeenStock,
                request.AddToExisting);

            // Saved raises CountsSaved by 1. AlreadySaved adds 0 but still refreshes LastSeenAt.
            // Other outcomes leave the device row untouched.
            var outcome = await SaveOneCountAsync(write);
            if (outcome.Kind is CountKind.Saved or CountKind.AlreadySaved)
                await _context.StocktakeDevices.Where(d => d.Id == request.DeviceId)
                    .ExecuteUpdateAsync(s => s.SetProperty(d => d.CountsSaved, d => d.CountsSaved + (outcome.Kind == CountKind.Saved ? 1 : 0))
                                              .SetProperty(d => d.LastSeenAt, DateTime.Now));
            // NeedsConfirm and Stale share one shape and differ only in their flags.
            // StoredQuantity falls back to 0 when there is no existing line. SessionClosed, Gone
            // and NotFound are marked permanent. Any other outcome asks for a retry only when the
            // connection was lost.
            return outcome.Kind switch
            {
                CountKind.Saved => new PhoneCountResult
                {
                    Success = true, StoredQuantity = outcome.Stored, NewStock = outcome.NewStock,
                    Replaced = outcome.Replaced != null, ReplacedName = outcome.Replaced?.CountedByName,
                    ReplacedQuantity = outcome.Replaced?.ActualQuantity,
                    AddedQuantity = request.AddToExisting ? request.Quantity : null,
                    Message = outcome.Message,
                },
                CountKind.AlreadySaved => new PhoneCountResult
                {
                    Success = true, AlreadySaved = true, StoredQuantity = outcome.Stored, Message = outcome.Message,
                },
                CountKind.NeedsConfirm or CountKind.Stale => new PhoneCountResult
                {
                    Conflict = outcome.Kind == CountKind.NeedsConfirm,
                    Stale = outcome.Kind == CountKind.Stale,
                    StoredQuantity = outcome.Existing?.ActualQuantity ?? 0,
                    OtherQuantity = outcome.Existing?.ActualQuantity,
                    OtherAt = outcome.Existing?.CountedAt,
                    CountedByName = outcome.Existing?.CountedByName,
                    CountedByMe = outcome.Existing != null && IsSamePhone(outcome.Existing.CountedBySource, outcome.Existing.CountedById, request.DeviceId),
                    Message = outcome.Message,
                },
                CountKind.SessionClosed => new PhoneCountResult { SessionClosed = true, Permanent = true, Message = outcome.Message },
                CountKind.Retry => new PhoneCountResult { Retry = true, Message = outcome.Message },
                CountKind.Gone or CountKind.NotFound => new PhoneCountResult { Permanent = true, Message = outcome.Message },
                _ => new PhoneCountResult { Retry = outcome.ConnectionLost, Message = outcome.Message },
            };
        }

        public async Task<(bool success, string message)> UpdateAuditAsync(int auditId, string auditName, DateTime auditDate)
        {
            // The name is trimmed, and a null or blank name is refused. The duplicate check
            // compares the trimmed name against every other audit.
            var name = (auditName ?? string.Empty).Trim();
            if (name.Length == 0) return (false, "اكتب اسم الجرد");
            try
            {
                var audit = await _context.InventoryAudits.FirstOrDefaultAsync(a => a.Id == auditId);
                if (audit == null) return (false, "الجرد غير موجود");
                if (await _context.InventoryAudits.AnyAsync(a => a.Id != auditId && a.AuditName == name))
                    return (false, "يوجد جرد آخر بنفس الاسم");
                audit.AuditName = name;
                audit.AuditDate = auditDate;
                audit.UpdatedAt = DateTime.Now;
                await _context.SaveChangesAsync();
                return (true, "تم تعديل الجرد");
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops the half-edited audit, so a later SaveChangesAsync on
                // this context does not write it.
                try { _context.ChangeTracker.Clear(); } catch { }
                return (false, DescribeApplyFailure(ex, "تعديل الجرد"));
            }
        }

        public async Task<(bool success, string message)> SetAuditStatusAsync(int auditId, bool open)
        {
            var status = open ? InventoryAudit.StatusOpen : InventoryAudit.StatusClosed;
            var now = DateTime.Now;
            // The previous status is not checked. Reopening an open audit still succeeds and bumps
            // UpdatedAt. Zero rows only means the id is unknown.
            var n = await _context.InventoryAudits.Where(a => a.Id == auditId)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.Status, status).SetProperty(a => a.UpdatedAt, now));
            return n == 0 ? (false, "الجرد غير موجود") : (true, open ? "فُتح الجرد" : "أُغلق الجرد");
        }

        /// <summary>Makes a counted line the product's stock: the stock becomes the counted
        /// quantity, the line is marked applied, and the product's history records it.</summary>
        public async Task<(bool success, string message)> ApplyAuditToInventoryAsync(int auditItemId, string? method = null)
        {
            // On a timeout, the method returns before the try, so the finally block only releases
            // a gate that was actually acquired.
            if (!await StocktakeWriteGate.WaitAsync(GateWait))
                return (false, "الخادم مشغول — أعد المحاولة بعد لحظة");
            try
            {
                // Early returns inside the try dispose the transaction without committing, which
                // rolls it back.
                await using var tx = await _context.Database.BeginTransactionAsync();
                var item = await _context.InventoryAuditItems.FirstOrDefaultAsync(i => i.Id == auditItemId);
                if (item == null) return (false, "بند الجرد غير موجود — أعد فتح الجرد");
                // Already-applied lines report success without writing, so applying again changes
                // nothing.
                if (item.IsApplied) return (true, "مطابَقٌ من قبل");
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == item.ProductId && p.IsActive);
                if (product == null) return (false, StocktakeRules.GoneFromInventoryText(item.ProductName));

                var now = DateTime.Now;
                var before = product.Quantity;
                // The stock is set to the counted quantity, not moved by a delta. With stock 12
                // and a count of 9, the stock becomes 9, and history records 12 as the old
                // quantity and 9 as the new.
                product.Quantity = item.ActualQuantity;
                product.UpdatedAt = now;
                item.IsApplied = true;
                // StockAtCount is filled only when it is empty, so a stock figure recorded at
                // count time is kept.
                item.StockAtCount ??= before;
                _context.ProductHistory.Add(new ProductHistory
                {
                    ProductId = product.Id, ProductBarcode = product.Barcode, ProductName = product.Name,
                    Action = "جرد",
                    OldData = System.Text.Json.JsonSerializer.Serialize(new { Quantity = before }),
                    NewData = System.Text.Json.JsonSerializer.Serialize(new { product.Quantity, Method = method ?? "يدوي", AuditItem = item.Id }),
                    CreatedAt = now,
                });
                await _context.SaveChangesAsync();
                await tx.CommitAsync();
                _context.ChangeTracker.Clear();
                return (true, "طُوبق — صار رصيد «" + product.Name + "» " + StocktakeRules.Qty(product.Quantity));
            }
            catch (Exception ex)
            {
                // The finally block below still releases the gate on this path.
                try { _context.ChangeTracker.Clear(); } catch { }
                return (false, DescribeApplyFailure(ex, "المطابقة"));
            }
            finally { StocktakeWriteGate.Release(); }
        }

        /// <summary>Applies every unapplied line of an audit, or only the given lines; returns how
        /// many failed.</summary>
        public async Task<(bool success, string message, int failedCount)> ApplyAllAuditsAsync(int auditId, IReadOnlyList<int>? onlyItemIds = null)
        {
            // Only this audit's unapplied lines are read. Ids in onlyItemIds that are already
            // applied or belong to another audit just drop out. An empty list yields nothing to
            // apply.
            var query = _context.InventoryAuditItems.AsNoTracking()
                .Where(i => i.InventoryAuditId == auditId && !i.IsApplied);
            if (onlyItemIds != null)
            {
                var wanted = onlyItemIds.ToList();
                query = query.Where(i => wanted.Contains(i.Id));
            }
            // Ordering by Id makes lines apply in a stable order.
            var ids = await query.OrderBy(i => i.Id).Select(i => i.Id).ToListAsync();
            if (ids.Count == 0) return (true, "لا بنود تنتظر المطابقة", 0);

            int applied = 0, failed = 0;
            string? lastError = null;
            // Each line takes the gate and its own transaction, so one failure does not undo the
            // others. Only the last error is shown. With 3 lines applied and 2 failed the result
            // is (true, …, 2); with 0 applied and 2 failed it is (false, …, 2).
            foreach (var id in ids)
            {
                var (ok, msg) = await ApplyAuditToInventoryAsync(id, "مطابقة الكل");
                if (ok) applied++;
                else { failed++; lastError = msg; }
            }
            return failed == 0
                ? (true, $"طُوبق {applied} بنداً", 0)
                : (applied > 0, $"طُوبق {applied} بنداً وتعذّر {failed}" + (lastError != null ? "\n" + lastError : string.Empty), failed);
        }

        /// <summary>Adds a delta to a live product's stock inside the caller's transaction; false
        /// when the product is gone.</summary>
        private async Task<bool> AddToStockAsync(int productId, double delta, DateTime now)
        {
            // Missing or inactive products match no row and give false. The increment runs in the
            // database.
            var n = await _context.Products.Where(p => p.Id == productId && p.IsActive)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Quantity, p => p.Quantity + delta)
                                          .SetProperty(p => p.UpdatedAt, now));
            return n > 0;
        }

        /// <summary>Rewrites an existing count (only if nobody changed it since it was read), then
        /// moves the stock by the delta.</summary>
        private async Task<RewriteOutcome> RewriteAndApplyInTxAsync(InventoryAuditItem existing, double actual, double baseline,
            double delta, string counterName, int? counterId, string counterSource, string? uuid, DateTime now)
        {
            // The difference is the count-time quantity minus the counted one. A count-time
            // quantity of 10 and a count of 8 give 2, and each price difference is 2 times that
            // line's price.
            var countTime = StocktakeRules.CountTimeQuantity(baseline);
            var difference = countTime - actual;
            var oldActual = existing.ActualQuantity;
            var oldAt = existing.CountedAt;
            // The filter repeats the ActualQuantity and CountedAt that were read earlier. If
            // another write changed either one, zero rows match, the result is Changed, and the
            // stock is not touched.
            var n = await _context.InventoryAuditItems
                .Where(i => i.Id == existing.Id && i.ActualQuantity == oldActual && i.CountedAt == oldAt)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(i => i.ActualQuantity, actual)
                    .SetProperty(i => i.StockAtCount, (double?)baseline)
                    .SetProperty(i => i.CurrentQuantity, countTime)
                    .SetProperty(i => i.QuantityDifference, difference)
                    .SetProperty(i => i.PurchasePriceDifference, i => (decimal)difference * i.CurrentPurchasePrice)
                    .SetProperty(i => i.SalePriceDifference, i => (decimal)difference * i.CurrentSalePrice)
                    .SetProperty(i => i.IsApplied, true)
                    .SetProperty(i => i.CountedByName, counterName)
                    .SetProperty(i => i.CountedById, counterId)
                    .SetProperty(i => i.CountedBySource, counterSource)
                    .SetProperty(i => i.CountedAt, (DateTime?)now)
                    .SetProperty(i => i.Uuid, uuid));
            if (n == 0) return RewriteOutcome.Changed;
            // A delta within 1e-9 of zero skips the stock write. On Gone, the line is already
            // rewritten, and only the caller's transaction undoes it.
            if (Math.Abs(delta) > 1e-09 && !await AddToStockAsync(existing.ProductId, delta, now))
                return RewriteOutcome.Gone;
            return RewriteOutcome.Ok;
        }

        /// <summary>This audit's count of the product, as the lookup shows it; null when uncounted.</summary>
        private Task<LookupCount?> ReadLookupCountAsync(int auditId, int productId)
            => _context.InventoryAuditItems.AsNoTracking()
                .Where(i => i.InventoryAuditId == auditId && i.ProductId == productId)
                .Select(i => new LookupCount(i.ActualQuantity, i.CountedByName, i.CountedById, i.CountedBySource,
                    i.CountedAt, i.IsApplied, i.StockAtCount, i.CurrentQuantity))
                .FirstOrDefaultAsync();

        /// <summary>The product's live stock (0 when it is gone).</summary>
        private Task<double> ReadLookupStockAsync(int productId)
            => _context.Products.AsNoTracking().Where(p => p.Id == productId)
                .Select(p => p.Quantity).FirstOrDefaultAsync();

        /// <summary>After a product's card price changed, its count line in the audit takes the
        /// card's purchase and/or sale price, and the line's value differences follow.</summary>
        private async Task<AuditRepriceResult> RepriceCountCoreAsync(int auditId, int productId, bool purchase, bool sale)
        {
            try
            {
                var item = await _context.InventoryAuditItems
                    .FirstOrDefaultAsync(i => i.InventoryAuditId == auditId && i.ProductId == productId);
                // A product with no count line in this audit gives an empty result, not an error.
                if (item == null) return new AuditRepriceResult();
                var product = await _context.Products.AsNoTracking().Where(p => p.Id == productId)
                    .Select(p => new { p.PurchasePrice, p.SalePrice }).FirstOrDefaultAsync();
                if (product == null) return new AuditRepriceResult { Error = StocktakeRules.GoneFromInventoryText(item.ProductName) };

                var oldPurchase = item.CurrentPurchasePrice;
                var oldValue = item.PurchasePriceDifference;
                // Only the flagged prices are copied from the card, but both differences are
                // recomputed. A QuantityDifference of -2 with a purchase price of 5 gives -10.
                if (purchase) item.CurrentPurchasePrice = product.PurchasePrice;
                if (sale) item.CurrentSalePrice = product.SalePrice;
                item.PurchasePriceDifference = (decimal)item.QuantityDifference * item.CurrentPurchasePrice;
                item.SalePriceDifference = (decimal)item.QuantityDifference * item.CurrentSalePrice;
                // This is captured before the save. Assigning a value equal to the stored one
                // leaves the entity unmodified in EF's change tracker, so Changed is false when
                // the card prices already matched.
                var changed = _context.ChangeTracker.HasChanges();
                await _context.SaveChangesAsync();
                _context.ChangeTracker.Clear();
                // The detached item still holds the values just saved, so the new price and value
                // are read from it.
                return new AuditRepriceResult
                {
                    Changed = changed,
                    OldPurchasePrice = oldPurchase,
                    NewPurchasePrice = item.CurrentPurchasePrice,
                    OldValue = oldValue,
                    NewValue = item.PurchasePriceDifference,
                };
            }
            catch (Exception ex)
            {
                try { _context.ChangeTracker.Clear(); } catch { }
                // The failure text names the repricing action.
                return new AuditRepriceResult { Error = DescribeApplyFailure(ex, "إعادة التسعير") };
            }
        }
    }
}
