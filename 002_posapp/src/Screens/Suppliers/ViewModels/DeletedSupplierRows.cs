/*
 * Turns archived snapshots of deleted supplier documents into read-only rows for the credit, cash,
 * services and unified lists. From walks each DeletedDocumentInfo. Every ledger line in its
 * snapshot becomes a credit row plus a matching unified row. A snapshot of kind "Purchase" or
 * "PurchaseReturn" is also rebuilt as a model and routed by its payment method. Every row gets the
 * same marking: its ids are cleared and the document's tip, word and archive id are copied in.
 * That marking is what makes the purchase and credit row models switch off edit, delete and print.
 */
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Screens.Suppliers.ViewModels
{
    public sealed class DeletedSupplierRows
    {
        /// <summary>
        /// A single shared instance whose four lists start empty.
        /// </summary>
        public static readonly DeletedSupplierRows Empty = new();

        public List<SupplierMovementViewModel> Credit { get; } = new();
        public List<PurchaseMovementViewModel> Cash { get; } = new();
        public List<PurchaseMovementViewModel> Services { get; } = new();
        public List<UnifiedMovementViewModel> Unified { get; } = new();

        /// <summary>
        /// Rows are added in document order, with a document's ledger lines before its own rows;
        /// nothing here sorts them. An empty sequence yields four empty lists.
        /// </summary>
        public static DeletedSupplierRows From(IEnumerable<DeletedDocumentInfo> documents)
        {
            var r = new DeletedSupplierRows();
            foreach (var d in documents)
            {
                var snap = d.Snapshot;
                foreach (var l in snap.Ledger)
                {
                    // Rebuilds a live transaction from the snapshot's ledger line so
                    // FromTransaction produces the same type label and service suffix as for live
                    // entries. A blank service name leaves Service null, which lets the legacy
                    // notes tag supply the name.
                    var tx = new Models.SupplierTransaction
                    {
                        Id = l.Id,
                        TransactionNumber = l.Number,
                        TransactionType = l.Type,
                        Amount = l.Amount,
                        PaymentMethod = l.PaymentMethod,
                        Notes = l.Notes,
                        TransactionDate = l.Date,
                        ServiceId = l.ServiceId,
                        Service = string.IsNullOrEmpty(l.ServiceName) ? null : new Models.Service { Name = l.ServiceName }
                    };
                    // A remaining of 0 is passed; RemainingDisplay blanks the value for deleted
                    // rows in any case.
                    var vm = SupplierMovementViewModel.FromTransaction(tx, 0m);
                    // Clearing Id and PurchaseId detaches the row from live records: CanEdit needs
                    // a PurchaseId and CanDelete needs IsDeleted false, so both stay off.
                    vm.Id = 0;
                    vm.PurchaseId = null;
                    vm.IsDeleted = true;
                    vm.DeletedTip = d.Tip;
                    vm.GoneWord = d.Word;
                    vm.DeletedArchiveId = d.ArchiveId;
                    r.Credit.Add(vm);
                    r.Unified.Add(UnifiedMovementViewModel.FromCreditMovement(vm, 0m));
                }

                // Only "Purchase" and "PurchaseReturn" snapshots produce document rows; any other
                // Kind contributes its ledger lines alone.
                if (snap.Kind == "Purchase")
                {
                    // A missing payment method is treated as "نقدي", so such a snapshot lands in
                    // the cash list.
                    var p = new Models.Purchase
                    {
                        PurchaseNumber = snap.Number,
                        PaymentMethod = snap.PaymentMethod ?? "نقدي",
                        TotalAmount = snap.Total,
                        CashAmount = snap.Cash,
                        ServiceAmount = snap.Service,
                        PurchaseDate = snap.Date,
                        Notes = snap.Notes,
                        Service = string.IsNullOrEmpty(snap.ServiceName) ? null : new Models.Service { Name = snap.ServiceName }
                    };
                    // A payment method matching none of the cases adds no document row.
                    switch (p.PaymentMethod)
                    {
                        case "نقدي":
                            r.Cash.Add(Gone(PurchaseMovementViewModel.FromPurchase(p), d));
                            r.Unified.Add(Gone(UnifiedMovementViewModel.FromPurchase(p, 0m), d));
                            break;
                        case "خدمات":
                            r.Services.Add(Gone(PurchaseMovementViewModel.FromPurchase(p), d));
                            r.Unified.Add(Gone(UnifiedMovementViewModel.FromPurchase(p, 0m), d));
                            break;
                        // A split invoice gives one row per non-zero portion, each labelled by
                        // that portion's method. For example, Total 100 with Cash 60 and Service
                        // 40 gives a cash row of 60 and a services row of 40, while Cash 0 would
                        // skip the cash row. No unified row is added in this case.
                        case "متعدد":
                            if (p.CashAmount > 0) r.Cash.Add(Gone(PurchaseMovementViewModel.FromPurchase(p, p.CashAmount, "نقدي"), d));
                            if (p.ServiceAmount > 0) r.Services.Add(Gone(PurchaseMovementViewModel.FromPurchase(p, p.ServiceAmount, "خدمات"), d));
                            break;
                    }
                }
                else if (snap.Kind == "PurchaseReturn")
                {
                    // Mirrors the purchase branch for returns, with the same default method and
                    // the same routing.
                    var p = new Models.PurchaseReturn
                    {
                        ReturnNumber = snap.Number,
                        PaymentMethod = snap.PaymentMethod ?? "نقدي",
                        TotalAmount = snap.Total,
                        CashAmount = snap.Cash,
                        ServiceAmount = snap.Service,
                        ReturnDate = snap.Date,
                        Notes = snap.Notes,
                        Service = string.IsNullOrEmpty(snap.ServiceName) ? null : new Models.Service { Name = snap.ServiceName }
                    };
                    switch (p.PaymentMethod)
                    {
                        case "نقدي":
                            r.Cash.Add(Gone(PurchaseMovementViewModel.FromReturn(p), d));
                            r.Unified.Add(Gone(UnifiedMovementViewModel.FromReturn(p, 0m), d));
                            break;
                        case "خدمات":
                            r.Services.Add(Gone(PurchaseMovementViewModel.FromReturn(p), d));
                            r.Unified.Add(Gone(UnifiedMovementViewModel.FromReturn(p, 0m), d));
                            break;
                        // As with purchases, a split return yields only cash and services rows for
                        // its non-zero portions and no unified row.
                        case "متعدد":
                            if (p.CashAmount > 0) r.Cash.Add(Gone(PurchaseMovementViewModel.FromReturn(p, p.CashAmount, "نقدي"), d));
                            if (p.ServiceAmount > 0) r.Services.Add(Gone(PurchaseMovementViewModel.FromReturn(p, p.ServiceAmount, "خدمات"), d));
                            break;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Marks a rebuilt row as deleted and returns the same instance, so the call can wrap the
        /// factory inline inside Add.
        /// </summary>
        private static PurchaseMovementViewModel Gone(PurchaseMovementViewModel row, DeletedDocumentInfo info)
        {
            row.Id = 0;
            row.PurchaseId = null;
            row.IsDeleted = true;
            row.DeletedTip = info.Tip;
            row.GoneWord = info.Word;
            row.DeletedArchiveId = info.ArchiveId;
            return row;
        }

        /// <summary>
        /// Applies exactly the same marking to a unified row, so credit, purchase and unified rows
        /// of one deleted document carry matching tip, word and archive id.
        /// </summary>
        private static UnifiedMovementViewModel Gone(UnifiedMovementViewModel row, DeletedDocumentInfo info)
        {
            row.Id = 0;
            row.PurchaseId = null;
            row.IsDeleted = true;
            row.DeletedTip = info.Tip;
            row.GoneWord = info.Word;
            row.DeletedArchiveId = info.ArchiveId;
            return row;
        }
    }
}
