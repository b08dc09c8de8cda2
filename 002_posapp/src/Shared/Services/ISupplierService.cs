/*
 * Declares the supplier contract: create, update and delete, including a batch delete that skips
 * suppliers with references. It also covers lookup, search, balance, transactions, old debts and
 * payments, plus ledger and statement views with running balances. Balance, ledger and statement
 * describe the same account with a positive value meaning the supplier owes the shop, and payment
 * and debt display rows feed the invoice screens.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Shared.Services;

public interface ISupplierService
{
    Task<(bool success, string message)> AddSupplierAsync(Supplier supplier);
    Task<(bool success, string message)> UpdateSupplierAsync(Supplier supplier);
    /// <summary>
    /// Single delete reports a message. GetDeletableSupplierIdsAsync lets the screen know ahead of
    /// time which suppliers can be removed, and the batch delete returns how many were deleted and
    /// how many were skipped.
    /// </summary>
    Task<(bool Success, string Message)> DeleteSupplierAsync(int supplierId);
    /// <summary>معرفات الموردين القابلين للحذف (ليس لهم قيود مرجعية) — مسح واحد مجمّع للشاشة.</summary>
    Task<HashSet<int>> GetDeletableSupplierIdsAsync();
    /// <summary>حذف مورّدين عدّة في ترانسكشن واحد: (محذوف، متجاوز لوجود قيود).</summary>
    Task<(int Deleted, int Skipped)> DeleteSuppliersAsync(IEnumerable<int> supplierIds);
    Task<Supplier?> GetSupplierByIdAsync(int supplierId);
    Task<List<Supplier>> GetAllSuppliersAsync();
    Task<List<Supplier>> SearchSuppliersAsync(string query);
    /// <summary>
    /// excludeId leaves the supplier being edited out of the duplicate-name check.
    /// </summary>
    Task<bool> SupplierNameExistsAsync(string name, int? excludeId = null);
    /// <summary>رصيد المورد (موجب = لنا عنده) — المشترك بين الشاشة ونافذة الاختيار.</summary>
    Task<decimal> GetSupplierBalanceAsync(int supplierId);
    /// <summary>
    /// Returns the full transaction list for one supplier. GetTransactionByIdAsync fetches one
    /// entry and returns null when the id is unknown.
    /// </summary>
    Task<List<SupplierTransaction>> GetSupplierTransactionsAsync(int supplierId);
    Task<SupplierTransaction?> GetTransactionByIdAsync(int transactionId);
    /// <summary>تسجيل دين قديم يدوي (مرجع ReferenceName=nul) — مصدر ذروة إيصال الدين
    /// (خاتمة العقدة ‎٤٠٠٠٠٠١٣٣٣). الملاحظة إلزامية مضبوطة طولاً؛ المبلغ موجب.</summary>
    Task<(bool success, string message)> AddOldDebtAsync(int supplierId, decimal amount, string? notes);
    /// <summary>تسجيل سند قبض/دفع أو خصم على المورد: Debit يُبطل الرصيد (INSERT
    /// Ledger JOIN Actors، ترانسكشن، كلا الخصمَين ثابت العلم). المختلط يجزّئ الثابت
    /// بالسعر الفعال: العلم = cashAmount اسماً، وServiceAmount >0 يختم
    /// السند بالمقلوب والأداة الخصم. cash+service في جوهر الثابت ولا علاقة للدفتر
    /// بالثابت (بحثه الخطبة 6: لا ArrivalOrder ملموساً).</summary>
    Task<(bool success, string message)> AddPaymentAsync(int supplierId, decimal amount, string? notes,
        string paymentMethod = "نقدي", int? serviceId = null, decimal cashAmount = 0, decimal serviceAmount = 0);

    /// <summary>دفتر المورد مرتّب زمنياً مع الرصيد الجاري لكل حركة: موجب = لنا عنده.
    /// كل أسطر القيد في يوميته (الثابت قيد مصدر) منطقة حسّه ـ من المصدر القياسي — قاعدة الخطوبة 4000001432: الدفتر
    /// يتطابق مع رصيد المورد المعروض</summary>
    Task<(decimal CurrentBalance, List<LedgerMove> Moves)> GetLedgerAsync(int supplierId);
    /// <summary>بيان لحن البيانات: رصيد ما قبل الفترة + الرصيد الجاري رقماً رقماً في
    /// كل قيد — نفس المصدر القياسي للدفتر+الكشف (قاعدة الخطوبة ‎٤٠٠٠٠٠١٠٠٣).</summary>
    Task<LedgerPeriodBalances> GetStatementBalancesAsync(int supplierId, DateTime? fromDay, DateTime? toDay);
    /// <summary>سجل التسديدات: قيود Ledger بلا فاتورة أصل (لا SourceInvoiceID) ضمن المدى.</summary>
    Task<List<SupplierTransaction>> GetPaymentsByDateRangeAsync(DateTime? fromDate, DateTime? toDate);
    /// <summary>
    /// Payment and debt display rows share the same optional date window and user filter as the
    /// other display-model reads.
    /// </summary>
    Task<List<InvoiceDisplayModel>> GetSupplierPaymentsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);
    Task<List<InvoiceDisplayModel>> GetSupplierDebtsDisplayModelsAsync(DateTime? fromDate, DateTime? toDate, int? userId = null);
}
