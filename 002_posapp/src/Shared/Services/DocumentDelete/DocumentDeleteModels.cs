/*
 * Data carried between the delete service and its callers: the target, a full snapshot of a
 * deleted document with its lines, ledger rows, stock moves, price reverts and cards, the plan
 * shown before confirmation, the call result, and the row a viewer shows for a deleted document.
 * The snapshot types are plain classes with settable properties and defaults, so they can
 * round-trip through System.Text.Json. Properties absent from stored JSON keep these defaults.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentDelete
{
    /// <summary>
    /// What is about to be deleted.
    /// </summary>
    public sealed record DeleteTarget(DeleteTargetKind Kind, int Id);

    /// <summary>
    /// Everything needed to recreate a document from <c>DeletedDocuments</c>.
    /// </summary>
    public sealed class DeletedDocumentSnapshot
    {
        /// <summary>
        /// A new snapshot starts at 1, and a deserialized one keeps the stored value, or 1 when the
        /// JSON omits the property.
        /// </summary>
        public int Schema { get; set; } = 1;
        public string Kind { get; set; } = string.Empty;
        public string Number { get; set; } = string.Empty;
        public int Id { get; set; }

        public DateTime Date { get; set; }
        public DateTime CreatedAt { get; set; }

        public decimal Total { get; set; }
        public decimal Discount { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal Cash { get; set; }
        public decimal Credit { get; set; }
        public decimal Service { get; set; }
        public int? ServiceId { get; set; }
        public string? ServiceName { get; set; }

        public string? Notes { get; set; }
        public int? UserId { get; set; }
        /// <summary>مرجع سند الدفع المرافق للمستند.</summary>
        public string? PaymentReference { get; set; }

        public string? PartyType { get; set; }
        public int? PartyId { get; set; }
        public string? PartyName { get; set; }
        /// <summary>لقطة هاتف الطرف وقت الحذف.</summary>
        public string? PartyPhone { get; set; }

        public string? TransferType { get; set; }
        public string? BranchName { get; set; }

        public decimal BalanceBefore { get; set; }
        public decimal BalanceAfter { get; set; }

        /// <summary>
        /// The lists start empty, so a snapshot whose JSON omits them still has non-null, empty
        /// lists.
        /// </summary>
        public List<SnapshotLine> Lines { get; set; } = new();
        public List<SnapshotLedgerRow> Ledger { get; set; } = new();
        public List<SnapshotStockMove> Stock { get; set; } = new();
        public List<SnapshotPriceRevert> Prices { get; set; } = new();
        /// <summary>بطاقات كانت في المستند عند الحذف.</summary>
        public List<SnapshotCard> Cards { get; set; } = new();

        public List<string> Effects { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        public int? StampHeirId { get; set; }
        public string? StampHeirNumber { get; set; }
        public DateTime? StampHeirCreatedAt { get; set; }
        public bool StampOrphaned { get; set; }
    }

    public sealed class SnapshotLine
    {
        public int Id { get; set; }
        public int? ProductId { get; set; }
        public string? Barcode { get; set; }
        public string? Name { get; set; }
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal DiscountShare { get; set; }
        public int? PackagingId { get; set; }
        public string? PackagingName { get; set; }
        /// <summary>
        /// Defaults to 1 when a snapshot line leaves it unset or the JSON omits it.
        /// </summary>
        public int PackagingUnits { get; set; } = 1;
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Under WhenWritingDefault a SalePrice of 0 is not written, and reading it back without
        /// the property also gives 0, so zero and absent mean the same here.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public decimal SalePrice { get; set; }

        /// <summary>
        /// A null Reason is likewise left out of the written JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? Reason { get; set; }
    }

    public sealed class SnapshotLedgerRow
    {
        public int Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal CashAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public string? Notes { get; set; }
        public DateTime Date { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? ServiceId { get; set; }
        public string? ServiceName { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// Its effect on the party balance (or treasury for transfers).
        /// </summary>
        public decimal Effect { get; set; }
    }

    public sealed class SnapshotStockMove
    {
        public int ProductId { get; set; }
        public string? Barcode { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Units and the before and after stock values are doubles, matching SnapshotLine.Quantity,
        /// while money fields stay decimal.
        /// </summary>
        public double Units { get; set; }
        /// <summary>Stock before the move was reversed.</summary>
        public double Before { get; set; }
        public double After { get; set; }
    }

    public sealed class SnapshotCard
    {
        /// <summary>
        /// Card ids are long, unlike the int ids used elsewhere in the snapshot.
        /// </summary>
        public long Id { get; set; }
        public int BatchId { get; set; }
        public int DenominationId { get; set; }
    }

    public sealed class SnapshotPriceRevert
    {
        public int ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal OldCost { get; set; }
        /// <summary>Cost the product has now.</summary>
        public decimal NewCost { get; set; }
    }

    /// <summary>خطّة الحذف كما تُعرض في التأكيد وتُنفَّذ بعده.</summary>
    public sealed class DocumentDeletePlan
    {
        /// <summary>
        /// A plan built without a target points to Sale with id 0 rather than null, so Target is
        /// never null.
        /// </summary>
        public DeleteTarget Target { get; init; } = new(DeleteTargetKind.Sale, 0);
        public DeletedDocumentSnapshot Snapshot { get; init; } = new();
        public string Title { get; init; } = string.Empty;
        public decimal BalanceDelta { get; init; }
        /// <summary>Non-null => nothing is deleted until this is resolved.</summary>
        public string? BlockingError { get; init; }
        /// <summary>
        /// Only a null BlockingError allows deletion, so even an empty error string blocks it.
        /// </summary>
        public bool CanDelete => BlockingError == null;
        /// <summary>
        /// Signature the confirmation was made against.
        /// </summary>
        public string Signature { get; init; } = string.Empty;
        /// <summary>
        /// How this document's primary cash channel is reversed.
        /// </summary>
        public DrawerImpact Drawer { get; init; } = DrawerImpact.None;
    }

    /// <summary>
    /// Plan is optional, so a result can report success or failure without carrying a plan.
    /// </summary>
    public sealed record DocumentDeleteResult(bool Success, string Message,
        DocumentDeletePlan? Plan = null);

    /// <summary>A deleted document as shown by the restore window.</summary>
    public sealed class DeletedDocumentInfo
    {
        public int ArchiveId { get; init; }
        public int DocumentId { get; init; }
        public string Kind { get; init; } = string.Empty;
        public string Number { get; init; } = string.Empty;
        public DateTime DeletedAt { get; init; }
        public string? DeletedByName { get; init; }
        /// <summary>Non-null when the document was moved rather than deleted.</summary>
        public string? MovedToName { get; init; }
        /// <summary>
        /// Only a null MovedToName counts as deleted; an empty string still reads as moved.
        /// </summary>
        public bool IsMoved => MovedToName != null;
        /// <summary>Word shown to the user: deleted or moved.</summary>
        public string Word => IsMoved ? "منقول" : "محذوف";
        /// <summary>
        /// Computed on every access from the current DeletedAt, DeletedByName and MovedToName
        /// through DocumentDeleteRules; it is never stored.
        /// </summary>
        public string Tip => IsMoved
            ? DocumentDeleteRules.MovedTip(MovedToName, DeletedAt, DeletedByName)
            : DocumentDeleteRules.DeletedTip(DeletedAt, DeletedByName);

        /// <summary>اللقطة كاملةً.</summary>
        public DeletedDocumentSnapshot Snapshot { get; init; } = new();
    }
}
