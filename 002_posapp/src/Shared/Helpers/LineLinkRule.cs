/*
 * Pure rules that decide what happens to each invoice or return line, given its own facts and the
 * current stock owner of its barcode, and that build the Arabic texts shown to the user. Decide
 * yields an action and a message per line. DecideVariant settles pending variants when a new
 * product is created, and DuplicateGroups finds repeated lines. The message builders take the
 * collected results as tuples, list them by line index through Describe, and pick singular, dual
 * or plural wording through Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace pos_app.Shared.Helpers
{
    // القواعد الصرفة لربط الأسطر بالأصناف.

    public sealed record LineFacts(
    int Index, int? ProductId, string Barcode, string Name, bool IsNew,
    int? LinkedToProductId,
    IReadOnlyList<(string Name, string Barcode)> PendingVariants);  // أنواعٌ عالَقةٌ

    // وضع الباركود الآن عند من يملكه في المخزون
    public sealed record OwnerFacts(bool ProductAlive, BarcodeMatchKind OwnerKind,
        int OwnerProductId, string OwnerName);

    public static class LineLinkRule
    {
        public const string AutoLinkTitle = "رُبطت أسطرٌ بأصنافٍ موجودة";
        public const string AutoLinkConfirmText = "نعم، احفظ";
        public const string AttentionTitle = "أسطرٌ تحتاج قراراً";
        public const string UnlinkedPaperTitle = "سطورٌ من الورقة بلا صنف";
        public const string UnlinkedPaperConfirmText = "احفظ بدونها";
        public const string LeaveTitle = "الخروج من الشاشة";
        public const string LeaveConfirmText = "اخرج";

        // ربطُ السطر بمالك الباركود في المخزون، وإلا حكمُ السطر نفسه:
        //   • مربوطٌ بصنفٍ ما يزال في المخزون ⇐ يبقى؛ وإن حُذف الصنف وللباركود
        //     مالكٌ ⇐ يُربط به، وإلا ⇐ يحتاج قراراً.
        //   • بلا باركود ⇐ يحتاج قراراً.
        //   • للباركود مالكٌ (صنفٌ أو نوعٌ أو تعبئة) ⇐ يُربط به.
        //   • ليس في المخزون: allowNew=false ⇐ يحتاج قراراً؛ صنفٌ جديدٌ أُضيف
        //     أثناء العمل ⇐ يبقى؛ اسمٌ مكتوب ⇐ MarkNew؛ وإلا ⇐ يحتاج قراراً.
        public static (LineLinkAction Action, string Message) Decide(
            LineFacts line, OwnerFacts owner, bool allowNew = true)
        {
            // A ProductId that is null, zero or negative counts as unlinked.
            bool hasPid = line.ProductId is > 0;
            bool hasBarcode = !string.IsNullOrWhiteSpace(line.Barcode);
            bool hasName = !string.IsNullOrWhiteSpace(line.Name);
            // The barcode has an owner only when the match kind is known and the owner id is
            // positive, so a known kind with id 0 is treated as no owner.
            bool existing = owner.OwnerKind != BarcodeMatchKind.None && owner.OwnerProductId > 0;
            // Linked lines are settled first: while the linked product still exists the barcode is
            // never consulted, even if it now belongs to another product.
            if (hasPid && owner.ProductAlive)
            {
                return (LineLinkAction.Keep, string.Empty);
            }
            // The linked product is gone, so the line is relinked to the barcode owner if there is
            // one and flagged otherwise. The barcode and new-product branches below are never
            // reached for a linked line.
            if (hasPid)
            {
                // الصنف المربوط لم يعُد موجوداً وللباركود مالكٌ ⇐ يُربط السطر به
                if (existing)
                {
                    return (LineLinkAction.LinkExisting,
                        "الصنف الذي كان مربوطاً به دُمج أو حُذف، وباركوده صار في «" + owner.OwnerName + "» — رُبط السطر به");
                }
                return (LineLinkAction.Attention,
                    "الصنف الذي رُبط به السطر حُذف من المخزون بعد إدراجه — احذف السطر أو أضفه من «+ منتج جديد»");
            }
            // This check comes after the linked cases, so an unlinked line with a blank or
            // whitespace barcode is flagged even when it has a name.
            if (!hasBarcode) return (LineLinkAction.Attention, "السطر بلا باركود");
            if (existing)
            {
                // Only the default arm looks at IsNew, to word a product created during this
                // session differently from one already in stock.
                string msg = owner.OwnerKind switch
                {
                    BarcodeMatchKind.Variant => "الباركود صار نوعاً في «" + owner.OwnerName + "»",
                    BarcodeMatchKind.Packaging => "الباركود باركود تعبئةٍ لـ«" + owner.OwnerName + "»",
                    _ => line.IsNew ? "أُضيف «" + owner.OwnerName + "» إلى المخزون أثناء العمل" : "الباركود يخصّ «" + owner.OwnerName + "»",
                };
                return (LineLinkAction.LinkExisting, msg + " — رُبط السطر به");
            }
            // This sits before the IsNew check, so with allowNew false even a product created
            // during the session is flagged when its barcode has no stock owner.
            if (!allowNew) return (LineLinkAction.Attention,
                "الصنف ليس في المخزون، وما لم يُشترَ لا يُرجَع — احذف السطر");
            if (line.IsNew)
            {
                return (LineLinkAction.Keep, string.Empty);
            }
            // Example: an unlinked line with barcode "123" that has no owner, name "Tea", allowNew
            // true and IsNew false gives MarkNew. The same line with a blank name gives Attention.
            return hasName
                ? (LineLinkAction.MarkNew, "باركودٌ ليس في المخزون واسمٌ مكتوب — سيُنشأ صنفاً جديداً")
                : (LineLinkAction.Attention, "لا صنفَ بهذا الباركود في المخزون ولا اسمَ مكتوب — أضفه من «+ منتج جديد» أو احذف السطر");
        }

        // مآل نوعٍ عالقٍ وقت إنشاء الصنف الجديد.
        public enum VariantFate { Create, AlreadyThere, Conflict }

        /// <summary>
        /// Example: owner product 7 and line product 7 give AlreadyThere, and owner 7 with line
        /// product 0 or 9 gives Conflict. Unknown kind or owner id 0 gives Create whatever the line
        /// holds.
        /// </summary>
        public static VariantFate DecideVariant(BarcodeMatchKind ownerKind,
            int ownerProductId, int lineProductId)
        {
            if (ownerKind == BarcodeMatchKind.None || ownerProductId <= 0) return VariantFate.Create;
            if (lineProductId <= 0 || ownerProductId != lineProductId) return VariantFate.Conflict;
            return VariantFate.AlreadyThere;
        }

        // مجموعات الأسطر المتكرّرة: بالصنف المربوط أوّلاً، ثم بالاسم للأسطر غير المربوطة
        // (بلا اعتبارٍ لحالة الأحرف)، مرتّبةً بأوّل سطرٍ في كل مجموعة.
        public static List<List<int>> DuplicateGroups(
            IEnumerable<(int Index, int ProductId, string Name)> lines)
        {
            var all = lines.ToList();
            var byPid = all.Where(l => l.ProductId > 0)
                .GroupBy(l => l.ProductId)
                .Where(g => g.Count() > 1)
                .Select(g => g.Select(l => l.Index).OrderBy(i => i).ToList());
            // Only lines without a positive ProductId are grouped by name, so a linked line never
            // joins a name group. Names are trimmed and compared case-insensitively, blank names
            // are skipped, and a group needs two or more lines.
            var byName = all.Where(l => l.ProductId <= 0 && !string.IsNullOrWhiteSpace(l.Name))
                .GroupBy(l => l.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Select(l => l.Index).OrderBy(i => i).ToList());
            // Example: (1, 5, "a"), (3, 5, "b"), (2, 0, "Tea") and (4, 0, " tea ") give [1,3] by
            // product and [2,4] by name, ordered by first index as [[1,3],[2,4]].
            return byPid.Concat(byName).OrderBy(g => g[0]).ToList();
        }

        // تفاصيل الأسطر سطراً سطراً، مرتّبةً برقم السطر.
        public static string Describe(IEnumerable<(int Index, string Name, string Detail)> problems)
            => string.Join("\n", problems.OrderBy(p => p.Index)
                .Select(p => $"• السطر {p.Index} «{(string.IsNullOrWhiteSpace(p.Name) ? "بلا اسم" : p.Name.Trim())}»: {p.Detail}"));

        // رسالة منع الحفظ حين توجد أسطرٌ تحتاج قراراً.
        public static string AttentionMessage(
            IEnumerable<(int Index, string Name, string Detail)> problems, bool isReturn = false)
        {
            // The list is materialised once, so the count and the listing use the same items. An
            // empty list reads as zero with the few-form noun and an empty listing.
            var list = problems.ToList();
            string kind = isReturn ? "المرتجع" : "الفاتورة";
            // Count(5, ...) gives the number followed by the few form, and Count(11, ...) the
            // number followed by the many form. For 1 and 2 Count returns the bare singular or
            // dual word with no number.
            string head = list.Count == 1 ? "لا يمكن حفظ " + kind + ": سطرٌ واحد يحتاج قراراً"
                : $"لا يمكن حفظ {kind}: {Count(list.Count, "سطر", "سطران", "أسطر", "سطراً")} تحتاج قراراً";
            return head + "\n\n" + Describe(list) + "\n\nالأسطر مُضاءةٌ بالأصفر في الجدول، والمؤشّر على أوّلها.";
        }

        // تأكيدٌ قبل حفظ الأسطر التي رُبطت تلقائياً بأصنافٍ موجودة.
        public static string AutoLinkMessage(
            IEnumerable<(int Index, string Name, string Product)> links)
        {
            // The Product field fills Describe's detail slot, so each bullet shows the linked
            // stock product after the colon.
            var list = links.ToList();
            string head = list.Count == 1
                ? "سطرٌ واحد رُبط تلقائياً بصنفٍ موجود في المخزون:"
                : Count(list.Count, "سطر", "سطران", "أسطر", "سطراً") + " رُبطت تلقائياً بأصنافٍ موجودة في المخزون:";
            return head + "\n\n" + Describe(list) + "\n\nتُحفظ الكميات على هذه الأصناف. أتُكمل الحفظ؟";
        }
        /// <summary>
        /// Rows carry no detail and are built here rather than through Describe, with the same
        /// blank-name fallback and index ordering.
        /// </summary>
        public static string UnlinkedPaperMessage(IEnumerable<(int Index, string Name)> lines)
        {
            var list = lines.ToList();
            string head = list.Count == 1
                ? "سطرٌ واحد من ورقة المورد لم يُربط بصنف (يُربط بزرّ «+» في سطره):"
                : Count(list.Count, "سطر", "سطران", "أسطر", "سطراً") + " من ورقة المورد لم تُربط بأصناف (تُربط بزرّ «+» في كل سطر):";
            var rows = string.Join("\n", list.OrderBy(l => l.Index)
                .Select(l => $"• السطر {l.Index} «{(string.IsNullOrWhiteSpace(l.Name) ? "بلا اسم" : l.Name.Trim())}»"));
            return head + "\n\n" + rows + "\n\nإن حُفظت الفاتورة الآن دخلت بدونها ولا تدخل كمياتها المخزون.\nأتحفظ بدونها؟";
        }

        // رسالة تأكيد الخروج من الشاشة قبل الحفظ: في التعديل تُلغى التعديلات،
        // وإلا يبقى العمل مسودّةً (مسودّة ورقة المورد أو مسودّة المورد).
        public static string LeaveMessage(bool isEditMode, bool isPaperDraft,
            string supplierName, string documentNumber, bool isReturn = false)
        {
            string kind = isReturn ? "المرتجع" : "الفاتورة";
            // Edit mode needs only the document number, so the supplier name and draft kind are
            // ignored there.
            if (isEditMode)
            {
                return $"توجد تعديلات لم تُحفظ على {kind} {documentNumber}.\nالخروج الآن يُلغيها.\n\nأتخرج بلا حفظ؟";
            }
            // A blank supplier name falls back to a generic phrase; otherwise the trimmed name is
            // quoted.
            string who = string.IsNullOrWhiteSpace(supplierName) ? "هذا المورد" : "«" + supplierName.Trim() + "»";
            string next = isPaperDraft
                ? "ستبقى في مسودّة ورقة المورد بكل ما مسحته وربطته"
                : "ستبقى مسودّةً وتعود كما هي عند فتح " + (isReturn ? "مرتجع" : "فاتورة") + " " + who;
            return $"{kind} لم {(isReturn ? "يُحفظ" : "تُحفظ")} بعد.\n{next}.\n\nأتخرج الآن؟";
        }

        // مختصر العدّ بالصيغ العربيّة
        public static string Count(int n, string one, string two, string few, string many)
            => n == 2 ? two : n == 1 ? one : n > 10 ? $"{n} {many}" : $"{n} {few}";
    }
}
