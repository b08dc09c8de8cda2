/*
 * Deletes a saved document and lists deleted ones. A delete reads the document into a
 * DeletedDocumentSnapshot (header, lines, party ledger rows, the stock each line moved, purchase
 * costs to put back, sold cards), lets DocumentDeleteRules word and price it, and shows that plan
 * first. The delete itself rebuilds the plan inside a transaction and refuses when its signature
 * differs from the confirmed one. It then reverses what the document did: stock goes back, a
 * purchase's cost returns to the previous purchase's, cards return to the shelf, the party's
 * ledger rows go and its balance moves back, the drawer gets a "Delete" row, and the document is
 * archived in DeletedDocuments with its snapshot before its own rows are removed. The edit service
 * reads documents through LoadForEditAsync, ResolveForEditAsync and LockForEditAsync here.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// Works on the one AppDbContext it is given. Preview and delete both clear the change tracker
    /// when they finish, so the next call reads fresh rows. Both go through BuildPlanAsync, so the
    /// signature the user confirmed in the preview is computed the same way again inside the delete
    /// transaction.
    /// </summary>
    public sealed class DocumentDeleteService : IDocumentDeleteService
    {
        /// <summary>
        /// Shared by reads, locks and writes. DeleteAsync opens its transaction on this context, so
        /// every read BuildPlanAsync makes during a delete runs inside that transaction.
        /// </summary>
        private readonly AppDbContext _context;

        /// <summary>
        /// Holds no other state: permission, the negative-stock setting and the clock are read on
        /// each call.
        /// </summary>
        public DocumentDeleteService(AppDbContext context)
        {
            _context = context;
        }

        /// <summary>Whether the shop lets stock go below zero (the sales setting), read now.</summary>
        public static bool AllowNegativeStockNow => SettingsService.Load().Sales.AllowNegativeStock;

        /// <summary>Endings a ledger row adds to its document's number for one payment part.</summary>
        private static readonly string[] PartSuffixes = ["-نقدي", "-آجل", "-خدمات"];

        /// <summary>The document number a row's number belongs to: "S-202501-00012-نقدي" gives
        /// "S-202501-00012". Numbers without a part ending come back unchanged.</summary>
        public static string StripPart(string number)
        {
            // A null number comes back as an empty string, and an empty one as itself.
            if (string.IsNullOrEmpty(number)) return number ?? string.Empty;
            // At most one ending is removed: the first in PartSuffixes that matches, compared
            // ordinally, so the letters must match exactly. A number ending in two part endings
            // keeps the inner one.
            foreach (var suffix in PartSuffixes)
                if (number.EndsWith(suffix, StringComparison.Ordinal))
                    return number[..^suffix.Length];
            return number;
        }

        private static readonly JsonSerializerOptions SnapshotJson = new()
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// When tests set NowForTest, every row stamped during one delete uses that clock: product
        /// history, updated-at, the drawer row and the archive.
        /// </summary>
        internal static Func<DateTime>? NowForTest { get; set; }
        private static DateTime Now => NowForTest?.Invoke() ?? DateTime.Now;

        /// <summary>The stored kind a target names.</summary>
        internal static string KindOf(DeleteTargetKind kind) => kind switch
        {
            DeleteTargetKind.Damage => "DamagedGoods",
            _ => kind.ToString(),
        };

        /// <summary>
        /// Read-only: it runs outside any transaction, builds the plan from the rows as they are
        /// now, and changes nothing. Permission is checked before any database read.
        /// </summary>
        public async Task<DocumentDeleteResult> PreviewAsync(DeleteTarget target)
        {
            if (!DocumentDeleteRules.CurrentUserMayDelete)
                return new DocumentDeleteResult(false, DocumentDeleteRules.DeniedMessage);
            try
            {
                var plan = await BuildPlanAsync(target);
                // A null plan means the document no longer exists. An existing document comes back
                // with its plan even when it is blocked, so the dialog can show both.
                if (plan == null) return new DocumentDeleteResult(false, DocumentDeleteRules.GoneMessage);
                return new DocumentDeleteResult(plan.CanDelete, plan.BlockingError ?? string.Empty, plan);
            }
            finally { _context.ChangeTracker.Clear(); }
        }

        /// <summary>
        /// Steps run in this order: check permission, lock the row, rebuild the plan, compare
        /// signatures, check blocking, apply, save, commit. Any return before the commit leaves the
        /// transaction uncommitted, and disposing it rolls everything back.
        /// </summary>
        public async Task<DocumentDeleteResult> DeleteAsync(DeleteTarget target, string expectedSignature, DrawerChoice? drawer = null)
        {
            if (!DocumentDeleteRules.CurrentUserMayDelete)
                return new DocumentDeleteResult(false, DocumentDeleteRules.DeniedMessage);
            // plan stays null if the failure comes before it is built. The failure result then
            // carries no plan.
            DocumentDeletePlan? plan = null;
            var committed = false;
            // Opened before the lock, so the lock taken by the touching update holds until commit
            // or rollback. A second delete or edit of the same document has to wait.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Zero rows touched means the document is gone, and no plan is built.
                if (await LockAsync(target) == 0)
                    return new DocumentDeleteResult(false, DocumentDeleteRules.GoneMessage);
                // Rebuilt under the lock rather than reused from the preview, so stock, balances
                // and drawer figures are those at the moment of deletion.
                plan = await BuildPlanAsync(target);
                if (plan == null)
                    return new DocumentDeleteResult(false, DocumentDeleteRules.GoneMessage);
                // If anything the signature covers has changed since the preview, the user is told
                // the document changed and must confirm again. This includes stock, party balance,
                // drawer impact and the blocking message.
                if (!string.Equals(plan.Signature, expectedSignature, StringComparison.Ordinal))
                    return new DocumentDeleteResult(false, DocumentDeleteRules.ChangedMessage, plan);
                // A matching signature can still carry a blocking error, such as stock that would
                // go negative. It is refused here too.
                if (plan.BlockingError != null)
                    return new DocumentDeleteResult(false, plan.BlockingError, plan);

                // ApplyAsync only stages changes on the context, apart from its reads. They reach
                // the database together in the SaveChanges that follows, and become visible only
                // at the commit.
                await ApplyAsync(plan, drawer, Now);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                // Marks the point after which nothing may be reported as a failed delete or rolled
                // back.
                committed = true;
            }
            catch (Exception ex)
            {
                // A rollback or logging failure is swallowed so the user still gets the message.
                // It states that nothing changed and adds the innermost exception's text.
                if (!committed)
                {
                    try { await transaction.RollbackAsync(); } catch { }
                    try { AppLog.Error("Delete", "تعذّر حذف " + target.Kind + " " + target.Id, ex); } catch { }
                    return new DocumentDeleteResult(false,
                        "تعذّر الحذف — لم يتغيّر مستند ولا مخزون ولا رصيد.\n(التفاصيل: " + ex.GetBaseException().Message + ")", plan);
                }
            }
            finally { _context.ChangeTracker.Clear(); }

            // After the commit: the notices and screen events cannot undo the delete.
            try { DocumentDeleteNotifier.RaiseEvents(plan!); } catch { }
            // Runs on a background task that is not awaited, so a slow or failing notice cannot
            // delay or fail a delete that is already committed. RaiseEvents has already run
            // synchronously just before.
            _ = Task.Run(async () =>
            {
                try { await DocumentDeleteNotifier.NotifyAsync(plan!); } catch { }
            });
            // The success text uses the plan's title and the number read from the snapshot.
            return new DocumentDeleteResult(true, "تم حذف " + plan!.Title + " " + plan.Snapshot.Number, plan);
        }

        /// <summary>
        /// Archive rows for one party, newest deletion first. SaleStamp rows are dropped in
        /// ReadArchiveAsync.
        /// </summary>
        public Task<List<DeletedDocumentInfo>> GetDeletedForPartyAsync(string partyType, int partyId)
            => ReadArchiveAsync(_context.DeletedDocuments.Where(d => d.PartyType == partyType && d.PartyId == partyId));

        /// <summary>
        /// SaleStamp rows are left out of the query itself and again in ReadArchiveAsync.
        /// </summary>
        public Task<List<DeletedDocumentInfo>> GetDeletedInRangeAsync(DateTime? fromDate, DateTime? toDate)
        {
            var q = _context.DeletedDocuments.Where(d => d.DocumentType != "SaleStamp");
            if (fromDate.HasValue)
            {
                // The time part of fromDate is dropped, so the whole first day is included.
                var start = fromDate.Value.Date;
                q = q.Where(d => d.DocumentDate >= start);
            }
            if (toDate.HasValue)
            {
                // The end bound is exclusive at the next midnight. A toDate on day D keeps
                // everything dated on D, whatever its time.
                var end = toDate.Value.Date.AddDays(1);
                q = q.Where(d => d.DocumentDate < end);
            }
            return ReadArchiveAsync(q);
        }

        public async Task<List<DeletedDocumentInfo>> GetDeletedByIdsAsync(IReadOnlyCollection<int> archiveIds)
        {
            // A null or empty id list returns an empty list without querying. Duplicate ids are
            // collapsed before the query.
            if (archiveIds == null || archiveIds.Count == 0) return new List<DeletedDocumentInfo>();
            var ids = archiveIds.Distinct().ToList();
            return await ReadArchiveAsync(_context.DeletedDocuments.Where(d => ids.Contains(d.Id)));
        }

        /// <summary>
        /// All three archive readers end here. Rows are ordered by DeletedAt and then Id, both
        /// descending, so rows deleted at the same moment still come in a fixed order. SaleStamp
        /// rows are filtered out once more in memory.
        /// </summary>
        private static async Task<List<DeletedDocumentInfo>> ReadArchiveAsync(IQueryable<DeletedDocument> query)
        {
            var rows = await query.AsNoTracking().OrderByDescending(d => d.DeletedAt).ThenByDescending(d => d.Id).ToListAsync();
            // When the stored JSON is missing or unreadable, a snapshot is rebuilt from the
            // archive's own columns. It then has no lines, ledger rows or stock moves.
            return rows.Where(r => r.DocumentType != "SaleStamp").Select(r => new DeletedDocumentInfo
            {
                ArchiveId = r.Id,
                DocumentId = r.DocumentId,
                Kind = r.DocumentType,
                Number = r.DocumentNumber,
                DeletedAt = r.DeletedAt,
                DeletedByName = r.DeletedByName,
                Snapshot = ReadSnapshot(r.SnapshotJson) ?? new DeletedDocumentSnapshot
                {
                    Kind = r.DocumentType, Number = r.DocumentNumber, Id = r.DocumentId, Date = r.DocumentDate,
                    Total = r.TotalAmount, PaymentMethod = r.PaymentMethod, PartyType = r.PartyType,
                    PartyId = r.PartyId, PartyName = r.PartyName, PaymentReference = r.PaymentReference,
                },
            }).ToList();
        }

        private static DeletedDocumentSnapshot? ReadSnapshot(string? json)
        {
            // Blank JSON gives null. Only JsonException is caught, so other failures propagate.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<DeletedDocumentSnapshot>(json, SnapshotJson); }
            catch (JsonException) { return null; }
        }

        // ------------------------------------------------------------------
        // Reading for the edit service
        // ------------------------------------------------------------------

        /// <summary>The document (resolved to its owning document) and its snapshot; null when it is
        /// gone. The third item is a message when the document exists but cannot be read.</summary>
        internal async Task<(DeleteTarget Target, DeletedDocumentSnapshot Snapshot, string? Unreadable)?> LoadForEditAsync(DeleteTarget target)
        {
            // Resolving first means a ledger row written by a sale or purchase is loaded and
            // edited as that whole document.
            var resolved = await ResolveForEditAsync(target);
            if (resolved == null) return null;
            try
            {
                var snap = await SnapshotAsync(resolved);
                // Null here means the document disappeared between resolving and reading.
                if (snap == null) return null;
                return (resolved, snap, null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or InvalidCastException)
            {
                return (resolved, new DeletedDocumentSnapshot { Kind = KindOf(resolved.Kind), Id = resolved.Id },
                    "تعذّرت قراءة هذا المستند: " + ex.Message);
            }
        }

        /// <summary>A ledger row written by a sale, return, purchase or purchase return stands for
        /// that document; anything else stands for itself. Null when the row is gone.</summary>
        internal async Task<DeleteTarget?> ResolveForEditAsync(DeleteTarget target)
        {
            // Entries are the only kinds that can point at another document. Every other kind
            // stands for itself once it exists.
            switch (target.Kind)
            {
                case DeleteTargetKind.CustomerEntry:
                {
                    var row = await _context.CustomerTransactions.AsNoTracking().Where(t => t.Id == target.Id)
                        .Select(t => new { t.SaleId, t.ReturnId }).FirstOrDefaultAsync();
                    if (row == null) return null;
                    // SaleId is checked before ReturnId, so a row carrying both resolves to the
                    // sale.
                    if (row.SaleId is int sale) return new DeleteTarget(DeleteTargetKind.Sale, sale);
                    if (row.ReturnId is int ret) return new DeleteTarget(DeleteTargetKind.SaleReturn, ret);
                    // A standalone entry, such as a payment with neither link, is edited as
                    // itself.
                    return target;
                }
                case DeleteTargetKind.SupplierEntry:
                {
                    var row = await _context.SupplierTransactions.AsNoTracking().Where(t => t.Id == target.Id)
                        .Select(t => new { t.PurchaseId, t.PurchaseReturnId }).FirstOrDefaultAsync();
                    if (row == null) return null;
                    if (row.PurchaseId is int purchase) return new DeleteTarget(DeleteTargetKind.Purchase, purchase);
                    if (row.PurchaseReturnId is int ret) return new DeleteTarget(DeleteTargetKind.PurchaseReturn, ret);
                    return target;
                }
                default:
                    // Only an existence check, with no lock. The caller locks through
                    // LockForEditAsync inside its own transaction.
                    return await ExistsAsync(target) ? target : null;
            }
        }

        /// <summary>Touches the document's row inside the caller's transaction so a second writer
        /// waits; returns the rows touched (0 when the document is gone).</summary>
        internal Task<int> LockForEditAsync(DeleteTarget target) => LockAsync(target);

        /// <summary>
        /// Each arm sets Id to itself. The database still runs an UPDATE on the row, which holds
        /// its row lock until the surrounding transaction ends, and the affected count doubles as
        /// an existence test. The default arm serves Damage.
        /// </summary>
        private Task<int> LockAsync(DeleteTarget t) => t.Kind switch
        {
            DeleteTargetKind.Sale => _context.Sales.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.SaleReturn => _context.Returns.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.Purchase => _context.Purchases.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.PurchaseReturn => _context.PurchaseReturns.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.CustomerEntry => _context.CustomerTransactions.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.SupplierEntry => _context.SupplierTransactions.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            DeleteTargetKind.StockTransfer => _context.StockTransfers.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
            _ => _context.DamagedGoods.Where(x => x.Id == t.Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Id, x => x.Id)),
        };

        /// <summary>
        /// Covers the same kinds in the same way as LockAsync, with Damage again in the default
        /// arm.
        /// </summary>
        private Task<bool> ExistsAsync(DeleteTarget t) => t.Kind switch
        {
            DeleteTargetKind.Sale => _context.Sales.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.SaleReturn => _context.Returns.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.Purchase => _context.Purchases.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.PurchaseReturn => _context.PurchaseReturns.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.CustomerEntry => _context.CustomerTransactions.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.SupplierEntry => _context.SupplierTransactions.AnyAsync(x => x.Id == t.Id),
            DeleteTargetKind.StockTransfer => _context.StockTransfers.AnyAsync(x => x.Id == t.Id),
            _ => _context.DamagedGoods.AnyAsync(x => x.Id == t.Id),
        };

        // ------------------------------------------------------------------
        // Plan
        // ------------------------------------------------------------------

        private async Task<DocumentDeletePlan?> BuildPlanAsync(DeleteTarget target)
        {
            // A null snapshot means the document is gone, and it becomes GoneMessage in both
            // callers.
            var s = await SnapshotAsync(target);
            if (s == null) return null;

            string? blocking = null;
            // Checked only while the shop forbids negative stock. Only moves that take pieces away
            // (negative Units) are tested, and only the first one that goes negative is reported.
            // Its Units are passed as a positive count, so -5 becomes 5.
            if (!AllowNegativeStockNow)
            {
                var negative = s.Stock.FirstOrDefault(m => m.Units < 0 && DocumentDeleteRules.GoesNegative(m.After));
                if (negative != null)
                    blocking = DocumentDeleteRules.NegativeBlockMessage(negative.Name, negative.Before, -negative.Units);
            }

            // The drawer impact is computed from the document's cash effect, its user and its
            // date. It is part of the signature, so a drawer change since the preview also forces
            // a new confirmation.
            var drawer = await DrawerLedger.ImpactAsync(_context, DocumentDeleteRules.DrawerDelta(s), s.UserId, s.Date);
            // Built last, because the effects read the finished snapshot: ledger effects, balances
            // and stock moves.
            s.Effects = DocumentDeleteRules.BuildEffects(s);
            // The title takes the first ledger row's type because standalone entries are titled by
            // their type. BalanceDelta equals minus the sum of the ledger effects.
            return new DocumentDeletePlan
            {
                Target = target,
                Snapshot = s,
                Title = DocumentDeleteRules.Title(s.Kind, s.Ledger.FirstOrDefault()?.Type),
                BalanceDelta = s.BalanceAfter - s.BalanceBefore,
                BlockingError = blocking,
                Signature = DocumentDeleteRules.Signature(s, blocking, drawer),
                Drawer = drawer,
            };
        }

        /// <summary>Everything the document did, read from the database; null when it is gone.</summary>
        private async Task<DeletedDocumentSnapshot?> SnapshotAsync(DeleteTarget target)
        {
            // The stored kind string drives the rules, the archive row and the switch in
            // RemoveDocumentAsync. Damage is stored as "DamagedGoods".
            var kind = KindOf(target.Kind);
            DeletedDocumentSnapshot? s = target.Kind switch
            {
                DeleteTargetKind.Sale => await SaleSnapshotAsync(target.Id),
                DeleteTargetKind.SaleReturn => await ReturnSnapshotAsync(target.Id),
                DeleteTargetKind.Purchase => await PurchaseSnapshotAsync(target.Id),
                DeleteTargetKind.PurchaseReturn => await PurchaseReturnSnapshotAsync(target.Id),
                DeleteTargetKind.CustomerEntry => await CustomerEntrySnapshotAsync(target.Id),
                DeleteTargetKind.SupplierEntry => await SupplierEntrySnapshotAsync(target.Id),
                DeleteTargetKind.StockTransfer => await TransferSnapshotAsync(target.Id),
                _ => await DamageSnapshotAsync(target.Id),
            };
            if (s == null) return null;
            // Kind and Id are set here, not in the per-kind readers, so every reader yields a
            // snapshot keyed the same way.
            s.Kind = kind;
            s.Id = target.Id;

            // The party balance moves back by what the document's ledger rows put on it.
            var customerSide = DocumentDeleteRules.IsCustomerSide(kind);
            // Each row records what it put on the party balance, and the balance after deletion
            // takes all of that back. For example, rows that put +200 on a balance of 500 leave
            // 300.
            foreach (var row in s.Ledger)
                row.Effect = DocumentDeleteRules.Effect(customerSide, row.Type, row.Amount);
            s.BalanceAfter = s.BalanceBefore - s.Ledger.Sum(r => r.Effect);

            // Runs after Kind is set because the stock direction depends on the kind and, for
            // transfers, on TransferType.
            await StockMovesAsync(s);
            return s;
        }

        /// <summary>
        /// Lines are ordered by Id so the snapshot, and therefore the signature, comes out the same
        /// on every read.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> SaleSnapshotAsync(int id)
        {
            var sale = await _context.Sales.AsNoTracking().Include(x => x.Items).Include(x => x.Service)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (sale == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = sale.InvoiceNumber, Date = sale.SaleDate, CreatedAt = sale.CreatedAt,
                Total = sale.TotalAmount, Discount = sale.DiscountAmount, PaymentMethod = sale.PaymentMethod,
                Cash = sale.CashAmount, Credit = sale.CreditAmount, Service = sale.ServiceAmount,
                ServiceId = sale.ServiceId, ServiceName = sale.Service?.Name, Notes = sale.Notes,
                UserId = sale.UserId, PaymentReference = sale.PaymentReference,
                PartyName = sale.CustomerName, PartyPhone = sale.CustomerPhone,
                Lines = sale.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.Price, Cost = i.PurchasePrice, DiscountShare = i.DiscountShare,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
            // Only card lines are looked up, and their cards are recorded so ApplyAsync can put
            // them back on sale.
            var cardIds = sale.Items.Where(i => i.CardId != null).Select(i => i.CardId!.Value).ToList();
            if (cardIds.Count > 0)
                s.Cards = await _context.Cards.AsNoTracking().Where(c => cardIds.Contains(c.Id))
                    .Select(c => new SnapshotCard { Id = c.Id, BatchId = c.BatchId, DenominationId = c.CardDenominationId })
                    .ToListAsync();
            // A sale without a customer gets no party or ledger. Its balance fields stay at their
            // defaults and no balance is moved.
            if (sale.CustomerId is int customerId)
                await CustomerPartyAsync(s, customerId, _context.CustomerTransactions.Where(t => t.SaleId == id));
            return s;
        }

        /// <summary>
        /// Same shape as a sale, but with no cards. The ledger rows are those linked through
        /// ReturnId.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> ReturnSnapshotAsync(int id)
        {
            var ret = await _context.Returns.AsNoTracking().Include(x => x.Items).Include(x => x.Service)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (ret == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = ret.ReturnNumber, Date = ret.ReturnDate, CreatedAt = ret.CreatedAt,
                Total = ret.TotalAmount, Discount = ret.DiscountAmount, PaymentMethod = ret.PaymentMethod,
                Cash = ret.CashAmount, Credit = ret.CreditAmount, Service = ret.ServiceAmount,
                ServiceId = ret.ServiceId, ServiceName = ret.Service?.Name, Notes = ret.Notes, UserId = ret.UserId,
                PartyName = ret.CustomerName, PartyPhone = ret.CustomerPhone,
                Lines = ret.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.Price, Cost = i.PurchasePrice, DiscountShare = i.DiscountShare,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
            // Only a return with a customer reads party and ledger data.
            if (ret.CustomerId is int customerId)
                await CustomerPartyAsync(s, customerId, _context.CustomerTransactions.Where(t => t.ReturnId == id));
            return s;
        }

        /// <summary>
        /// Purchase lines have one price, so it fills both Price and Cost.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> PurchaseSnapshotAsync(int id)
        {
            var p = await _context.Purchases.AsNoTracking().Include(x => x.Items).Include(x => x.Service)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (p == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = p.PurchaseNumber, Date = p.PurchaseDate, CreatedAt = p.CreatedAt,
                Total = p.TotalAmount, PaymentMethod = p.PaymentMethod,
                Cash = p.CashAmount, Credit = p.CreditAmount, Service = p.ServiceAmount,
                ServiceId = p.ServiceId, ServiceName = p.Service?.Name, Notes = p.Notes, UserId = p.UserId,
                Lines = p.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.PurchasePrice, Cost = i.PurchasePrice,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
            // The supplier is always read because SupplierId is not nullable. A purchase is the
            // only kind whose deletion can put a product's cost back.
            await SupplierPartyAsync(s, p.SupplierId, _context.SupplierTransactions.Where(t => t.PurchaseId == id));
            await PriceRevertsAsync(s, p.Id, p.PurchaseDate);
            return s;
        }

        /// <summary>
        /// The return price fills both Price and Cost, as the purchase price does for purchases.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> PurchaseReturnSnapshotAsync(int id)
        {
            var r = await _context.PurchaseReturns.AsNoTracking().Include(x => x.Items).Include(x => x.Service)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (r == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = r.ReturnNumber, Date = r.ReturnDate, CreatedAt = r.CreatedAt,
                Total = r.TotalAmount, PaymentMethod = r.PaymentMethod,
                Cash = r.CashAmount, Credit = r.CreditAmount, Service = r.ServiceAmount,
                ServiceId = r.ServiceId, ServiceName = r.Service?.Name, Notes = r.Notes, UserId = r.UserId,
                Lines = r.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.ReturnPrice, Cost = i.ReturnPrice,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
            // The ledger rows are those linked through PurchaseReturnId.
            await SupplierPartyAsync(s, r.SupplierId, _context.SupplierTransactions.Where(t => t.PurchaseReturnId == id));
            return s;
        }

        /// <summary>
        /// A standalone customer entry has no lines, so it moves no stock.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> CustomerEntrySnapshotAsync(int id)
        {
            var t = await _context.CustomerTransactions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (t == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = t.TransactionNumber, Date = t.TransactionDate, CreatedAt = t.CreatedAt, Total = t.Amount,
                PaymentMethod = t.PaymentMethod, Cash = t.CashAmount, Service = t.ServiceAmount,
                ServiceId = t.ServiceId, Notes = t.Notes, UserId = t.UserId,
            };
            // The entry itself is the only ledger row, so its effect alone sets the balance
            // change.
            await CustomerPartyAsync(s, t.CustomerId, _context.CustomerTransactions.Where(x => x.Id == id));
            // The header read does not load the service, so its name is taken from the ledger
            // row's projection.
            s.ServiceName = s.Ledger.FirstOrDefault()?.ServiceName;
            return s;
        }

        /// <summary>
        /// Mirrors the customer entry on the supplier side.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> SupplierEntrySnapshotAsync(int id)
        {
            var t = await _context.SupplierTransactions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (t == null) return null;
            var s = new DeletedDocumentSnapshot
            {
                Number = t.TransactionNumber, Date = t.TransactionDate, CreatedAt = t.CreatedAt, Total = t.Amount,
                PaymentMethod = t.PaymentMethod, Cash = t.CashAmount, Service = t.ServiceAmount,
                ServiceId = t.ServiceId, Notes = t.Notes, UserId = t.UserId,
            };
            await SupplierPartyAsync(s, t.SupplierId, _context.SupplierTransactions.Where(x => x.Id == id));
            s.ServiceName = s.Ledger.FirstOrDefault()?.ServiceName;
            return s;
        }

        /// <summary>
        /// No party and no ledger. The transfer's type later decides which way its stock moves.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> TransferSnapshotAsync(int id)
        {
            var t = await _context.StockTransfers.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == id);
            if (t == null) return null;
            return new DeletedDocumentSnapshot
            {
                Number = t.TransferNumber, Date = t.TransferDate, CreatedAt = t.CreatedAt, Total = t.TotalAmount,
                Notes = t.Notes, UserId = t.UserId, TransferType = t.TransferType, BranchName = t.BranchName,
                Lines = t.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.Price, Cost = i.Price, SalePrice = i.SalePrice,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
        }

        /// <summary>
        /// Each line keeps its own reason, so the archived snapshot still shows why goods were
        /// written off.
        /// </summary>
        private async Task<DeletedDocumentSnapshot?> DamageSnapshotAsync(int id)
        {
            var d = await _context.DamagedGoods.AsNoTracking().Include(x => x.Items).FirstOrDefaultAsync(x => x.Id == id);
            if (d == null) return null;
            return new DeletedDocumentSnapshot
            {
                Number = d.DamageNumber, Date = d.DamageDate, CreatedAt = d.CreatedAt, Total = d.TotalAmount,
                Notes = d.Notes, UserId = d.UserId,
                Lines = d.Items.OrderBy(i => i.Id).Select(i => new SnapshotLine
                {
                    Id = i.Id, ProductId = i.ProductId, Barcode = i.ProductBarcode, Name = i.ProductName,
                    Quantity = i.Quantity, Price = i.Price, Cost = i.Price, SalePrice = i.SalePrice, Reason = i.Reason,
                    PackagingId = i.PackagingId, PackagingName = i.PackagingName, PackagingUnits = i.PackagingUnits,
                    CreatedAt = i.CreatedAt,
                }).ToList(),
            };
        }

        /// <summary>
        /// PartyType and PartyId are set even when the customer row is gone. Name and phone then
        /// keep the values from the document, and BalanceBefore stays at its default.
        /// </summary>
        private async Task CustomerPartyAsync(DeletedDocumentSnapshot s, int customerId, IQueryable<CustomerTransaction> rows)
        {
            var customer = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId);
            s.PartyType = "Customer";
            s.PartyId = customerId;
            if (customer != null)
            {
                s.PartyName = customer.Name;
                s.PartyPhone = customer.Phone;
                s.BalanceBefore = customer.Balance;
            }
            // The service name is projected in the same query, so each row carries it without a
            // separate load.
            s.Ledger = await rows.AsNoTracking().OrderBy(t => t.Id).Select(t => new SnapshotLedgerRow
            {
                Id = t.Id, Number = t.TransactionNumber, Type = t.TransactionType, Amount = t.Amount,
                PaymentMethod = t.PaymentMethod, CashAmount = t.CashAmount, ServiceAmount = t.ServiceAmount,
                Notes = t.Notes, Date = t.TransactionDate, CreatedAt = t.CreatedAt, ServiceId = t.ServiceId,
                ServiceName = t.Service != null ? t.Service.Name : null, UserId = t.UserId,
            }).ToListAsync();
        }

        /// <summary>
        /// Same as the customer case, on supplier rows and the supplier balance.
        /// </summary>
        private async Task SupplierPartyAsync(DeletedDocumentSnapshot s, int supplierId, IQueryable<SupplierTransaction> rows)
        {
            var supplier = await _context.Suppliers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == supplierId);
            s.PartyType = "Supplier";
            s.PartyId = supplierId;
            if (supplier != null)
            {
                s.PartyName = supplier.Name;
                s.PartyPhone = supplier.Phone;
                s.BalanceBefore = supplier.Balance;
            }
            s.Ledger = await rows.AsNoTracking().OrderBy(t => t.Id).Select(t => new SnapshotLedgerRow
            {
                Id = t.Id, Number = t.TransactionNumber, Type = t.TransactionType, Amount = t.Amount,
                PaymentMethod = t.PaymentMethod, CashAmount = t.CashAmount, ServiceAmount = t.ServiceAmount,
                Notes = t.Notes, Date = t.TransactionDate, CreatedAt = t.CreatedAt, ServiceId = t.ServiceId,
                ServiceName = t.Service != null ? t.Service.Name : null, UserId = t.UserId,
            }).ToListAsync();
        }

        /// <summary>Per product, the pieces removing the document moves (in the direction the
        /// rules give) and the stock before and after; merged products move their heir's stock.</summary>
        private async Task StockMovesAsync(DeletedDocumentSnapshot s)
        {
            // A direction of zero means the kind does not move stock, and nothing is recorded.
            // This holds for ledger entries.
            var direction = DocumentDeleteRules.StockDirection(s.Kind, s.TransferType);
            if (direction == 0 || s.Lines.Count == 0) return;
            var heirs = await MergedHeirs.LoadAsync(_context);
            var units = new Dictionary<int, double>();
            var order = new List<int>();
            foreach (var line in s.Lines)
            {
                // Lines without a product, or with a non-positive id, are skipped.
                if (line.ProductId is not int pid || pid <= 0) continue;
                var owner = heirs.HeirOf(pid);
                if (!units.ContainsKey(owner)) { units[owner] = 0; order.Add(owner); }
                // Counted in pieces: packaging units below 1 count as 1. For example, 2 boxes of
                // 12 with direction +1 give +24. Lines of merged products add onto their heir, so
                // two lines whose products share an heir become one move.
                units[owner] += line.Quantity * Math.Max(1, line.PackagingUnits) * direction;
            }
            if (order.Count == 0) return;
            // One query loads every affected product.
            var products = await _context.Products.AsNoTracking().Where(p => order.Contains(p.Id))
                .Select(p => new { p.Id, p.Barcode, p.Name, p.Quantity }).ToDictionaryAsync(p => p.Id);
            foreach (var pid in order)
            {
                // A product whose row is gone has no stock left to correct.
                if (!products.TryGetValue(pid, out var p) || units[pid] == 0) continue;
                // Before is the product's current stock, and After is that stock with the units
                // applied by the rules.
                s.Stock.Add(new SnapshotStockMove
                {
                    ProductId = pid, Barcode = p.Barcode, Name = p.Name, Units = units[pid],
                    Before = p.Quantity, After = DocumentDeleteRules.StockAfter(p.Quantity, units[pid]),
                });
            }
        }

        /// <summary>For each product of a deleted purchase whose card still carries this purchase's
        /// piece cost, the cost of the purchase before it (none when a newer purchase exists).</summary>
        private async Task PriceRevertsAsync(DeletedDocumentSnapshot s, int purchaseId, DateTime purchaseDate)
        {
            // Grouped by product, so several lines of one product give one piece cost for this
            // purchase.
            foreach (var group in s.Lines.Where(l => l.ProductId > 0).GroupBy(l => l.ProductId!.Value))
            {
                var pid = group.Key;
                var thisCost = DocumentDeleteRules.UnitCost(group.Select(l => (l.Quantity, l.Price, l.PackagingUnits)));
                var others = _context.PurchaseItems.AsNoTracking()
                    .Where(i => i.ProductId == pid && i.PurchaseId != purchaseId);
                // A newer purchase is a later date, or the same date with a higher id. This is the
                // same (date, id) order the previous-purchase query uses.
                var hasNewer = await others.AnyAsync(i => _context.Purchases.Any(p => p.Id == i.PurchaseId
                    && (p.PurchaseDate > purchaseDate || (p.PurchaseDate == purchaseDate && p.Id > purchaseId))));
                // The latest purchase before this one, by the same order, that has this product.
                // FirstOrDefault gives 0 when there is none, so previous stays null.
                var previousPurchase = await _context.Purchases.AsNoTracking()
                    .Where(p => (p.PurchaseDate < purchaseDate || (p.PurchaseDate == purchaseDate && p.Id < purchaseId))
                                && p.Items.Any(i => i.ProductId == pid))
                    .OrderByDescending(p => p.PurchaseDate).ThenByDescending(p => p.Id)
                    .Select(p => p.Id).FirstOrDefaultAsync();
                decimal? previous = null;
                if (previousPurchase > 0)
                {
                    // others already excludes this purchase. Here it is narrowed to the previous
                    // purchase's lines for this product.
                    var lines = await others.Where(i => i.PurchaseId == previousPurchase)
                        .Select(i => new { i.Quantity, i.PurchasePrice, i.PackagingUnits }).ToListAsync();
                    previous = DocumentDeleteRules.UnitCost(lines.Select(l => (l.Quantity, l.PurchasePrice, l.PackagingUnits)));
                }
                // NewCost records the card's current cost, so the archive shows what the revert
                // replaced.
                var card = await _context.Products.AsNoTracking().Where(p => p.Id == pid)
                    .Select(p => new { p.Name, p.PurchasePrice }).FirstOrDefaultAsync();
                // A product row that is gone has no cost to revert.
                if (card == null) continue;
                if (DocumentDeleteRules.ShouldRevertCost(card.PurchasePrice, thisCost, hasNewer, previous))
                    s.Prices.Add(new SnapshotPriceRevert
                    {
                        ProductId = pid, Name = card.Name, OldCost = previous!.Value, NewCost = card.PurchasePrice,
                    });
            }
        }

        // ------------------------------------------------------------------
        // Apply
        // ------------------------------------------------------------------

        private async Task ApplyAsync(DocumentDeletePlan plan, DrawerChoice? drawerChoice, DateTime now)
        {
            // Every change below is only staged. DeleteAsync saves and commits them together.
            var s = plan.Snapshot;
            var user = App.CurrentUser;
            // With no signed-in user or a blank username, the archive row gets a fixed admin name,
            // and DeletedByUserId is null.
            var userName = string.IsNullOrWhiteSpace(user?.Username) ? "مدير النظام" : user!.Username;

            // Stock goes back and each move is written to the product's history.
            foreach (var move in s.Stock)
            {
                // Units are applied to the quantity read now, and the history row keeps the plan's
                // Before value next to the new quantity, both tagged with the document number.
                var product = await _context.Products.FirstAsync(p => p.Id == move.ProductId);
                product.Quantity = DocumentDeleteRules.StockAfter(product.Quantity, move.Units);
                product.UpdatedAt = now;
                _context.ProductHistory.Add(new ProductHistory
                {
                    ProductId = product.Id, ProductBarcode = product.Barcode, ProductName = product.Name,
                    Action = DocumentDeleteRules.HistoryAction(s.Kind),
                    OldData = JsonSerializer.Serialize(new { Quantity = move.Before, Document = s.Number }),
                    NewData = JsonSerializer.Serialize(new { product.Quantity, Document = s.Number }),
                    CreatedAt = now,
                });
            }

            // Each product whose cost the plan chose to revert gets the previous purchase's piece
            // cost.
            foreach (var revert in s.Prices)
            {
                var product = await _context.Products.FirstAsync(p => p.Id == revert.ProductId);
                product.PurchasePrice = revert.OldCost;
                product.UpdatedAt = now;
            }

            // Cards sold by a deleted sale go back on sale.
            if (s.Cards.Count > 0)
            {
                // Cards go back to Available, and every sale and reservation link is cleared so
                // they can be sold again.
                var ids = s.Cards.Select(c => c.Id).ToList();
                foreach (var card in await _context.Cards.Where(c => ids.Contains(c.Id)).ToListAsync())
                {
                    card.Status = CardStatus.Available;
                    card.SaleId = null;
                    card.SoldAt = null;
                    card.SoldByUserId = null;
                    card.ReservedAt = null;
                    card.ReservedByUserId = null;
                    card.ReservedByMachineId = null;
                }
            }

            // The party's rows go and its balance moves back by what they had put on it.
            var ledgerIds = s.Ledger.Select(r => r.Id).ToList();
            // Only the ledger rows recorded in the snapshot are removed. The balance is reduced by
            // the same sum of effects that gave BalanceAfter. If the party row is gone, the rows
            // are still removed and no balance moves.
            if (s.PartyType == "Customer" && s.PartyId is int customerId)
            {
                _context.CustomerTransactions.RemoveRange(
                    await _context.CustomerTransactions.Where(t => ledgerIds.Contains(t.Id)).ToListAsync());
                var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == customerId);
                if (customer != null) customer.Balance -= s.Ledger.Sum(r => r.Effect);
            }
            else if (s.PartyType == "Supplier" && s.PartyId is int supplierId)
            {
                _context.SupplierTransactions.RemoveRange(
                    await _context.SupplierTransactions.Where(t => ledgerIds.Contains(t.Id)).ToListAsync());
                var supplier = await _context.Suppliers.FirstOrDefaultAsync(x => x.Id == supplierId);
                if (supplier != null) supplier.Balance -= s.Ledger.Sum(r => r.Effect);
            }

            // The drawer takes back the cash the document moved.
            DrawerLedger.Add(_context, plan.Drawer, drawerChoice, "Delete",
                new DrawerDocument(DrawerRules.DocTypeOf(s.Kind, s.Ledger.FirstOrDefault()?.Type), s.Id, s.Number, s.PartyName),
                DrawerRules.DeletedSummary(s.Date, s.Total, s.PaymentMethod), now);

            // The archive keeps the full snapshot as JSON, written with the same options
            // ReadSnapshot uses. DeletionKey joins kind, id and the document's creation ticks.
            _context.DeletedDocuments.Add(new DeletedDocument
            {
                DocumentType = s.Kind,
                DocumentId = s.Id,
                DocumentNumber = s.Number,
                PartyType = s.PartyType,
                PartyId = s.PartyId,
                PartyName = s.PartyName,
                DocumentDate = s.Date,
                TotalAmount = s.Total,
                PaymentMethod = s.PaymentMethod,
                BalanceDelta = s.BalanceAfter - s.BalanceBefore,
                SnapshotJson = JsonSerializer.Serialize(s, SnapshotJson),
                PaymentReference = s.PaymentReference,
                DeletionKey = s.Kind + ":" + s.Id + ":" + s.CreatedAt.Ticks,
                DeletedAt = now,
                DeletedByUserId = user?.Id,
                DeletedByName = userName,
            });

            // The document's own rows are removed last, after the archive row has been added.
            await RemoveDocumentAsync(s);
        }

        /// <summary>
        /// Items are removed before their header. FirstAsync throws if the header has vanished, and
        /// DeleteAsync then rolls the whole delete back. Entry kinds match no case because their
        /// only row is the ledger row already removed in ApplyAsync.
        /// </summary>
        private async Task RemoveDocumentAsync(DeletedDocumentSnapshot s)
        {
            var id = s.Id;
            switch (s.Kind)
            {
                case "Sale":
                    _context.SaleItems.RemoveRange(await _context.SaleItems.Where(i => i.SaleId == id).ToListAsync());
                    _context.Sales.Remove(await _context.Sales.FirstAsync(x => x.Id == id));
                    break;
                case "SaleReturn":
                    _context.ReturnItems.RemoveRange(await _context.ReturnItems.Where(i => i.ReturnId == id).ToListAsync());
                    _context.Returns.Remove(await _context.Returns.FirstAsync(x => x.Id == id));
                    break;
                case "Purchase":
                    _context.PurchaseItems.RemoveRange(await _context.PurchaseItems.Where(i => i.PurchaseId == id).ToListAsync());
                    _context.Purchases.Remove(await _context.Purchases.FirstAsync(x => x.Id == id));
                    break;
                case "PurchaseReturn":
                    _context.PurchaseReturnItems.RemoveRange(await _context.PurchaseReturnItems.Where(i => i.PurchaseReturnId == id).ToListAsync());
                    _context.PurchaseReturns.Remove(await _context.PurchaseReturns.FirstAsync(x => x.Id == id));
                    break;
                case "StockTransfer":
                    _context.StockTransferItems.RemoveRange(await _context.StockTransferItems.Where(i => i.StockTransferId == id).ToListAsync());
                    _context.StockTransfers.Remove(await _context.StockTransfers.FirstAsync(x => x.Id == id));
                    break;
                case "DamagedGoods":
                    _context.DamagedGoodsItems.RemoveRange(await _context.DamagedGoodsItems.Where(i => i.DamagedGoodsId == id).ToListAsync());
                    _context.DamagedGoods.Remove(await _context.DamagedGoods.FirstAsync(x => x.Id == id));
                    break;
                // Ledger entries were removed with the party's rows above.
            }
        }
    }
}
