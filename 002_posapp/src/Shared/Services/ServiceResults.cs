/*
 * Small result and row shapes the data services hand to their screens: a card reservation and a
 * card import, a telecom company as the cards dialog lists it, a purchase list row, and one line
 * of a supplier's autosaved purchase draft.
 */
namespace pos_app.Shared.Services
{
    /// <summary>نتيجة حجز كرت واحد لبيعه.</summary>
    public sealed class CardReservationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public long CardId { get; set; }
        public string PIN { get; set; } = string.Empty;
        /// <summary>The sales screen's name for <see cref="PIN"/>.</summary>
        public string CardPin => PIN;
        public string CompanyName { get; set; } = string.Empty;
        public decimal DenominationValue { get; set; }
        public decimal SalePrice { get; set; }
    }

    /// <summary>نتيجة استيراد دفعة كروت: عدد المستورد، أو المكرر الذي رفض الملف.</summary>
    public sealed class CardImportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ImportedCount { get; set; }
        public int DuplicateCount { get; set; }
        public List<string> DuplicatePINs { get; set; } = new();
    }

    /// <summary>شركة اتصالات كما تعرضها نافذة الكروت (لا الكيان نفسه).</summary>
    public sealed class TelecomCompanyInfo
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string NameAr { get; set; } = string.Empty;
        public string NameEn { get; set; } = string.Empty;
    }

    /// <summary>سطر خفيف في قائمة فواتير الشراء.</summary>
    public sealed record PurchaseListRow(int Id, string PurchaseNumber, DateTime PurchaseDate,
        string? SupplierName, int ItemsCount, decimal TotalAmount);

    /// <summary>سطر من مسودة الشراء المحفوظة تلقائياً لمورد.</summary>
    public sealed class AutoDraftLine
    {
        public int? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? Barcode { get; set; }
        public decimal Quantity { get; set; }
        public decimal PackPrice { get; set; }
        public int PackagingUnits { get; set; } = 1;
        public decimal PieceSalePrice { get; set; }
    }
}
