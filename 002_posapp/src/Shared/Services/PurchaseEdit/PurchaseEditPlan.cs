/*
 * The outcome of planning one purchase-invoice edit, as PurchaseEditPlanner.Build and
 * PurchaseService fill it: per-product deltas, the old and new totals and payment split, which
 * supplier ledger rows are inserted, updated or deleted, a date or supplier move with the shifts
 * it touches, the drawer movement, and the Arabic change and warning lines the confirmation
 * shows. Also the record stored in the audit log for each saved edit (parsed back by
 * PurchaseEditPlanner.TryParseRecord), the audit rows it is read from, and one numbered version
 * of the invoice's history.
 */
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.PurchaseEdit
{
    /// <summary>One product's part of a purchase edit (its lines grouped).</summary>
    public sealed class ProductDelta
    {
        public int ProductId { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool ExistedBefore { get; set; }
        public bool ExistsAfter { get; set; }
        public decimal OldUnits { get; set; }
        public decimal NewUnits { get; set; }
        public decimal OldPiecePrice { get; set; }
        public decimal NewPiecePrice { get; set; }
        /// <summary>Piece sale price the edited lines ask for; null when none.</summary>
        public decimal? NewSalePrice { get; set; }
        public decimal? CurrentSalePrice { get; set; }
        public decimal? CurrentStock { get; set; }
        public bool IsNewProduct { get; set; }
        /// <summary>A newer purchase set the card's cost, so this edit leaves it.</summary>
        public bool SkipPurchasePriceUpdate { get; set; }
        /// <summary>The product was deleted (maybe merged into a live owner).</summary>
        public bool IsDead { get; set; }
        public int? LiveOwnerId { get; set; }
        public string? LiveOwnerName { get; set; }

        public decimal DeltaUnits => NewUnits - OldUnits;
        public bool IsAdded => !ExistedBefore && ExistsAfter;
        public bool IsRemoved => ExistedBefore && !ExistsAfter;
        public bool QuantityChanged => ExistedBefore && ExistsAfter && DeltaUnits != 0m;
        public bool PriceChanged => ExistedBefore && ExistsAfter && OldPiecePrice != NewPiecePrice;
        /// <summary>Only a live product with both a current and a new sale price that differ.</summary>
        public bool SalePriceChanged => !IsDead && NewSalePrice.HasValue && CurrentSalePrice.HasValue
                                        && NewSalePrice.Value != CurrentSalePrice.Value;
        public bool HasAnyChange => IsAdded || IsRemoved || QuantityChanged || PriceChanged || SalePriceChanged;
        /// <summary>Stock moves unless the product is dead with no live owner.</summary>
        public bool MovesStock => DeltaUnits != 0m && (!IsDead || LiveOwnerId.HasValue);
    }

    /// <summary>What a purchase edit will do, before it is saved.</summary>
    public sealed class PurchaseEditPlan
    {
        public List<ProductDelta> Products { get; } = new();

        public decimal OldTotal { get; set; }
        public decimal NewTotal { get; set; }
        public decimal DeltaTotal => NewTotal - OldTotal;

        public string NewPaymentMethod { get; set; } = "نقدي";
        public bool PaymentChanged { get; set; }
        public decimal OldCredit { get; set; }
        public decimal NewCash { get; set; }
        public decimal NewCredit { get; set; }
        public decimal NewService { get; set; }
        public decimal DeltaCredit => NewCredit - OldCredit;
        public int? NewServiceId { get; set; }
        public string? NewServiceName { get; set; }
        public bool NotesChanged { get; set; }

        /// <summary>What happens to the supplier ledger rows of the invoice.</summary>
        public LedgerAction CreditTx { get; set; }
        public LedgerAction CashTx { get; set; }
        public LedgerAction ServiceTx { get; set; }

        /// <summary>Old cash out minus new cash out: positive means less cash leaves the drawer.</summary>
        public decimal DrawerDelta { get; set; }
        /// <summary>The drawer movement the save books.</summary>
        public DrawerImpact Drawer { get; set; } = DrawerImpact.None;

        /// <summary>Date move: the old day, the new one (null when unchanged) and their shifts.</summary>
        public DateTime OldDate { get; set; }
        public DateTime? NewDate { get; set; }
        public bool DateChanged => NewDate.HasValue;
        public ClosedShiftRef? OldShift { get; set; }
        public ClosedShiftRef? NewShift { get; set; }
        /// <summary>True when the new date lands in a different shift.</summary>
        public bool MovesShift => NewDate.HasValue && OldShift?.SessionId != NewShift?.SessionId;
        public ShiftMove ShiftMove { get; set; } = ShiftMove.None;

        /// <summary>Supplier move: null NewSupplierId means the supplier stays.</summary>
        public int OldSupplierId { get; set; }
        public string? OldSupplierName { get; set; }
        public decimal OldSupplierBalance { get; set; }
        public decimal OldSupplierDelta { get; set; }
        public int? NewSupplierId { get; set; }
        public string? NewSupplierName { get; set; }
        public decimal NewSupplierBalance { get; set; }
        public decimal NewSupplierDelta { get; set; }
        public bool Moved => NewSupplierId.HasValue;
        /// <summary>The invoice as it stood, for the move's audit record.</summary>
        public DeletedDocumentSnapshot? MovedSnapshot { get; set; }

        /// <summary>Products whose stock this edit moves.</summary>
        public int StockTouchedCount => Products.Count(p => p.MovesStock);

        /// <summary>Index in <see cref="Changes"/> where the money lines begin.</summary>
        public int MoneyChangesFrom { get; set; }
        public List<string> Changes { get; } = new();
        public List<string> Warnings { get; } = new();
        /// <summary>Non-null: the edit must not be saved.</summary>
        public string? BlockingError { get; set; }

        public bool HasChanges => Changes.Count > 0;

        /// <summary>Changes, warnings and the blocking error joined, so a save can check it still
        /// matches what was confirmed.</summary>
        public string ChangesSignature => string.Join("\n", Changes) + "\n#" + string.Join("\n", Warnings)
            + "\n#" + (BlockingError ?? string.Empty)
            + (DateChanged ? "\n#M" + OldShift?.SessionId + ":" + NewShift?.SessionId : string.Empty);
    }

    /// <summary>The audit-log record of one saved purchase edit.</summary>
    public sealed class PurchaseEditRecord
    {
        public string Kind { get; set; } = PurchaseEditPlanner.EditAction;
        public string Summary { get; set; } = string.Empty;
        public List<string> Changes { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public PurchaseSnapshot Before { get; set; } = new();
        public PurchaseSnapshot After { get; set; } = new();
        /// <summary>"Date" or "Owner" when only the date or only the supplier changed.</summary>
        public string? Focus { get; set; }
        public DateTime? OldDate { get; set; }
        public DateTime? NewDate { get; set; }
        public string? MovedFromSupplier { get; set; }
        public string? MovedToSupplier { get; set; }
        public decimal OldSupplierDelta { get; set; }
        public decimal NewSupplierDelta { get; set; }
        public decimal OldSupplierBalanceAfter { get; set; }
        public decimal NewSupplierBalanceAfter { get; set; }
    }

    /// <summary>One AuditLog row of a purchase (its creation or an edit).</summary>
    public sealed class PurchaseAuditRow
    {
        public long Id { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? Details { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>One numbered version in a purchase's history.</summary>
    public sealed class PurchaseVersionInfo
    {
        public int Number { get; set; }
        public string Kind { get; set; } = string.Empty;
        public DateTime At { get; set; }
        public string User { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string Summary { get; set; } = string.Empty;
        public List<string> Changes { get; set; } = new();
        public List<string> Warnings { get; set; } = new();

        /// <summary>The creation entry (number 1) is the only one not counted as an edit.</summary>
        public bool IsCreation => Kind == "إنشاء";
        /// <summary>The time as the document versions dialog writes it (12-hour, culture-free).</summary>
        public string AtText => new DocumentEdit.DocumentVersionInfo { At = At }.AtText;
    }
}
