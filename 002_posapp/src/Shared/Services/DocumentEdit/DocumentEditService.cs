/*
 * Opens, previews and saves edits to stored documents. Each call reloads the document's current
 * snapshot, gathers live product, shift, date, party and payment context, and asks
 * DocumentEditPlanner to build a plan. OpenAsync gives the caller a state signature. UpdateAsync
 * then locks the document, rebuilds the plan and saves only if that signature, and the changes
 * signature from the preview when one is given, still match. After the commit, notifications and
 * change events run as separate steps whose failures are only logged, and IsSavedAsync reads
 * stored rows back when the commit's outcome is unknown.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DPay;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentEdit;

/// <summary>
/// ينفّذ التعديلات الآمنة — والمعاينة قبل التنفيذ واجبة.
///
/// ═══ العقد ═══
///  • يبنيه <c>DocumentEditPlanner</c> وحده — لا يحسب هنا شيئًا يخصّ القواعد.
///  • لم يتغيّر مستند → لا كتابةَ إطلاقًا.
/// </summary>
public partial class DocumentEditService : IDocumentEditService
{
    private readonly AppDbContext _context;
    private readonly DocumentDeleteService _documents;
    /// <summary>
    /// Set by PrepareGatewayCheck at the start of every preview or update, and read later in the
    /// same call by LoadPaymentContextAsync. The default reports no service as a live gateway.
    /// </summary>
    private Func<string, bool> _isGateway = _ => false;

    public DocumentEditService(AppDbContext context)
    {
        _context = context;
        // The delete service gets the same context, so its loads and locks share this service's
        // change tracker, connection and transaction.
        _documents = new DocumentDeleteService(context);
    }

    internal static Func<AppDbContext, Task>? SimulateFailureForTest { get; set; }

    /// <summary>يُنادى قبل كلّ مرحلة بعد الالتزام — اختباريّ.</summary>
    internal static Action<string>? AfterCommitForTest { get; set; }

    /// <summary>
    /// When set, this replaces the system clock, so a test can fix the instant that is both written
    /// and checked after commit.
    /// </summary>
    internal static Func<DateTime>? NowForTest { get; set; }

    private static DateTime Now => NowForTest?.Invoke() ?? DateTime.Now;

    /// <summary>
    /// Maps a document kind to its history label. Purchase, the entry kinds and any unknown kind
    /// all get the generic document label.
    /// </summary>
    private static string HistoryAction(string kind)
    {
        return kind switch
        {
            "Sale" => "تعديل بيع",
            "SaleReturn" => "تعديل مرتجع بيع",
            "PurchaseReturn" => "تعديل مرتجع شراء",
            "StockTransfer" => "تعديل نقل بضاعة",
            "DamagedGoods" => "تعديل توالف",
            _ => "تعديل مستند"
        };
    }

    /// <summary>
    /// Gives the EntityType that GetVersionsAsync filters AuditLog on. SaleReturn maps to Return,
    /// CustomerEntry to Customer, and every unlisted kind to Supplier. If a mapping changes, rows
    /// already written under the old value stop matching.
    /// </summary>
    internal static string AuditEntity(string kind)
    {
        return kind switch
        {
            "Sale" => "Sale",
            "SaleReturn" => "Return",
            "Purchase" => "Purchase",
            "PurchaseReturn" => "PurchaseReturn",
            "StockTransfer" => "StockTransfer",
            "DamagedGoods" => "DamagedGoods",
            "CustomerEntry" => "Customer",
            _ => "Supplier"
        };
    }

    /// <summary>
    /// Deletes one line directly in the database with ExecuteDeleteAsync, bypassing the change
    /// tracker, and returns the number of rows removed. The filter also requires the line to belong
    /// to this document, so a line id from another document deletes nothing and returns 0.
    /// </summary>
    private Task<int> DeleteLineAsync(DeletedDocumentSnapshot s, EditLineOp op)
    {
        // A delete operation without a LineId throws InvalidOperationException here, before any
        // query runs.
        var lineId = op.LineId!.Value;
        var docId = s.Id;
        return s.Kind switch
        {
            "Sale" => _context.SaleItems
                .Where(i => i.Id == lineId && i.SaleId == docId).ExecuteDeleteAsync(),
            "SaleReturn" => _context.ReturnItems
                .Where(i => i.Id == lineId && i.ReturnId == docId).ExecuteDeleteAsync(),
            "PurchaseReturn" => _context.PurchaseReturnItems
                .Where(i => i.Id == lineId && i.PurchaseReturnId == docId).ExecuteDeleteAsync(),
            "DamagedGoods" => _context.DamagedGoodsItems
                .Where(i => i.Id == lineId && i.DamagedGoodsId == docId).ExecuteDeleteAsync(),
            _ => _context.StockTransferItems
                .Where(i => i.Id == lineId && i.StockTransferId == docId).ExecuteDeleteAsync()
        };
    }

    /// <summary>
    /// Only queues the new line in the change tracker, so it is written when the context is saved
    /// within the transaction. It always reports 1. New lines take the document's date as CreatedAt
    /// rather than the current time.
    /// </summary>
    private int InsertLine(DeletedDocumentSnapshot s, EditLineOp op)
    {
        var productId = op.ProductId!.Value;
        switch (s.Kind)
        {
            case "Sale":
                _context.SaleItems.Add(new SaleItem
                {
                    SaleId = s.Id, ProductId = productId, ProductBarcode = op.Barcode, ProductName = op.Name,
                    Quantity = op.Quantity, Price = op.Price, PurchasePrice = op.Cost, DiscountShare = op.DiscountShare,
                    PackagingId = op.PackagingId, PackagingName = op.PackagingName, PackagingUnits = op.PackagingUnits,
                    CreatedAt = s.Date
                });
                break;
            case "SaleReturn":
                _context.ReturnItems.Add(new ReturnItem
                {
                    ReturnId = s.Id, ProductId = productId, ProductBarcode = op.Barcode, ProductName = op.Name,
                    Quantity = op.Quantity, Price = op.Price, PurchasePrice = op.Cost, DiscountShare = op.DiscountShare,
                    PackagingId = op.PackagingId, PackagingName = op.PackagingName, PackagingUnits = op.PackagingUnits,
                    CreatedAt = s.Date
                });
                break;
            case "PurchaseReturn":
                // Purchase return lines store the price as ReturnPrice and carry no cost or
                // discount share.
                _context.PurchaseReturnItems.Add(new PurchaseReturnItem
                {
                    PurchaseReturnId = s.Id, ProductId = productId, ProductBarcode = op.Barcode, ProductName = op.Name,
                    Quantity = op.Quantity, ReturnPrice = op.Price,
                    PackagingId = op.PackagingId, PackagingName = op.PackagingName, PackagingUnits = op.PackagingUnits,
                    CreatedAt = s.Date
                });
                break;
            // Damage lines normalise the reason and clamp PackagingUnits to at least 1, so a
            // packaging count of 0 is stored as 1.
            case "DamagedGoods":
                _context.DamagedGoodsItems.Add(new DamagedGoodsItem
                {
                    DamagedGoodsId = s.Id, ProductId = productId, ProductBarcode = op.Barcode, ProductName = op.Name,
                    Reason = DamageReasons.Normalize(op.Reason), Quantity = op.Quantity, Price = op.Price,
                    SalePrice = op.SalePrice, PackagingId = op.PackagingId, PackagingName = op.PackagingName,
                    PackagingUnits = Math.Max(1, op.PackagingUnits), CreatedAt = s.Date
                });
                break;
            // Stock transfers and any kind not named above are written as stock transfer items.
            default:
                _context.StockTransferItems.Add(new StockTransferItem
                {
                    StockTransferId = s.Id, ProductId = productId, ProductBarcode = op.Barcode, ProductName = op.Name,
                    Quantity = op.Quantity, Price = op.Price, SalePrice = op.SalePrice,
                    PackagingId = op.PackagingId, PackagingName = op.PackagingName, PackagingUnits = op.PackagingUnits,
                    CreatedAt = s.Date
                });
                break;
        }
        return 1;
    }

    /// <summary>
    /// Checks permission, loads the snapshot and packages everything the editor needs. The
    /// StateSignature built here is what UpdateAsync compares against later, so the caller must
    /// pass it back unchanged. Every path, including failure, clears the change tracker so no
    /// loaded entities stay in the shared context.
    /// </summary>
    public async Task<(bool Success, string Message, EditableDocument? Document)> OpenAsync(DeleteTarget target)
    {
        try
        {
            // Permission is checked before any database read, so a user who may not edit never
            // loads the document.
            if (!DocumentEditPlanner.CurrentUserMayEdit)
                return (false, "تعديل المستندات المحفوظة صلاحيةُ مدير النظام وحده.", null);

            var loaded = await _documents.LoadForEditAsync(target);
            if (loaded == null)
                return (false, "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.", null);
            var (resolved, snap, unreadable) = loaded.Value;
            // A non-null unreadable value means the document was found but its snapshot text is
            // returned as the failure instead of opening it.
            if (unreadable != null) return (false, unreadable, null);

            // Only purchases get an UpdatedAt stamp. For every other kind Stamp stays null.
            DateTime? stamp = null;
            if (snap.Kind == "Purchase")
                stamp = await _context.Purchases.AsNoTracking()
                    .Where(p => p.Id == snap.Id).Select(p => (DateTime?)p.UpdatedAt).FirstOrDefaultAsync();

            // IsSplitPayment is true only for entry documents with exactly two ledger rows.
            // LockedLineIds lists the lines the planner marks as locked.
            return (true, "", new EditableDocument
            {
                Target = resolved,
                Title = DocumentDeleteRules.Title(snap.Kind, snap.Ledger.FirstOrDefault()?.Type),
                Snapshot = snap,
                StateSignature = DocumentEditPlanner.StateSignature(snap),
                HasLines = DocumentEditPlanner.HasLines(snap.Kind),
                SupportsDiscount = DocumentEditPlanner.SupportsDiscount(snap.Kind),
                IsSplitPayment = DocumentEditPlanner.IsEntry(snap.Kind) && snap.Ledger.Count == 2,
                LockedLineIds = snap.Lines.Where(DocumentEditPlanner.IsLockedLine).Select(l => l.Id).ToHashSet(),
                PaymentRule = DocumentEditPlanner.PaymentRule(snap),
                Stamp = stamp,
                SupportsPaymentChange = DocumentEditPlanner.SupportsPaymentChange(snap),
                PaymentChangeBlock = DocumentEditPlanner.PaymentChangeBlock(snap)
            });
        }
        catch (Exception ex)
        {
            // Connection failures are reported with the shared connection-lost text. Other
            // failures show the innermost exception message.
            return (false, ReadFailure("تعذّر فتح المستند للتعديل", ex), null);
        }
        finally { try { _context.ChangeTracker.Clear(); } catch { } }
    }

    /// <summary>
    /// Builds the same plan UpdateAsync will rebuild, but writes nothing. It succeeds only when
    /// there is no blocking error and at least one change. The plan is still returned on a blocking
    /// error or when nothing changed, so the screen can show it.
    /// </summary>
    public async Task<DocumentEditResult> PreviewAsync(DeleteTarget target, DocumentEditRequest request)
    {
        try
        {
            if (!DocumentEditPlanner.CurrentUserMayEdit)
                return new DocumentEditResult(false, "تعديل المستندات المحفوظة صلاحيةُ مدير النظام وحده.", null);
            // This must run before BuildPlanAsync, because LoadPaymentContextAsync reads the
            // gateway test it sets.
            PrepareGatewayCheck(request);
            var plan = await BuildPlanAsync(target, request);
            if (plan == null)
                return new DocumentEditResult(false,
                    "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.", null);
            if (plan.BlockingError != null) return new DocumentEditResult(false, plan.BlockingError, plan);
            if (!plan.HasChanges) return new DocumentEditResult(false, "لم يتغيّر شيء — لا حاجة للحفظ.", plan);
            return new DocumentEditResult(true, "", plan);
        }
        catch (Exception ex)
        {
            return new DocumentEditResult(false, ReadFailure("تعذّرت معاينة التعديل", ex), null);
        }
        finally { try { _context.ChangeTracker.Clear(); } catch { } }
    }

    /// <summary>
    /// Blank text returns an empty list without querying. Inactive products are dropped before take
    /// is applied, and any exception also yields an empty list.
    /// </summary>
    public async Task<List<EditProductState>> SearchProductsAsync(string text, int take = 12)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<EditProductState>();
        try
        {
            return (await new ProductService(_context).SearchProductsAsync(text.Trim()))
                .Where(p => p.IsActive).Take(take)
                .Select(p => new EditProductState(p.Id, p.Name, p.Barcode, p.Quantity, p.PurchasePrice, p.SalePrice))
                .ToList();
        }
        catch { return new List<EditProductState>(); }
        finally { try { _context.ChangeTracker.Clear(); } catch { } }
    }

    /// <summary>
    /// Produces either the shared connection-lost message or "what: inner message", using the
    /// deepest inner exception. For example, a wrapped SQL error shows the SQL error's own text.
    /// </summary>
    private static string ReadFailure(string what, Exception ex)
    {
        var text = DocumentNumberRule.ErrorText(ex);
        return DocumentNumberRule.IsConnectionError(text)
            ? DocumentNumberRule.ConnectionLostMessage("التعديل", "لم يتغيّر شيء", false)
            : what + ": " + Innermost(ex).Message;
    }

    /// <summary>يبني الخطّة من حالة المستند المقروءة الآن.</summary>
    private async Task<DocumentEditPlan?> BuildPlanAsync(DeleteTarget requested, DocumentEditRequest request)
    {
        // A null request is treated as an empty one, so the date, move and payment loaders below
        // can read its properties.
        if (request == null) request = new DocumentEditRequest();
        var resolved = await _documents.LoadForEditAsync(requested);
        if (resolved == null) return null;

        var (target, snap, unreadable) = resolved.Value;

        // The negative-stock setting is read when the plan is built, so a preview and the later
        // save may see different values.
        var context = new EditContext { AllowNegativeStock = DocumentDeleteService.AllowNegativeStockNow };
        // Purchases and kinds without lines skip loading live products and heirs.
        if (DocumentEditPlanner.HasLines(snap.Kind) && snap.Kind != "Purchase")
        {
            var heirs = await MergedHeirs.LoadAsync(_context);
            context.HeirOf = heirs.HeirOf;
            // Ids come from existing lines, mapped through HeirOf, and from new request lines
            // without a LineId, then duplicates are removed. For example, an old line for product
            // 7 whose heir is 9 plus a new line for product 9 queries id 9 once.
            var ids = snap.Lines.Where(l => l.ProductId != null).Select(l => heirs.HeirOf(l.ProductId!.Value))
                .Concat((request.Lines ?? new List<EditLine>())
                    .Where(l => l.LineId == null && l.ProductId != null).Select(l => l.ProductId!.Value))
                .Distinct().ToList();
            // Only active products enter Live. A missing or inactive product is simply absent from
            // the dictionary.
            context.Live = ids.Count == 0
                ? new Dictionary<int, EditProductState>()
                : (await _context.Products.AsNoTracking()
                    .Where(p => ids.Contains(p.Id) && p.IsActive)
                    .Select(p => new {p.Id, p.Name, p.Barcode, p.Quantity, p.PurchasePrice, p.SalePrice})
                    .ToListAsync())
                    .Select(p => new EditProductState(p.Id, p.Name, p.Barcode, p.Quantity, p.PurchasePrice, p.SalePrice))
                    .ToDictionary(p => p.Id);
        }
        // Looks up the closed shift for the document's user and original date.
        // LoadDateContextAsync reads this result, so it must run first.
        context.ClosedShift = await DrawerLedger.TryFindClosedShiftAsync(_context, snap.UserId, snap.Date);
        await LoadDateContextAsync(request, snap, context);
        await LoadMoveContextAsync(request, snap, context);
        await LoadPaymentContextAsync(request, context);
        var plan = DocumentEditPlanner.Build(target, snap, request, context, unreadable);
        // The number-conflict query runs only when the planner found no blocking error, so only
        // one error is reported at a time.
        if (plan.BlockingError == null)
            plan.BlockingError = await LedgerNumberConflictAsync(plan);
        return plan;
    }

    /// <summary>
    /// Returns an error naming a ledger number already used by a row outside this document, or
    /// null. Only inserted rows and updated rows whose number actually changes are checked. An
    /// update that keeps number 120 is skipped, while one changing 120 to 121 checks 121 against
    /// every row except this document's own.
    /// </summary>
    private async Task<string?> LedgerNumberConflictAsync(DocumentEditPlan plan)
    {
        var mine = plan.Before.Ledger.Select(r => r.Id).ToList();
        var numbers = plan.Ledger
            .Where(o => o.Action == EditRowAction.Insert
                        || (o.Action == EditRowAction.Update
                            && plan.Before.Ledger.Any(r => r.Id == o.RowId && r.Number != o.Number)))
            .Select(o => o.Number).Distinct().ToList();
        if (numbers.Count == 0) return null;
        // Customer-side documents check customer transactions and all others check supplier
        // transactions.
        string? clash = DocumentDeleteRules.IsCustomerSide(plan.Before.Kind)
            ? await _context.CustomerTransactions.AsNoTracking()
                .Where(t => numbers.Contains(t.TransactionNumber) && !mine.Contains(t.Id))
                .Select(t => t.TransactionNumber).FirstOrDefaultAsync()
            : await _context.SupplierTransactions.AsNoTracking()
                .Where(t => numbers.Contains(t.TransactionNumber) && !mine.Contains(t.Id))
                .Select(t => t.TransactionNumber).FirstOrDefaultAsync();
        return clash == null
            ? null
            : $"الرقم «{clash}» مستخدمٌ في حركةٍ أخرى لا تخصّ هذا المستند — لا تُدرَج حركته بهذا الرقم.";
    }

    /// <summary>
    /// Saves the edit in one transaction in this order: resolve, lock, rebuild the plan, compare
    /// signatures, apply, commit with a saved-check, then run the after-commit steps. expectedState
    /// is the StateSignature from OpenAsync. expectedChanges, when not null, must equal the
    /// ChangesSignature of the plan that was previewed.
    /// </summary>
    public async Task<DocumentEditResult> UpdateAsync(DeleteTarget target, DocumentEditRequest request,
        string expectedState, string? expectedChanges)
    {
        if (!DocumentEditPlanner.CurrentUserMayEdit)
            return new DocumentEditResult(false, "تعديل المستندات المحفوظة صلاحيةُ مدير النظام وحده.", null);

        IDbContextTransaction? transaction = null;
        // Once this is true, any later exception is still reported as a successful save, because
        // the data is already committed.
        var committed = false;
        DocumentEditPlan? plan = null;
        // Every refusal before commit goes through Stop. It rolls back and clears tracking,
        // swallowing errors in both steps so the user's message is always returned together with
        // whatever plan was built.
        async Task<DocumentEditResult> Stop(string message)
        {
            try { if (transaction != null) await transaction.RollbackAsync(); } catch { }
            try { _context.ChangeTracker.Clear(); } catch { }
            return new DocumentEditResult(false, message, plan);
        }
        try
        {
            PrepareGatewayCheck(request);
            // The transaction starts before the document is resolved, so the lock and every read
            // for the plan happen inside it.
            transaction = await _context.Database.BeginTransactionAsync();
            var resolved = await _documents.ResolveForEditAsync(target);
            if (resolved == null)
                return await Stop("هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.");
            // قفل المستند قبل القراءة.
            if (await _documents.LockForEditAsync(resolved) == 0)
                return await Stop("هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.");

            // The plan is rebuilt from data read after the lock, so it reflects what is stored now
            // rather than what the preview saw.
            plan = await BuildPlanAsync(resolved, request);
            if (plan == null)
                return await Stop("هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.");
            // The ordinal comparison treats any difference as the document having been changed or
            // deleted elsewhere since it was opened.
            if (!string.Equals(plan.StateSignature, expectedState, StringComparison.Ordinal))
                return await Stop("عُدّل هذا المستند أو حُذف من جهازٍ آخر بعد فتحه هنا.\n"
                                  + "أغلق النافذة وأعد فتحها لترى آخر نسخة، ثم أعد تعديلك.");
            if (plan.BlockingError != null) return await Stop(plan.BlockingError);
            if (!plan.HasChanges) return await Stop("لم يتغيّر شيء — لا حاجة للحفظ.");
            // A null expectedChanges skips this check. Otherwise a plan that changed between
            // preview and confirmation stops the save.
            if (expectedChanges != null && expectedChanges != plan.ChangesSignature)
                return await Stop("تغيّر المستند أو أثر تعديله أثناء التأكيد، فأُعيد الحساب.\n"
                                  + "راجع ما سيتغيّر ثم احفظ مرّةً أخرى.");

            // مرجع زمن واحد للتطبيق ولفحص الحفظ.
            var now = Now;
            // ApplyAsync returns null on success or a message that stops and rolls back. The
            // drawer choice comes from the request.
            var apply = await ApplyAsync(plan, now, request?.Drawer);
            if (apply != null) return await Stop(apply);

            // الالتزام مع التحقق من الحفظ عند النجاح المجهول.
            var committedPlan = plan;
            // committedPlan is a non-null copy for the lambda. The check receives the same now
            // that ApplyAsync used, so stored timestamps can be matched to it.
            await SaveCommit.CommitAsync(transaction!, _context,
                db => IsSavedAsync(db, committedPlan, now));
            // This is set only after CommitAsync returns, so a failure inside the commit still
            // takes the not-committed path below.
            committed = true;
            // بعد الالتزام يُنهى التعقّب.
            try { _context.ChangeTracker.Clear(); } catch { }

            // بعد الالتزام — كلّ مرحلة على حدة، لا تؤثر على النتيجة.
            await AfterCommitAsync(plan);

            // The message names the document and counts the changes.
            return new DocumentEditResult(true, SavedMessage(plan), plan);
        }
        catch (Exception ex)
        {
            // ضمن نافذة الالتزام لا يُعاد للمستخدم رسالة «تعذّر» لمستنَد قد حُفظ.
            if (committed)
            {
                try { _context.ChangeTracker.Clear(); } catch { }
                // Without a plan a generic saved message is used. In practice plan is always set
                // once the commit is reached.
                return new DocumentEditResult(true,
                    plan != null ? SavedMessage(plan) : "تم حفظ التعديل.", plan);
            }

            // Only failures before commit are logged here. Failures in after-commit stages are
            // logged by Step.
            LogFailure(target, ex);
            // An unknown commit outcome tells the user to refresh and check. Stop still attempts a
            // rollback, and any error from that attempt is swallowed.
            if (ex is CommitOutcomeUnknownException)
                return await Stop("انقطع الاتصال لحظة حفظ التعديل ولم نتأكد هل تمّ.\n"
                                  + "أغلق النافذة وحدّث الشاشة: إن ظهر المستند بحالته الجديدة فقد تمّ — وإلا فأعد التعديل.");
            if (DocumentNumberRule.IsConnectionError(DocumentNumberRule.ErrorText(ex)))
                return await Stop(DocumentNumberRule.ConnectionLostMessage("التعديل", "لم يتغيّر مستند ولا مخزون ولا رصيد", false));

            return await Stop("تعذّر حفظ التعديل — لم يتغيّر مستند ولا مخزون ولا رصيد.\n"
                              + "أعد المحاولة، وإن تكرّر فأبلغ الدعم.\n(التفاصيل: " + Innermost(ex).Message + ")");
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Uses the singular word only when there is exactly one change. Zero or several changes take
    /// the plural form.
    /// </summary>
    private static string SavedMessage(DocumentEditPlan plan)
    {
        var n = plan.Changes.Count;
        return $"تم حفظ تعديل {plan.Title} {plan.Before.Number}\n{n} {(n == 1 ? "تغيير" : "تغييرات")}";
    }

    /// <summary>
    /// Runs the notification step and then the events step, each isolated by Step, so a failed
    /// notification does not stop the events. The work is synchronous despite the Task return.
    /// </summary>
    private static Task AfterCommitAsync(DocumentEditPlan plan)
    {
        var s = plan.Before;
        Step(
            "تنبيه واتساب", s.Number,
            () => NotifyAdmins(plan));
        Step(
            "الأحداث", s.Number,
            () => RaiseEvents(plan));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The party label follows PartyType. The name prefers the party the document was moved to,
    /// then an attached customer, then the original party. The change list sent includes the
    /// banking lines.
    /// </summary>
    private static void NotifyAdmins(DocumentEditPlan plan)
    {
        var s = plan.Before;
        WhatsAppService.Instance.NotifyDocumentEdit(
            plan.Title, s.Number,
            s.PartyType == "Supplier" ? "المورد" : "الزبون",
            plan.MovePartyName ?? plan.AttachPartyName ?? s.PartyName,
            DocumentEditPlanner.Summarize(plan),
            plan.Changes.Concat(DocumentEditPlanner.BankingLines(plan)).ToList(), plan.Warnings, App.CurrentUser?.Username, null);
    }

    /// <summary>
    /// The products-changed event is raised only when the plan touches stock. The customer event
    /// also fires when a customer is attached to a supplier-side document, and the else branch
    /// ensures at most one party event.
    /// </summary>
    internal static void RaiseEvents(DocumentEditPlan plan)
    {
        var s = plan.Before;
        if (plan.Stock.Count > 0) InventoryEvents.RaiseProductsChanged();
        DocumentEvents.RaiseDocumentEdited(s.Kind, s.Id, s.Number);
        if (s.PartyType == "Customer" || plan.AttachPartyId != null) CustomerEvents.RaiseCustomersChanged();
        else if (s.PartyType == "Supplier") SupplierEvents.RaiseSuppliersChanged();
    }

    /// <summary>
    /// The test hook runs before the step, so a hook that throws also skips that step. Failures are
    /// logged as warnings, and a failure while logging is swallowed.
    /// </summary>
    private static void Step(string stage, string number, Action step)
    {
        try { AfterCommitForTest?.Invoke(stage); step(); }
        catch (Exception ex)
        {
            try { Diagnostics.AppLog.Warn("Edit", $"بعد التزام تعديل {number} فشلت مرحلة «{stage}» (التعديل تمّ)", ex); }
            catch { }
        }
    }

    /// <summary>
    /// Logging errors are swallowed so that reporting a failed edit can never throw.
    /// </summary>
    private static void LogFailure(DeleteTarget target, Exception ex)
    {
        try { Diagnostics.AppLog.Warn("Edit", $"تعذّر تعديل {target.Kind} {target.Id} — لم يُلتزم بشيء", ex); }
        catch { }
    }

    /// <summary>
    /// Follows InnerException to the deepest exception. For example, a wrapper around an update
    /// error around a SQL error yields the SQL error.
    /// </summary>
    private static Exception Innermost(Exception ex)
    {
        while (ex.InnerException != null) ex = ex.InnerException;
        return ex;
    }

    /// <summary>
    /// Always sets context.Now. A new date is normalised by ForEdit, and a rejected date or one
    /// equal to the stored date stops here. Otherwise it finds the closed shift for the new date
    /// and pins the original cash when the old shift was closed and the new date falls in a
    /// different session or in none.
    /// </summary>
    private async Task LoadDateContextAsync(DocumentEditRequest request, DeletedDocumentSnapshot snap,
                                            EditContext context)
    {
        context.Now = Now;
        if (request.NewDate == null) return;
        var date = DocumentDateRule.ForEdit(request.NewDate, snap.Date, context.Now);
        if (date == null || date.Value == snap.Date) return;
        context.NewDateShift = await DrawerLedger.TryFindClosedShiftAsync(_context, snap.UserId, date.Value);
        // ═══ تثبيت وضع النقد الأصلي لأثر الحركة المنقولة ═══
        if (context.ClosedShift != null
            && context.ClosedShift.SessionId != context.NewDateShift?.SessionId)
            context.PinnedCash = await DrawerLedger.PinnedCashAsync(
                _context, DrawerDocumentOf(snap, null), context.ClosedShift, DocumentEditPlanner.IsEntry(snap.Kind));
    }

    /// <summary>
    /// A given partyName overrides the snapshot's party. OpenAsync's plan uses the original name,
    /// while shift moves use the attached party's name.
    /// </summary>
    private static DrawerDocument DrawerDocumentOf(DeletedDocumentSnapshot s, string? partyName)
    {
        return new DrawerDocument(
            DrawerRules.DocTypeOf(s.Kind, s.Ledger.FirstOrDefault()?.Type), s.Id, s.Number, partyName ?? s.PartyName);
    }

    /// <summary>
    /// Requires plan.NewDate to be set. The reason text records both the old and the new day.
    /// </summary>
    private void AddShiftMoveRows(DocumentEditPlan plan, DateTime now)
    {
        var s = plan.Before;
        var reason = $"نُقل تاريخه من {DocumentDeleteRules.Day(s.Date)} إلى {DocumentDeleteRules.Day(plan.NewDate!.Value)}";
        DrawerLedger.AddShiftMove(_context, plan.ShiftMove, DrawerDocumentOf(s, plan.AttachPartyName),
            reason, now);
    }

    /// <summary>
    /// Confirms a changed entry date by reading the first ledger row the plan did not delete and
    /// accepting a stored date within 10 ms. When no row survives, FirstOrDefault yields 0 and the
    /// date counts as saved.
    /// </summary>
    private static async Task<bool> EntryDateSavedAsync(AppDbContext db, DocumentEditPlan plan)
    {
        if (plan.NewDate == null) return true;
        var date = plan.NewDate.Value;
        var deleted = plan.Ledger.Where(o => o.Action == EditRowAction.Delete && o.RowId != null)
            .Select(o => o.RowId!.Value).ToHashSet();
        var rowId = plan.Before.Ledger.Select(r => r.Id).FirstOrDefault(i => !deleted.Contains(i));
        if (rowId == 0) return true;
        DateTime? stored;
        if (plan.Before.Kind == "CustomerEntry")
            stored = await (from t in db.CustomerTransactions.AsNoTracking()
                            where t.Id == rowId select (DateTime?)t.TransactionDate).FirstOrDefaultAsync();
        else
            stored = await (from t in db.SupplierTransactions.AsNoTracking()
                            where t.Id == rowId select (DateTime?)t.TransactionDate).FirstOrDefaultAsync();
        return stored.HasValue && Math.Abs((stored.Value - date).TotalMilliseconds) <= 10;
    }

    /// <summary>تحميل الزبون أو المورد المنقول إليه.</summary>
    private async Task LoadMoveContextAsync(DocumentEditRequest request, DeletedDocumentSnapshot snap, EditContext context)
    {
        // No move requested leaves MoveParty null.
        if (request.MoveToPartyId == null) return;
        var partyId = request.MoveToPartyId.Value;
        // Customers are found whatever their status, but suppliers must be active. An inactive or
        // missing party leaves MoveParty null.
        if (DocumentDeleteRules.IsCustomerSide(snap.Kind))
        {
            var c = await _context.Customers.AsNoTracking().Where(x => x.Id == partyId)
                .Select(x => new {x.Id, x.Name, x.Phone, x.Balance}).FirstOrDefaultAsync();
            if (c != null) context.MoveParty = new EditParty(c.Id, c.Name, c.Phone, c.Balance);
        }
        else
        {
            var s = await (from x in _context.Suppliers.AsNoTracking()
                           where x.Id == partyId && x.IsActive
                           select new {x.Id, x.Name, x.Phone, x.Balance}).FirstOrDefaultAsync();
            if (s != null) context.MoveParty = new EditParty(s.Id, s.Name, s.Phone, s.Balance);
        }
    }

    /// <summary>
    /// Writes the move to the audit log under the original party's id, and only when the plan moved
    /// the document.
    /// </summary>
    private async Task LogMovedAsync(DocumentEditPlan plan, string recordJson)
    {
        if (plan.Moved)
            await AuditService.LogWithContextAsync(_context, "DocumentMoved",
                DocumentDeleteRules.IsCustomerSide(plan.Before.Kind) ? "Customer" : "Supplier",
                plan.Before.PartyId, plan.Before.Number, recordJson);
    }

    /// <summary>
    /// Confirms a move by checking that the first surviving ledger row now belongs to the target
    /// party. It returns true when there is no move or no row survives.
    /// </summary>
    private static async Task<bool> EntryOwnerSavedAsync(AppDbContext db, DocumentEditPlan plan)
    {
        if (plan.MovePartyId == null) return true;
        var to = plan.MovePartyId.Value;
        var deleted = plan.Ledger.Where(o => o.Action == EditRowAction.Delete && o.RowId != null)
            .Select(o => o.RowId!.Value).ToHashSet();
        var rowId = plan.Before.Ledger.Select(r => r.Id).FirstOrDefault(i => !deleted.Contains(i));
        if (rowId == 0) return true;
        int? owner;
        if (plan.Before.Kind == "CustomerEntry")
            owner = await (from t in db.CustomerTransactions.AsNoTracking()
                           where t.Id == rowId select (int?)t.CustomerId).FirstOrDefaultAsync();
        else
            owner = await (from t in db.SupplierTransactions.AsNoTracking()
                           where t.Id == rowId select (int?)t.SupplierId).FirstOrDefaultAsync();
        return owner == to;
    }

    /// <summary>
    /// Resets the gateway test on every call so a previous request's settings never carry over. A
    /// test override wins, and a failure reading settings leaves every service marked as not a
    /// gateway.
    /// </summary>
    private void PrepareGatewayCheck(DocumentEditRequest request)
    {
        _isGateway = _ => false;
        if (request?.Payment?.ServiceId == null) return;
        if (DPayGateways.LiveForTest != null)
        {
            _isGateway = DPayGateways.LiveForTest;
            return;
        }
        try
        {
            var settings = DPaySettingsStore.Get();
            _isGateway = name => DPayGateways.IsLive(name, settings);
        }
        catch { }
    }

    /// <summary>
    /// The payment service is loaded even when inactive, and its IsActive flag is passed on. An
    /// attached customer is loaded only when the request names one.
    /// </summary>
    private async Task LoadPaymentContextAsync(DocumentEditRequest request, EditContext context)
    {
        var serviceId = request.Payment?.ServiceId;
        if (serviceId != null)
        {
            var id = serviceId.Value;
            var service = await _context.Services.AsNoTracking().Where(s => s.Id == id)
                .Select(s => new {s.Id, s.Name, s.IsActive}).FirstOrDefaultAsync();
            if (service != null)
                context.PaymentService = new EditPaymentService(service.Id, service.Name,
                    _isGateway(service.Name), service.IsActive);
        }

        var attachId = request.AttachCustomerId;
        if (attachId != null)
        {
            var customerId = attachId.Value;
            var customer = await _context.Customers.AsNoTracking().Where(c => c.Id == customerId)
                .Select(c => new {c.Id, c.Name, c.Phone, c.Balance}).FirstOrDefaultAsync();
            if (customer != null)
                context.AttachParty = new EditParty(customer.Id, customer.Name, customer.Phone, customer.Balance);
        }
    }

    /// <summary>يتحقّق هل حُفظ التعديل فعلًا حين لم يُعرف مصير الالتزام.</summary>
    private static async Task<bool> IsSavedAsync(AppDbContext db, DocumentEditPlan plan, DateTime now)
    {
        var id = plan.Before.Id;
        DateTime? stamp = null;
        switch (plan.Before.Kind)
        {
            case "Sale":
                stamp = await db.Sales.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => (DateTime?)x.UpdatedAt).FirstOrDefaultAsync();
                break;
            case "SaleReturn":
                stamp = await db.Returns.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => (DateTime?)x.UpdatedAt).FirstOrDefaultAsync();
                break;
            case "PurchaseReturn":
                stamp = await db.PurchaseReturns.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => (DateTime?)x.UpdatedAt).FirstOrDefaultAsync();
                break;
            case "StockTransfer":
                stamp = await db.StockTransfers.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => (DateTime?)x.UpdatedAt).FirstOrDefaultAsync();
                break;
            case "DamagedGoods":
                stamp = await db.DamagedGoods.AsNoTracking().Where(x => x.Id == id)
                    .Select(x => (DateTime?)x.UpdatedAt).FirstOrDefaultAsync();
                break;
        }

        if (!DocumentEditPlanner.IsEntry(plan.Before.Kind))
            return stamp.HasValue && Math.Abs((stamp.Value - now).TotalMilliseconds) <= 10;

        var customer = plan.Before.Kind == "CustomerEntry";
        foreach (var op in plan.Ledger)
        {
            // Kept rows were not written, so they prove nothing and are skipped.
            if (op.Action == EditRowAction.None) continue;
            var number = op.Number;
            var type = op.Type;
            var rowId = op.RowId.GetValueOrDefault();
            // Existing rows are read by id. New rows have no id yet, so they are found by number
            // and type.
            var row = op.RowId != null
                ? customer
                    ? await db.CustomerTransactions.AsNoTracking().Where(t => t.Id == rowId)
                        .Select(t => new {t.Amount, t.TransactionType, t.PaymentMethod}).FirstOrDefaultAsync()
                    : await db.SupplierTransactions.AsNoTracking().Where(t => t.Id == rowId)
                        .Select(t => new {t.Amount, t.TransactionType, t.PaymentMethod}).FirstOrDefaultAsync()
                : customer
                    ? await db.CustomerTransactions.AsNoTracking()
                        .Where(t => t.TransactionNumber == number && t.TransactionType == type)
                        .Select(t => new {t.Amount, t.TransactionType, t.PaymentMethod}).FirstOrDefaultAsync()
                    : await db.SupplierTransactions.AsNoTracking()
                        .Where(t => t.TransactionNumber == number && t.TransactionType == type)
                        .Select(t => new {t.Amount, t.TransactionType, t.PaymentMethod}).FirstOrDefaultAsync();

            // A deleted row must be gone. If it is still present, the edit did not land.
            if (op.Action == EditRowAction.Delete)
            {
                if (row == null) continue;
                return false;
            }
            // Written rows must carry the planned amount. Reshaped rows must also carry the
            // planned type and payment method.
            if (row == null || row.Amount != op.Amount) return false;
            if (op.Reshape && (row.TransactionType != op.Type || row.PaymentMethod != op.PaymentMethod))
                return false;
        }

        // After every row matches, the moved date and the new owner must also be stored.
        return await EntryDateSavedAsync(db, plan) && await EntryOwnerSavedAsync(db, plan);
    }

    /// <summary>
    /// Rebuilds the version list from DocumentEdit audit rows for this document's entity type and
    /// number. A missing document gives an empty list, and a failed creator lookup leaves the
    /// creator null.
    /// </summary>
    public async Task<List<DocumentVersionInfo>> GetVersionsAsync(DeleteTarget target)
    {
        var loaded = await _documents.LoadForEditAsync(target);
        if (loaded == null) return new List<DocumentVersionInfo>();
        var (_, snap, _) = loaded.Value;

        string? creator = null;
        if (snap.UserId is int userId && userId > 0)
        {
            try
            {
                creator = await _context.Users.AsNoTracking().Where(u => u.Id == userId)
                    .Select(u => u.Username).FirstOrDefaultAsync();
            }
            catch { }
        }

        var edits = new List<(DateTime, string?, DocumentEditRecord)>();
        // Uses the context's own connection, opening it only if it is closed and closing it only
        // if it was opened here, so a connection or transaction in use elsewhere is left as it
        // was.
        var connection = _context.Database.GetDbConnection();
        var openedHere = false;
        try
        {
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
                openedHere = true;
            }
            using var cmd = connection.CreateCommand();
            // Enlists the command in any current transaction. Microsoft.Data.SqlClient rejects a
            // command without it while the connection has an open transaction.
            cmd.Transaction = _context.Database.CurrentTransaction?.GetDbTransaction();
            cmd.CommandText = @"
                    SELECT Details, UserName, CreatedAt
                    FROM AuditLog
                    WHERE Action = @action AND EntityType = @entityType AND EntityName = @number
                    ORDER BY CreatedAt, Id";

            void AddParameter(string name, object? value)
            {
                var parameter = cmd.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value;
                cmd.Parameters.Add(parameter);
            }

            AddParameter("@action", "DocumentEdit");
            AddParameter("@entityType", AuditEntity(snap.Kind));
            AddParameter("@number", snap.Number);

            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var record = DocumentEditPlanner.TryParseRecord(reader.IsDBNull(0) ? null : reader.GetString(0));
                // Rows whose details cannot be parsed, or that belong to another kind sharing the
                // same entity type and number, are skipped.
                if (record == null || record.DocKind != snap.Kind) continue;
                var at = DateTime.MinValue;
                if (!reader.IsDBNull(2))
                {
                    // Some providers return CreatedAt as text, so a failed typed read falls back
                    // to parsing. An unparsable value stays at DateTime.MinValue.
                    try { at = reader.GetDateTime(2); }
                    catch
                    {
                        if (DateTime.TryParse(reader.GetValue(2)?.ToString(), out var parsed)) at = parsed;
                    }
                }
                edits.Add((at, reader.IsDBNull(1) ? null : reader.GetString(1), record));
            }
        }
        catch { }
        finally
        {
            if (openedHere)
            {
                try { await connection.CloseAsync(); } catch { }
            }
        }
        // Any read error is swallowed above, so the versions are built from whatever rows were
        // read before it.
        return DocumentEditPlanner.BuildVersions(edits, snap.Date, creator, snap.Total);
    }
}
