/*
 * Decides how an AI-extracted draft line links to a product, using a fixed priority: an earlier
 * confirmation first, then a confirmed new-product memo, then the supplier code memory, then the
 * phonetic suggestion. Resolve builds the first decision. YieldToConfirmed and
 * DemoteIfProductMissing then adjust it using the products confirmed on other lines and whether
 * the confirmed product still exists. Source records which rule won, and only Confirmed and
 * NewProduct decisions are marked IsScanned.
 */
using System;
using System.Collections.Generic;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// قرار ربط سطرٍ من مسودة الذكاء بصنفٍ في فاتورة الشراء:
    /// تأكيدٌ سابق أولاً — ثمّ رمز المورد المحفوظ — ثمّ المطابقة الصوتية.
    /// </summary>
    public readonly struct DraftLinkDecision
    {
        /// <summary>
        /// All seven values are set in one tuple assignment, and the struct exposes them through
        /// getters only.
        /// </summary>
        public DraftLinkDecision(int? productId, bool isScanned, string? verdict, string? reason, DraftLinkSource source,
            string? newBarcode = null, string? newName = null)
            => (ProductId, IsScanned, Verdict, Reason, Source, NewBarcode, NewName)
                = (productId, isScanned, verdict, reason, source, newBarcode, newName);

        /// <summary>الصنف المقرّر ربطه؛ null ⇒ سطر غير مربوط بصنف.</summary>
        public int? ProductId { get; }

        /// <summary>مؤكَّدٌ سابقاً — مربوطٌ فوراً، الباقي ينتظر الموافقة.</summary>
        public bool IsScanned { get; }

        /// <summary>حكم الذاكرة المحفوظ أو الحكم الأولي.</summary>
        public string? Verdict { get; }

        /// <summary>سبب الحكم.</summary>
        public string? Reason { get; }

        /// <summary>مصدر القرار — يُكتب في «مَن ربط ولماذا».</summary>
        public DraftLinkSource Source { get; }

        /// <summary>باركود الصنف الجديد المحفوظ للسطر، إن كان السطر صنفاً جديداً.</summary>
        public string? NewBarcode { get; }

        /// <summary>اسم الصنف الجديد المحفوظ للسطر، إن كان السطر صنفاً جديداً.</summary>
        public string? NewName { get; }
    }

    /// <summary>
    /// A new-product line keeps its name in the saved reason. NewProductMemo writes the trimmed
    /// name there, and Resolve reads it back as NewName together with the saved barcode. A
    /// codeProductId of 0 or less means there is no supplier code memory.
    /// </summary>
    public static class DraftLineLinkResolver
    {
        /// <summary>
        /// Saved verdicts are compared with these strings by exact value. For example, Resolve
        /// treats a line as a new product only when its saved verdict equals VerdictNewProduct.
        /// </summary>
        public const string VerdictScanned = "ممسوح";
        public const string VerdictRemembered = "محفوظ";
        public const string VerdictUnsure = "غير مؤكّد";
        public const string VerdictLinked = "مربوط يدوياً";
        public const string VerdictNewProduct = "منتج جديد";
        /// <summary>
        /// These reason texts go onto the decision: ReasonMissingProduct when a confirmed link is
        /// demoted, and ReasonYielded when a candidate link is dropped.
        /// </summary>
        public const string ReasonMissingProduct = "الصنف المؤكَّد سابقاً لم يعد موجوداً — أعِد ربطه";
        public const string ReasonYielded = "صنفه المرشَّح ربطه الموظف بسطرٍ آخر — اربطه بزرّ «+»";

        /// <param name="isConfirmed">السطر مؤكَّدٌ من قبل.</param>
        /// <param name="confirmedProductId">معرّف المؤكَّد، أو null إن لا صنف مربوطاً.</param>
        /// <param name="savedBarcode">الباركود المحفوظ للسطر.</param>
        /// <param name="savedVerdict">الحكم المحفوظ.</param>
        /// <param name="savedReason">سبب الحكم المحفوظ.</param>
        /// <param name="codeProductId">معرّف الصنف المرجعي حسب رموز المورد (0 إن لم يوجد).</param>
        /// <param name="codeTimesConfirmed">عدد مرات التأكيد حسب رموز المورد.</param>
        /// <param name="suggestedProductId">الصنف المقترح بالمطابقة الصوتية.</param>
        /// <param name="suggestedVerdict">الحكم الأولي للمطابقة.</param>
        public static DraftLinkDecision Resolve(
            bool isConfirmed, int? confirmedProductId, string? savedBarcode, string? savedVerdict, string? savedReason,
            int codeProductId, int codeTimesConfirmed,
            int? suggestedProductId, string? suggestedVerdict)
        {
            // الربط مؤكَّد مسبقاً ⇒ لا يُغيَّر ولو اختلف الباركود لاحقاً.
            if (isConfirmed && confirmedProductId.HasValue && confirmedProductId.Value > 0)
                return new DraftLinkDecision(confirmedProductId.Value, true,
                    string.IsNullOrWhiteSpace(savedVerdict) ? VerdictScanned : savedVerdict, savedReason, DraftLinkSource.Confirmed);

            // سطرٌ مؤكَّدٌ صنفاً جديداً بباركودٍ واسمٍ محفوظين.
            if (isConfirmed && savedVerdict == VerdictNewProduct
                && !string.IsNullOrWhiteSpace(savedBarcode) && !string.IsNullOrWhiteSpace(savedReason))
                return new DraftLinkDecision(null, true, VerdictNewProduct, savedReason, DraftLinkSource.NewProduct,
                    savedBarcode.Trim(), savedReason.Trim());

            // رمز مورد محفوظ ⇒ ذاكرة من فواتير سابقة.
            if (codeProductId > 0)
                return new DraftLinkDecision(codeProductId, false, VerdictRemembered,
                    $"ربط محفوظ من فواتير سابقة (تأكّد {codeTimesConfirmed} مرّة)", DraftLinkSource.SupplierCode);

            // لا ذاكرة ⇒ حكم المطابقة الصوتية الأولي.
            return new DraftLinkDecision(suggestedProductId, false,
                suggestedVerdict, savedReason,
                (suggestedProductId ?? 0) > 0 ? DraftLinkSource.Suggestion : DraftLinkSource.None);
        }

        /// <summary>ربطٌ مرشَّح (رمز مورد أو مطابقة صوتية) لصنفٍ أكّده الموظف في سطرٍ آخر ⇒ يتنازل ويبقى السطر بلا ربط.</summary>
        public static DraftLinkDecision YieldToConfirmed(DraftLinkDecision d, ISet<int> confirmedElsewhere)
        {
            // Only candidate links from supplier codes or phonetic matching can yield. Confirmed,
            // new-product and unlinked decisions pass through unchanged.
            if (d.Source is not (DraftLinkSource.SupplierCode or DraftLinkSource.Suggestion))
                return d;
            // For example, the supplier code memory proposes product 42, but the clerk has already
            // confirmed 42 on another line. This line then loses its product, verdict and source
            // and keeps only ReasonYielded.
            if (d.ProductId is int id && confirmedElsewhere.Contains(id))
                return new DraftLinkDecision(null, false, null, ReasonYielded, DraftLinkSource.None);
            return d;
        }

        /// <summary>الحكم والسبب المحفوظان لسطرٍ صنفٍ جديد.</summary>
        public static (string, string) NewProductMemo(string? name)
            => (VerdictNewProduct, (name ?? string.Empty).Trim());

        /// <summary>ربطٌ مؤكَّد لصنفٍ لم يعد موجوداً ⇒ يعود غير مؤكَّد.</summary>
        public static DraftLinkDecision DemoteIfProductMissing(DraftLinkDecision d, bool productExists)
        {
            // Only a confirmed link to a missing product is demoted. The product id is kept, while
            // IsScanned becomes false, the verdict becomes unsure and the source becomes None.
            if (productExists || d.Source != DraftLinkSource.Confirmed)
                return d;
            return new DraftLinkDecision(d.ProductId, false, VerdictUnsure, ReasonMissingProduct, DraftLinkSource.None);
        }
    }
}
