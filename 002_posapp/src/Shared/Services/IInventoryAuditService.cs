/*
 * Declares the stocktaking contract. Audits are created, opened or closed, counted per product
 * from the desktop or from paired phones, and then applied to stock item by item or all at once.
 * SaveCountAsync takes flags that choose between replacing a count and adding to an existing one,
 * and it carries the quantity and name the counter saw. Phones are paired by a token hash and can
 * be given a supervisor role. Reports, progress, remaining products, merge state and close
 * summaries are read-only views of the same audit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public interface IInventoryAuditService
    {
        Task<List<InventoryAudit>> GetAllAuditsAsync();
        Task<(bool success, string message)> AddAuditAsync(string auditName, DateTime auditDate);
        Task<(bool success, string message)> UpdateAuditAsync(int auditId, string auditName, DateTime auditDate);
        Task<(bool success, string message)> DeleteAuditAsync(int auditId);
        /// <summary>
        /// The open flag selects the target status for the audit: true for open, false for closed.
        /// </summary>
        Task<(bool success, string message)> SetAuditStatusAsync(int auditId, bool open);
        Task<List<InventoryAuditItem>> GetAuditedItemsAsync(int auditId);
        /// <summary>
        /// Plain save of one item. The overload below instead adds the new count on top of the
        /// existing one and also reports whether a merge happened.
        /// </summary>
        Task<(bool success, string message)> SaveAuditItemAsync(InventoryAuditItem item);

        /// <summary>Save/Update with "Add Quantity" mode: new count is added on top of existing</summary>
        Task<(bool success, string message, bool wasExisting)> SaveAuditItemWithAddQuantityAsync(InventoryAuditItem item);

        /// <summary>
        /// حفظ عدّ صنف في الجرد
        /// </summary>
        Task<AuditCountSaveResult> SaveCountAsync(int auditId, int productId, double actualQuantity, string uuid, bool replace = false, double? seenQuantity = null, string seenName = null, bool addToExisting = false);
        /// <summary>
        /// Returns the counted lines of one audit for a whole collection of product ids in a single
        /// call.
        /// </summary>
        Task<List<CountedLine>> GetCountedAsync(int auditId, IReadOnlyCollection<int> productIds);
        /// <summary>
        /// Deletes by item id alone. The overload below also takes the quantity and time the user
        /// saw, so the deletion can be checked against them.
        /// </summary>
        Task<(bool success, string message)> DeleteAuditItemAsync(int auditItemId);

        /// <summary>حذف بند الجرد مع التحقق من الكمية المعروضة.</summary>
        Task<(bool Ok, string Message)> DeleteAuditItemAsync(int auditItemId, double? seenQuantity, DateTime? seenAt);

        /// <summary>
        /// معاينة إثبات بند الجرد على المخزون
        /// </summary>
        Task<(StocktakeApplyPreview preview, string error)> GetApplyPreviewAsync(int auditItemId);

        /// <summary>
        /// Writes one audit item into stock, with an optional method string. GetApplyPreviewAsync
        /// above previews the same item before this call changes anything.
        /// </summary>
        Task<(bool success, string message)> ApplyAuditToInventoryAsync(int auditItemId, string? method = null);

        /// <summary>
        /// Works on a whole audit by id and reports through LegacyAutoApplyOutcome instead of the
        /// success tuple used by the other apply methods.
        /// </summary>
        Task<LegacyAutoApplyOutcome> AutoApplyLegacyAsync(int auditId);

        /// <summary>
        /// إثبات بنود الجرد على المخزون — يُرجع عدد البنود التي فشلت
        /// </summary>
        Task<(bool success, string message, int failedCount)> ApplyAllAuditsAsync(int auditId, IReadOnlyList<int>? onlyItemIds = null);

        /// <summary>
        /// تسجيل جهاز هاتف في الجرد
        /// </summary>
        Task<(StocktakeDevice? device, string message)> PairPhoneAsync(int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip);

        /// <summary>
        /// تسجيل جهاز هاتف في الجرد مع خيار الإجبار — يُرجع سبب الرفض إن وُجد
        /// </summary>
        Task<(StocktakeDevice? device, string message, string reason)> PairPhoneAsync(int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip, bool force, System.Func<int, bool> isActiveNow);

        /// <summary>
        /// تسجيل جهاز هاتف في الجرد مع خيار الإجبار ومنح دور المراجعة
        /// </summary>
        Task<(StocktakeDevice? device, string message, string reason)> PairPhoneAsync(int auditId, string name, string tokenHash, string deviceLabel, string userAgent, string ip, bool force, System.Func<int, bool> isActiveNow, bool supervisor);

        /// <summary>منح/سحب دور المراجعة يدوياً.</summary>
        Task<(bool success, string message)> SetPhoneSupervisorAsync(int deviceId, bool supervisor);

        /// <summary>
        /// حالة الجرد للمراجعة
        /// </summary>
        Task<SupervisorState> GetSupervisorStateAsync(int auditId);

        /// <summary>
        /// قائمة الأصناف المعدودة للهاتف
        /// </summary>
        Task<PhoneCountedList> GetPhoneCountedListAsync(int auditId, int deviceId, bool mine, string? query, int limit);

        /// <summary>اسم الجرد + هل هو مفتوح</summary>
        Task<(string Name, bool Open)?> GetAuditHeaderAsync(int auditId);

        /// <summary>الجرود التي فيها أجهزة هاتف نشطة</summary>
        Task<List<int>> GetAuditIdsWithActivePhonesAsync();

        /// <summary>البحث عن جهاز الهاتف ببصمة الرمز</summary>
        Task<PhoneDeviceInfo> FindPhoneByTokenHashAsync(string tokenHash);

        /// <summary>تحديث آخر وصول للهاتف</summary>
        Task TouchPhoneAsync(int deviceId);

        /// <summary>أجهزة الهاتف المسجلة في الجرد</summary>
        Task<List<StocktakeDevice>> GetPhonesAsync(int auditId);

        /// <summary>إلغاء تسجيل الهاتف أو إعادته</summary>
        Task<(bool Success, string Message)> SetPhoneRevokedAsync(int deviceId, bool revoked);

        /// <summary>
        /// Phone lookups are scoped to both the audit and the device. LookupForDesktopAsync takes
        /// only the audit and the barcode.
        /// </summary>
        Task<PhoneLookupResult> LookupForPhoneAsync(int auditId, int deviceId, string barcode);
        /// <summary>
        /// Takes a single PhoneCountRequest object instead of the separate arguments that
        /// SaveCountAsync uses.
        /// </summary>
        Task<PhoneCountResult> SaveCountFromPhoneAsync(PhoneCountRequest request);

        /// <summary>مستبدلات الجرد</summary>
        Task<List<StocktakeReplacedCount>> GetReplacedCountsAsync(int auditId);

        /// <summary>تقرير نتائج الجرد</summary>
        Task<(StocktakeResultReport Report, string Error)> GetResultReportAsync(int auditId);

        /// <summary>نظرة عامة على كل الجرود</summary>
        Task<List<AuditOverviewRow>> GetAuditsOverviewAsync();

        /// <summary>عدادات تقدم الجرد</summary>
        Task<StocktakeProgress> GetProgressAsync(int auditId);

        /// <summary>الأصناف المتبقية دون عدّ في الجرد</summary>
        Task<List<RemainingProduct>> GetRemainingProductsAsync(int auditId);

        /// <summary>الكمية الحالية للصنف في المخزون</summary>
        Task<double?> GetLiveStockAsync(int productId);

        /// <summary>إعادة تسعير صنف معدود (سعر الشراء و/أو البيع)</summary>
        Task<AuditRepriceResult> RepriceCountAsync(int auditId, int productId, bool purchase, bool sale);

        /// <summary>حالة دمج الأصناف في الجرد</summary>
        Task<StocktakeMergeState> GetMergeStateAsync(int auditId);
        /// <summary>
        /// This overload takes audit items the caller has already loaded, as an alternative to the
        /// one-argument form that takes only the audit id.
        /// </summary>
        Task<StocktakeMergeState> GetMergeStateAsync(int auditId, IReadOnlyCollection<InventoryAuditItem> items);

        /// <summary>الصنف الذي دُمج فيه الصنف المعطى</summary>
        Task<(int HostId, string HostName)?> FindAbsorbHostAsync(int productId);

        /// <summary>الأصناف التي دُمجت في الصنف بعد عدّه</summary>
        Task<IReadOnlyList<MergedInAfterCount>> GetMergedInAfterCountAsync(int auditId, int productId, System.DateTime? countedAt);
        /// <summary>البحث عن صنف بالباركود من المكتبي</summary>
        Task<PhoneLookupResult> LookupForDesktopAsync(int auditId, string barcode);
        /// <summary>
        /// The summary is nullable and always comes with a message.
        /// </summary>
        Task<(StocktakeCloseSummary? Summary, string Error)> GetCloseSummaryAsync(int auditId);
        /// <summary>
        /// Zeroes the listed products within one audit. It reports integer progress through the
        /// optional IProgress and can be stopped through the optional cancellation token.
        /// </summary>
        Task<ZeroRemainingOutcome> ZeroProductsAsync(int auditId, IReadOnlyList<int> productIds, System.IProgress<int>? progress = null, System.Threading.CancellationToken cancellation = default);
    }
}
