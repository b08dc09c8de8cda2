/*
 * Defines two Entity Framework entities: a draft purchase-invoice header and its lines, linked by
 * DraftId. A header starts as Pending. It becomes Used, with PurchaseId filled, or Discarded,
 * through the integer Status constants. Each line keeps the figures read from the paper invoice,
 * the product suggested by matching with its score and reason, and the product a reviewer
 * confirmed. Headers whose Notes start with an auto-save marker get their own display title and
 * subtitle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    /// <summary>
    /// رأسُ فاتورةِ شراءٍ قُرئت بالذكاء الاصطناعي، محفوظةٌ بانتظار تطبيقها.
    /// بعد التطبيق تصبح الحالة Used ويُعبّأ PurchaseId.
    /// </summary>
    [Table("AiPurchaseDrafts")]
    public class AiPurchaseDraft
    {
        /// <summary>
        /// Status is a plain int column. Only these three values have a meaning here, and nothing
        /// in the entity enforces them.
        /// </summary>
        public const int StatusPending   = 0;  // مُعالَجة، بانتظار المصادقة
        public const int StatusUsed      = 1;  // تمّ تسجيلها كفاتورة شراء (PurchaseId معبّأ)
        public const int StatusDiscarded = 2;  // ألغاها المستخدم بدل تطبيقها

        [Key]
        public int Id { get; set; }

        [Required]
        public int SupplierId { get; set; }

        /// <summary>تاريخُ الفاتورة كما كُتب على ورقة المورد.
        /// القيمةُ الافتراضيةُ = الآن.</summary>
        [Required]
        public DateTime InvoiceDate { get; set; } = DateTime.Now;

        [MaxLength(50)]
        public string? SupplierInvoiceNumber { get; set; }

        /// <summary>
        /// Money and quantity columns use decimal(18,3), which keeps three decimal places.
        /// </summary>
        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal PaperTotal { get; set; }

        [Required]
        public int PaperUnits { get; set; }

        [Required]
        public int LinesCount { get; set; }

        [Required]
        public int Status { get; set; }

        public int? PurchaseId { get; set; }

        [MaxLength(500)]
        public string? Notes { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [Required]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        [ForeignKey("SupplierId")]
        public virtual Supplier? Supplier { get; set; }

        public virtual ICollection<AiPurchaseDraftLine> Lines { get; set; }
            = new List<AiPurchaseDraftLine>();

        /// <summary>
        /// Uses an ordinal prefix check on Notes. Null Notes always gives false.
        /// </summary>
        [NotMapped]
        public bool IsAutoSave => Notes != null &&
            Notes.StartsWith("__AUTOSAVE__", StringComparison.Ordinal);

        /// <summary>
        /// For a normal draft, a null SupplierInvoiceNumber joins as empty text, so the title ends
        /// right after the prefix.
        /// </summary>
        [NotMapped]
        public string DisplayTitle => IsAutoSave
            ? "متابعة فاتورةٍ لم تُحفَظ"
            : "فاتورة المورد رقم " + SupplierInvoiceNumber;

        [NotMapped]
        public string DisplaySubtitle => IsAutoSave
            ? $"{LinesCount} صنفاً · حُفظت تلقائياً عند الإغلاق"
            : $"{LinesCount} صنفاً · تاريخ {InvoiceDate:yyyy-MM-dd}";
    }

    /// <summary>
    /// بندٌ من مسودة فاتورة المورد، كما قرأه الذكاء الاصطناعي،
    /// مع المنتج المقترح بعد المطابقة. عمودُ LineIndex يحفظُ ترتيبَ البنود.
    /// </summary>
    [Table("AiPurchaseDraftLines")]
    public class AiPurchaseDraftLine
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Foreign key to the header, wired through the Draft navigation below.
        /// </summary>
        [Required]
        public int DraftId { get; set; }

        /// <summary>ترتيبُ البند داخل الفاتورة.</summary>
        [Required]
        public int LineIndex { get; set; }

        /// <summary>الرمزُ أو المعرّف الداخليّ للصنف كما ورد في الفاتورة.</summary>
        [MaxLength(50)]
        public string? SupplierCode { get; set; }

        /// <summary>اسمُ الصنف كما ورد في الفاتورة.</summary>
        [MaxLength(250)]
        public string? SupplierItemName { get; set; }

        /// <summary>سعرُ القطعة كما في الفاتورة.</summary>
        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal PiecePrice { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal Quantity { get; set; }

        /// <summary>سعرُ البند كما ورد في الفاتورة.</summary>
        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal PackPrice { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal LineTotal { get; set; }

        /// <summary>معرّف المنتج المُطابَق في النظام (null إذا لم يُطابَق).</summary>
        public int? SuggestedProductId { get; set; }

        /// <summary>باركود المنتج المُطابَق.</summary>
        [MaxLength(100)]
        public string? SuggestedBarcode { get; set; }

        /// <summary>خياراتٌ بديلة مفصولة بفواصل (IDs).</summary>
        [MaxLength(200)]
        public string? AltProductIds { get; set; }

        [Required]
        [Column(TypeName = "decimal(18,3)")]
        public decimal MatchScore { get; set; }

        [MaxLength(20)]
        public string? MatchVerdict { get; set; }

        [MaxLength(300)]
        public string? MatchReason { get; set; }

        /// <summary>
        /// Stored apart from ConfirmedProductId; nothing here keeps the two values consistent.
        /// </summary>
        [Required]
        public bool IsConfirmed { get; set; }

        /// <summary>المنتجُ الذي أكّده المراجع.</summary>
        public int? ConfirmedProductId { get; set; }

        /// <summary>
        /// New lines default to one piece per pack unless the value is set.
        /// </summary>
        [Required]
        public int PackagingUnits { get; set; } = 1;

        [ForeignKey("DraftId")]
        public virtual AiPurchaseDraft? Draft { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [Required]
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }
}
