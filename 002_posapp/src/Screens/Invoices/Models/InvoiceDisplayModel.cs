/*
 * Holds one invoice row for the history grid: customer, amounts, payment kind and the deleted or
 * edited state that the change-marking interface reads. Nothing in the row computes its own
 * totals; loading code fills every settable field and the row only derives flags from them.
 * PaymentMethodFilter is a separate bindable item for a filter list, whose selection and running
 * total raise change notifications so the list updates while it is shown.
 */
namespace pos_app.Screens.Invoices.Models
{
    public class InvoiceDisplayModel : pos_app.Shared.Services.DocumentChanges.IChangeMarkedRow
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime DateTime { get; set; }
        public string CustomerName { get; set; } = "-";
        public string CustomerPhone { get; set; } = "-";
        public string CustomerType { get; set; } = "عادي";
        public int ProductCount { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentMethod { get; set; } = "نقدي";
        public string OperationType { get; set; } = "مبيعات";
        public string Notes { get; set; } = null!;
        public string ServiceName { get; set; } = null!;

        // حقول الوصل التفصيلي إذا كانت الدفعة متعددة
        public decimal CashAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal ServiceAmount { get; set; }

        // البحث في المنتجات
        public string ProductSearchText { get; set; } = string.Empty;
        public string RawPaymentMethod { get; set; } = "نقدي";
        public string MultiPaymentType { get; set; } = "";
        public string PaymentKind { get; set; } = "";
        public int? UserId { get; set; }
        public decimal DisplayAmount { get; set; }
        public string BreakdownText { get; set; } = null!;

        /// <summary>
        /// IsMulti checks RawPaymentMethod, not the display PaymentMethod, against the exact
        /// literal "متعدد", so relabelling PaymentMethod never changes it and any other spelling
        /// gives false.
        /// </summary>
        public bool IsMulti => RawPaymentMethod == "متعدد";
        /// <summary>
        /// False for both null and empty text; BreakdownText starts as null!, so a row that is
        /// never given text hides its breakdown.
        /// </summary>
        public bool ShowBreakdown => !string.IsNullOrEmpty(BreakdownText);

        public bool IsDeleted { get; set; }
        /// <summary>
        /// CanDelete and CanPrint are recomputed on every read, and this class raises no change
        /// notifications, so a bound control won't see IsDeleted or permission changes until the
        /// row is bound again.
        /// </summary>
        public bool CanDelete => !IsDeleted
                                 && Shared.Services.DocumentDelete.DocumentDeleteRules.CurrentUserMayDelete;
        public bool CanPrint => !IsDeleted;
        public int DeletedArchiveId { get; set; }
        
        // 🔵 معلومات الأرقام
        public string ChangeNumber => Shared.Services.DocumentDelete.DocumentDeleteService.StripPart(InvoiceNumber);

        public bool IsEdited { get; set; }
        public string DeletedTip { get; set; } = string.Empty;
        public string EditedTip { get; set; } = string.Empty;
    }
    /// <summary>
    /// Name and Value are plain properties that never notify; only IsSelected and Total refresh
    /// bound controls when set after binding.
    /// </summary>
    public class PaymentMethodFilter : pos_app.Shared.Base.BaseViewModel
    {
        private bool _isSelected;
        private decimal _total;

        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public decimal Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }
    }
}
