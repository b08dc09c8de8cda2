using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using pos_app.Configuration;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة مسوّدات فواتير المشتريات الناتجة عن المسح.
    /// </summary>
    public interface IAiPurchaseDraftService
    {
        /// <summary>
        /// العلامة التي يضعها الحفظ التلقائي في نصّ الملاحظات.
        /// </summary>
        public const string AutoSaveMarker = "__AUTOSAVE__";

		/// <summary>تجلب المسوّدات المعلّقة للمورد المحدّد.</summary>
		Task<List<AiPurchaseDraft>> GetPendingDraftsAsync(int supplierId);

		/// <summary>تجلب سطور المسوّدة.</summary>
		Task<List<AiPurchaseDraftLine>> GetDraftLinesAsync(int draftId);

        /// <summary>خريطة أكواد أصناف المورد: كود المورد ← السجل.</summary>
        Task<Dictionary<string, SupplierProductCode>> GetSupplierCodeMapAsync(int supplierId);

        /// <summary>
        /// إضافة أو تحديث ربط كود صنف المورد بالمنتج.
        /// </summary>
        Task UpsertSupplierCodeAsync(int supplierId, string supplierCode, int productId, string supplierItemName, int packagingUnits, decimal packPrice);

        /// <summary>تعليم المسوّدة بأنها استُخدمت في فاتورة مشتريات.</summary>
        Task MarkDraftUsedAsync(int draftId, int purchaseId);

        /// <summary>تجاهل المسوّدة.</summary>
        Task DiscardDraftAsync(int draftId);

        /// <summary>
        /// حفظ دفعة نتائج المسح للمورد.
        /// </summary>
        Task<int> SaveScanBatchAsync(int supplierId, List<AiScanCapture> scans);

        /// <summary>تحديث سطر مسوّدة.</summary>
        Task SaveDraftLineAsync(int lineId, int? productId, string barcode, decimal quantity, decimal packPrice, int packagingUnits, bool isConfirmed, string? verdict, string? reason);

        /// <summary>حذف سطر مسوّدة.</summary>
        Task DeleteDraftLineAsync(int lineId);

        /// <summary>
        /// حفظ أو تحديث مسوّدة الحفظ التلقائي للمورد.
        /// </summary>
        Task<int> SaveAutoDraftAsync(int supplierId, string notes, List<AutoDraftLine> lines);

        /// <summary>جلب مسوّدة الحفظ التلقائي للمورد.</summary>
        Task<AiPurchaseDraft?> GetAutoDraftAsync(int supplierId);

        /// <summary>حذف مسوّدة الحفظ التلقائي للمورد.</summary>
        Task DeleteAutoDraftAsync(int supplierId);

        /// <summary>تحديث وقت آخر استخدام للمسوّدة.</summary>
        Task TouchDraftAsync(int draftId);
    }
}
