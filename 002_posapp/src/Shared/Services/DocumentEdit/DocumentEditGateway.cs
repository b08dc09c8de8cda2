/*
 * Defines the data passed between an edit screen and the document edit service, plus a static
 * gateway through which every call goes. A screen calls OpenAsync to get an EditableDocument with
 * its state signature. It then fills a DocumentEditRequest with only what changed and calls
 * PreviewAsync to receive a DocumentEditPlan of line, ledger, stock and drawer effects.
 * UpdateAsync takes the same request with an expected state and the plan's ChangesSignature. Each
 * gateway call runs on the thread pool inside its own service scope.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Services.DocumentEdit
{
    /// <summary>
    /// One editable line as the screen works with it. Adding a product is just
    /// a new line with no <see cref="LineId"/>; the service recognises that as
    /// an insert rather than an update.
    /// </summary>
    public sealed class EditLine
    {
        /// <summary>
        /// The service reads a null here as an insert, so a line meant to update an existing row
        /// must keep that row's id.
        /// </summary>
        public int? LineId { get; set; }
        public int? ProductId { get; set; }
        public int? PackagingId { get; set; }
        /// <summary>
        /// Quantity is a double while Price is a decimal, so fractional quantities are accepted and
        /// money stays exact.
        /// </summary>
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public string? Reason { get; set; }

        /// <summary>
        /// Which packaging the line is in. Defaults to a single piece.
        /// </summary>
        public string PackagingName { get; set; } = "قطعة";
        /// <summary>
        /// Defaults to 1 to pair with the default packaging name above, so a line built without
        /// packaging details stands for single pieces.
        /// </summary>
        public int PackagingUnits { get; set; } = 1;
    }

    /// <summary>
    /// Everything the admin asked to change, in one shot. The screen fills in
    /// only what it changed.
    /// </summary>
    public sealed class DocumentEditRequest
    {
        /// <summary>Document discount. Ignored on a purchase, which has none.</summary>
        public decimal? Discount { get; set; }

        /// <summary>The amount the customer is charged or owed.</summary>
        public decimal? Amount { get; set; }

        /// <summary>New cash part of a split payment: what goes into the drawer
        /// or out of it. The remainder is the credit part.</summary>
        public decimal? CashPart { get; set; }

        /// <summary>New amount paid through a service (a card sold, a prepaid
        /// top-up).</summary>
        public decimal? ServicePart { get; set; }

        /// <summary>True when the request intends to change notes. A bare
        /// <see cref="Notes"/> cannot tell "leave it" from "make it empty".</summary>
        public bool NotesSet { get; set; }
        public string? Notes { get; set; }

        /// <summary>Switch the whole bill between cash, credit and the two
        /// together, keeping its number.</summary>
        public pos_app.Shared.Services.PurchaseEdit.PaymentChange? Payment { get; set; }

        /// <summary>The account to attach when the change to Payment needs
        /// one.</summary>
        public int? AttachCustomerId { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so code reading the lines never meets null
        /// even when the screen added none.
        /// </summary>
        public List<EditLine> Lines { get; set; } = new();

        /// <summary>A new date for the document and its ledger rows. A null
        /// leaves the date where it is.</summary>
        public DateTime? NewDate { get; set; }

        /// <summary>Move a sale to another customer, or a purchase to another
        /// supplier. Null leaves the account where it is.</summary>
        public int? MoveToPartyId { get; set; }

        /// <summary>What the drawer does when the date lands in a closed shift.
        /// Null until the screen has asked and the admin has answered.</summary>
        public pos_app.Shared.Services.Drawer.DrawerChoice? Drawer { get; set; }
    }

    /// <summary>
    /// What one row of the bill is going to be, with the product's identity
    /// carried along as well as the numbers so a report does not have to go back
    /// to the database for it.
    /// </summary>
    public sealed class EditLineOp
    {
        /// <summary>What this row does to the bill.</summary>
        public EditRowAction Action { get; set; }

        public int? LineId { get; set; }
        public int? ProductId { get; set; }
        public int? PackagingId { get; set; }

        /// <summary>True for a service sale, which has no stock behind it.</summary>
        public bool IsCard { get; set; }
        /// <summary>
        /// Each Old value pairs with the same-named value below it, so a report can show a row's
        /// before and after side by side.
        /// </summary>
        public double OldQuantity { get; set; }
        public decimal OldPrice { get; set; }
        public decimal OldDiscountShare { get; set; }
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal DiscountShare { get; set; }
        /// <summary>The product's cost as it stands now.</summary>
        public decimal Cost { get; set; }
        public decimal SalePrice { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string PackagingName { get; set; } = "قطعة";
        public int PackagingUnits { get; set; } = 1;
        public string? OldReason { get; set; }
        public string? Reason { get; set; }

        /// <summary>True for a line that ends up on the document, which is every
        /// line except one that is going.</summary>
        public bool Remains => Action != EditRowAction.Delete;
    }

    /// <summary>
    /// One ledger row this edit will rewrite and the money it moved, before
    /// and after.
    /// </summary>
    public sealed class EditLedgerOp
    {
        /// <summary>Sale, Purchase or DirectPayment.</summary>
        public string Type { get; set; } = string.Empty;

        public int? RowId { get; set; }

        public string Number { get; set; } = string.Empty;
        public decimal OldAmount { get; set; }
        public decimal Amount { get; set; }
        public string? PaymentMethod { get; set; }
        public int? ServiceId { get; set; }
        public decimal CashAmount { get; set; }
        public decimal ServiceAmount { get; set; }

        public decimal OldEffect { get; set; }
        public decimal NewEffect { get; set; }

        /// <summary>True when the change built or scrapped a split, so the row
        /// is replaced rather than updated.</summary>
        public bool Reshape { get; set; }

        /// <summary>Add, Update or Delete.</summary>
        public EditRowAction Action { get; set; }
    }

    /// <summary>
    /// One product's stock moving from one number to another.
    /// </summary>
    public sealed class EditStockMove
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Barcode { get; set; }
        public double Units { get; set; }
        /// <summary>
        /// Before and After are doubles like EditLine.Quantity, so fractional stock levels are
        /// carried without rounding.
        /// </summary>
        public double Before { get; set; }
        public double After { get; set; }
    }

    /// <summary>
    /// What an edit will change, computed against the document as it stood when
    /// the request was read, together with the numbers the screen shows and
    /// what the drawer and every account will say once it is saved.
    /// </summary>
    public sealed class DocumentEditPlan
    {
        /// <summary>
        /// Defaults to a sale with id 0, so Target is never null even before the service fills it
        /// in.
        /// </summary>
        public pos_app.Shared.Services.DocumentDelete.DeleteTarget Target { get; set; } = new(DeleteTargetKind.Sale, 0);
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// The snapshot the plan was computed against. PartyId falls back to its PartyId,
        /// EffectiveDate to its Date, and Drawer takes its UserId for the drawer owner.
        /// </summary>
        public DeletedDocumentSnapshot Before { get; set; } = new();

        /// <summary>
        /// The bill's figures after the edit: total, discount, and the cash, credit and service
        /// parts of the payment.
        /// </summary>
        public decimal NewTotal { get; set; }
        public decimal NewDiscount { get; set; }
        public decimal NewCash { get; set; }
        public decimal NewCredit { get; set; }
        public decimal NewService { get; set; }
        public bool NotesChanged { get; set; }
        public string? NewNotes { get; set; }

        /// <summary>The bill's payment method after this edit: نقدي or آجل.</summary>
        public string NewPaymentMethod { get; set; } = "نقدي";

        /// <summary>True when the edit changed how the bill was paid.</summary>
        public bool PaymentChanged { get; set; }

        /// <summary>The service behind a serviceful bill after this edit, and the
        /// name it goes on the report under. Null when the bill carries no
        /// service at all.</summary>
        public int? NewServiceId { get; set; }
        public string? NewServiceName { get; set; }

        public int? AttachPartyId { get; set; }
        public string? AttachPartyName { get; set; }
        public decimal PartyBalanceBefore { get; set; }

        /// <summary>
        /// MovePartyId also drives Moved and comes first in PartyId. Example: with MovePartyId 5
        /// and AttachPartyId 3, PartyId is 5; with neither set, it is Before.PartyId.
        /// </summary>
        public int? MovePartyId { get; set; }
        public string? MovePartyName { get; set; }

        /// <summary>True when the document changes accounts as well as amount.</summary>
        public bool Moved => MovePartyId.HasValue;

        /// <summary>The balance of the account the document moves to.</summary>
        public decimal MovePartyBalanceBefore { get; set; }

        /// <summary>The document's own balance movement against its old account.</summary>
        public decimal OldPartyDelta { get; set; }

        /// <summary>The account whose balance the edit moves: the one it moved
        /// to, the one it attached to, or the one it began with.</summary>
        public int? PartyId => MovePartyId ?? AttachPartyId ?? Before.PartyId;

        /// <summary>What the receivable or payable moves by.</summary>
        public decimal BalanceDelta { get; set; }

        /// <summary>What the drawer moves by.</summary>
        public decimal DrawerDelta { get; set; }

        /// <summary>The closed shift the bill was counted in, when it is not the
        /// day's own. Null when there is nothing to ask.</summary>
        public pos_app.Shared.Services.Drawer.ClosedShiftRef? ClosedShift { get; set; }

        /// <summary>Where the bill's date moves the document itself to. Null when
        /// the date does not change.</summary>
        public DateTime? NewDate { get; set; }

        /// <summary>The shift the new date lands in, when it is not the day's
        /// own.</summary>
        public pos_app.Shared.Services.Drawer.ClosedShiftRef? NewShift { get; set; }

        /// <summary>True when the bill files under another day.</summary>
        public bool DateChanged => NewDate.HasValue;

        /// <summary>The date every ledger row and the drawer movement answer for
        /// after the edit: the old one when the date did not change.</summary>
        public DateTime EffectiveDate => NewDate ?? Before.Date;

        /// <summary>True when the new date lands in a different shift.</summary>
        public bool MovesShift => NewDate.HasValue
            && ClosedShift?.SessionId != NewShift?.SessionId;

        /// <summary>
        /// The value of the cash counted in the shift the new date lands in,
        /// frozen when that shift is reshaped.
        /// </summary>
        public decimal PinnedCash { get; set; }

        /// <summary>What the shift the bill was counted in moves by.</summary>
        public pos_app.Shared.Services.Drawer.DrawerImpact DrawerMovedOut => ShiftMove.Out;

        /// <summary>What the shift the bill lands in moves by, in the same
        /// terms.</summary>
        public pos_app.Shared.Services.Drawer.DrawerImpact DrawerMovedIn => ShiftMove.In;

        /// <summary>Which balance each of the two figures above is for.</summary>
        public AreaEffect ShiftMoveArea { get; set; }

        /// <summary>The drawer movement this document has right now. When the
        /// bill moves to another shift no further drawer cash comes out, so
        /// it is not counted twice.</summary>
        public pos_app.Shared.Services.Drawer.DrawerImpact Drawer
        {
            // MovesShift is true only when NewDate is set and the two shifts' session ids differ.
            // With no closed shift on either side, both ids are null and compare equal, so a date
            // change within the day's own shift keeps the normal leg below.
            get
            {
                // No further drawer leg: what the bill leaves behind lands in
                // the shift it moved to, so moving the old shift's cash too
                // would count it twice.
                if (MovesShift)
                    return new pos_app.Shared.Services.Drawer.DrawerImpact(
                        0m, pos_app.Shared.Services.Drawer.DrawerLedger.Owner(Before.UserId),
                        EffectiveDate, null);
                // The leg carries DrawerDelta dated EffectiveDate. ClosedShift is attached only
                // when the delta is non-zero, so a zero movement never points at a closed shift.
                return new pos_app.Shared.Services.Drawer.DrawerImpact(
                    DrawerDelta,
                    pos_app.Shared.Services.Drawer.DrawerLedger.Owner(Before.UserId),
                    EffectiveDate,
                    DrawerDelta != 0 ? ClosedShift : null);
            }
        }

        /// <summary>
        /// These lists are get-only and start empty, so the service fills them in place rather than
        /// replacing them.
        /// </summary>
        public List<EditLineOp> Lines { get; } = new();
        public List<EditLedgerOp> Ledger { get; } = new();
        public List<EditStockMove> Stock { get; } = new();

        public int MoneyChangesFrom { get; set; }

        /// <summary>
        /// Cash movements posted to the drawer the bill was counted in, which
        /// move with the bill when its date changes shift. None when there is
        /// no such movement.
        /// </summary>
        public pos_app.Shared.Services.Drawer.ShiftMove ShiftMove { get; set; } =
            pos_app.Shared.Services.Drawer.ShiftMove.None;

        /// <summary>What the edit adds and removes on each area.</summary>
        public List<AreaEffect> Areas { get; } = new();

        /// <summary>
        /// HasChanges counts Changes alone, so a plan with only warnings or a BlockingError still
        /// reports no changes.
        /// </summary>
        public List<string> Changes { get; } = new();
        public List<string> Warnings { get; } = new();

        /// <summary>Why the apply must not run. Null when the plan is safe to
        /// apply.</summary>
        public string? BlockingError { get; set; }

        /// <summary>
        /// A fingerprint of what has been decided, which is the lines as well as
        /// the totals.
        /// </summary>
        public string StateSignature { get; set; } = string.Empty;

        /// <summary>True when anything the service would write has changed.</summary>
        public bool HasChanges => Changes.Count > 0;

        /// <summary>
        /// Joins Changes, then Warnings, then BlockingError, with "#" lines between them, so an
        /// entry moving from one list to another still changes the string. It appends a D marker
        /// with the closed shift's session id when the drawer needs a choice, and an M marker with
        /// both session ids when the date changes. UpdateAsync takes this as expectedChanges, so
        /// differing wording, warnings, shift choice or shift move give a different value.
        /// </summary>
        public string ChangesSignature => string.Join("\n", Changes) + "\n#" + string.Join("\n", Warnings) + "\n#" + (BlockingError ?? string.Empty)
            + (Drawer.NeedsChoice ? "\n#D" + ClosedShift!.SessionId : string.Empty)
            + (DateChanged ? "\n#M" + ClosedShift?.SessionId + ":" + NewShift?.SessionId : string.Empty);
    }

    /// <summary>
    /// Plan defaults to null, so a result can be built from Success and Message alone.
    /// </summary>
    public sealed record DocumentEditResult(bool Success, string Message, DocumentEditPlan? Plan = null);

    /// <summary>
    /// What the editor screen is given: the document plus the facts it has to
    /// know before it draws anything, one round trip instead of several.
    /// </summary>
    public sealed class EditableDocument
    {
        public pos_app.Shared.Services.DocumentDelete.DeleteTarget Target { get; init; } = new(DeleteTargetKind.Sale, 0);
        public string Title { get; init; } = string.Empty;
        public DeletedDocumentSnapshot Snapshot { get; init; } = new();
        /// <summary>
        /// Like the plan's StateSignature, this is a fingerprint that a screen can hand back to
        /// UpdateAsync as expectedState.
        /// </summary>
        public string StateSignature { get; init; } = string.Empty;

        /// <summary>The ids of lines that cannot be edited.</summary>
        public HashSet<int> LockedLineIds { get; init; } = new();

        public bool HasLines { get; init; }
        public bool SupportsDiscount { get; init; }
        /// <summary>
        /// An exact, case-sensitive comparison with "Purchase"; every other Kind, sales included,
        /// reads as false.
        /// </summary>
        public bool IsPurchase => Snapshot.Kind == "Purchase";
        public string PaymentRule { get; init; } = string.Empty;

        /// <summary>True when the bill is paid in two parts.</summary>
        public bool IsSplitPayment { get; init; }

        /// <summary>When the bill was last edited, if ever. Null means it has
        /// not been edited since it was issued.</summary>
        public DateTime? Stamp { get; init; }

        /// <summary>Whether this bill's payment method can be switched at all.</summary>
        public bool SupportsPaymentChange { get; init; }

        /// <summary>Why SupportsPaymentChange is false, as the screen shows it,
        /// or null when it is true.</summary>
        public string? PaymentChangeBlock { get; init; }
    }

    /// <summary>
    /// The one entry point both edit screens go through: its own scope per
    /// call, with the service resolved and run off the caller's thread.
    /// </summary>
    public static class DocumentEditGateway
    {
        /// <summary>
        /// When set, RunAsync takes the service from this factory instead of the container and
        /// disposes the returned owner after each call. Being internal, it can be set only from
        /// this assembly and the ones it admits.
        /// </summary>
        internal static Func<(IDocumentEditService Service, IDisposable Owner)>? FactoryForTest { get; set; }

        /// <summary>
        /// OpenAsync, PreviewAsync and UpdateAsync pass exceptions from the service, or from a
        /// missing container, through as a faulted task. Only the version and product reads below
        /// swallow them.
        /// </summary>
        public static Task<(bool Ok, string Message, EditableDocument? Doc)> OpenAsync(DeleteTarget target)
            => RunAsync(s => s.OpenAsync(target));

        /// <summary>Read-only: show the screen what each line would become and
        /// what it would move by, without the admin having to edit and reload.</summary>
        public static Task<DocumentEditResult> PreviewAsync(DeleteTarget target, DocumentEditRequest request)
            => RunAsync(s => s.PreviewAsync(target, request));

        /// <summary>
        /// Apply the request under the signature the plan is based on, so an
        /// edit saved in the meantime is refused rather than overwritten.
        /// </summary>
        public static Task<DocumentEditResult> UpdateAsync(DeleteTarget target, DocumentEditRequest request,
            string expectedState, string expectedChanges)
            => RunAsync(s => s.UpdateAsync(target, request, expectedState, expectedChanges));

        /// <summary>
        /// The log of edits this document has had. A read that fails here
        /// returns an empty list rather than keeping the bill from opening.
        /// </summary>
        public static async Task<List<DocumentVersionInfo>> VersionsAsync(DeleteTarget target)
        {
            try
            {
                // Awaiting inside the try is what lets a failure from the background run land in
                // the catch below.
                return await RunAsync(s => s.GetVersionsAsync(target));
            }
            catch (Exception ex)
            {
                // Best effort: a screen that cannot read its own history still
                // has the bill to edit.
                try { AppLog.Warn("Edit", "تعذّرت قراءة سجلّ التعديلات", ex); } catch { }
                // The log call is wrapped in its own try, so even a failing logger cannot stop
                // this empty list from being returned.
                return new List<DocumentVersionInfo>();
            }
        }

        public static async Task<List<EditProductState>> SearchProductsAsync(string text)
        {
            try
            {
                return await RunAsync(s => s.SearchProductsAsync(text, 12));
            }
            catch (Exception ex)
            {
                // Like VersionsAsync, a failed search is logged, and the screen simply sees no
                // matches.
                try { AppLog.Warn("Edit", "تعذّر البحث عن المنتجات", ex); } catch { }
                return new List<EditProductState>();
            }
        }

        /// <summary>
        /// Task.Run moves the service's work off the caller's thread, including any synchronous
        /// part before its first await, which keeps a WPF screen responsive. Each call gets a fresh
        /// scope, so scoped services are never shared between two calls.
        /// </summary>
        private static Task<T> RunAsync<T>(Func<IDocumentEditService, Task<T>> work)
            => Task.Run(async () =>
            {
                // The test factory is checked first, so when it is set the container is never
                // touched and App.ServiceProvider may be null.
                if (FactoryForTest != null)
                {
                    var (svc, owner) = FactoryForTest();
                    // Dispose runs in finally, after the awaited work finishes or throws.
                    try { return await work(svc); }
                    finally { owner?.Dispose(); }
                }
                // Without a container the task faults with InvalidOperationException. The callers
                // above either pass that to the screen or turn it into an empty list.
                var sp = App.ServiceProvider ?? throw new InvalidOperationException("لا حاوية خدمات");
                // A using declaration inside the async lambda disposes the scope only after the
                // awaited work completes, so the service is never disposed mid-call.
                using var scope = sp.CreateScope();
                return await work(scope.ServiceProvider.GetRequiredService<IDocumentEditService>());
            });
    }
}
