/*
 * Plans an edit to a saved purchase invoice by comparing two snapshots of it. Lines are grouped
 * per product into deltas, the payment split is recomputed, and each ledger transaction is given
 * an action through Decide. The plan then gets Arabic change lines and warnings, with product
 * lines first and money lines after MoneyChangesFrom. Summarize, AppendChangeLines and
 * DescribeForConfirm render a finished plan. Records are stored as JSON whose Kind must equal
 * EditAction, and BuildVersions turns the audit rows carrying them back into a numbered history.
 * The class holds no state apart from the shared, read-only JsonOptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace pos_app.Shared.Services.PurchaseEdit
{
    public static class PurchaseEditPlanner
    {
        /// <summary>
        /// Floor for product lines in AppendChangeLines, so at least three item lines show even
        /// when money lines alone fill the budget.
        /// </summary>
        private const int MinItemLines = 3;

        /// <summary>
        /// Serves as both the audit action filter in BuildVersions and the record Kind that
        /// TryParseRecord requires, so changing it hides every stored edit record.
        /// </summary>
        public const string EditAction = "PurchaseEdit";
        public const string CreateAction = "Purchase";

        /// <summary>
        /// Scales by 4, rounds half away from zero, then scales back: 2.13 → 8.52 → 9 → 2.25, and
        /// −2.125 → −8.5 → −9 → −2.25.
        /// </summary>
        public static decimal RoundToQuarter(decimal value)
            => Math.Round(value * 4M, MidpointRounding.AwayFromZero) / 4M;

        /// <summary>
        /// A deferred invoice with no stored credit part counts its whole total as credit. For
        /// example ("آجل", 100, 0) gives 100, ("متعدد", 100, 40) gives 40, and any other method
        /// gives 0.
        /// </summary>
        public static decimal EffectiveCredit(string paymentMethod, decimal total, decimal creditPart)
            => paymentMethod == "آجل"
                ? (creditPart > 0m ? creditPart : total)
                : paymentMethod == "متعدد" ? creditPart : 0m;

        /// <summary>
        /// Cash leaving the drawer: the full total for cash, only the cash part for split payment,
        /// nothing for deferred or services. The method must match exactly, so only the literal
        /// cash string yields the total.
        /// </summary>
        public static decimal DrawerOut(string paymentMethod, decimal total, decimal cash)
            => paymentMethod == "نقدي" ? total : paymentMethod == "متعدد" ? cash : 0m;

        /// <summary>
        /// Both snapshots are required, and every lookup argument is optional: a missing dictionary
        /// or key leaves that delta field at its default. Steps run in a fixed order, because later
        /// steps read fields set by earlier ones: product deltas, totals, payment split, ledger
        /// actions, warnings, then change text.
        /// </summary>
        public static PurchaseEditPlan Build(
            PurchaseSnapshot before,
            PurchaseSnapshot after,
            IReadOnlyDictionary<int, decimal>? currentSalePrices = null,
            IReadOnlyDictionary<int, decimal>? currentStock = null,
            IReadOnlySet<int>? productsWithNewerPurchase = null,
            decimal? supplierBalance = null,
            bool purchaseIsPastDay = false,
            IReadOnlyDictionary<int, (int Id, string Name)?>? deadProducts = null,
            DateTime? closedShiftAt = null)
        {
            // Names the first null argument, checking before ahead of after.
            if (before is null || after is null) throw new ArgumentNullException(before is null ? nameof(before) : nameof(after));
            var plan = new PurchaseEditPlan();

            // Both groupings skip ProductId 0, so such lines yield no delta, yet they still count
            // in the line totals summed below.
            var oldGroups = GroupByProduct(before.Lines);
            var newGroups = GroupByProduct(after.Lines);
            // A list rather than a set keeps first-seen order (old lines, then lines only in the
            // new invoice), so change text follows invoice order.
            var productIds = new List<int>();
            foreach (var l in before.Lines) if (l.ProductId != 0 && !productIds.Contains(l.ProductId)) productIds.Add(l.ProductId);
            foreach (var l in after.Lines) if (l.ProductId != 0 && !productIds.Contains(l.ProductId)) productIds.Add(l.ProductId);

            foreach (var pid in productIds)
            {
                // Each pid came from at least one line, so o or n is non-null and the (n ?? o)!
                // accesses below hold; name and barcode prefer the new version.
                oldGroups.TryGetValue(pid, out var o);
                newGroups.TryGetValue(pid, out var n);
                var delta = new ProductDelta
                {
                    ProductId = pid,
                    Barcode = (n ?? o)!.Barcode,
                    Name = (n ?? o)!.Name,
                    ExistedBefore = o != null,
                    ExistsAfter = n != null,
                    OldUnits = o?.Units ?? 0m,
                    NewUnits = n?.Units ?? 0m,
                    OldPiecePrice = o?.PiecePrice ?? 0m,
                    NewPiecePrice = n?.PiecePrice ?? 0m,
                    NewSalePrice = n?.SalePrice,
                    IsNewProduct = o == null && (n?.IsNewProduct ?? false)
                };
                // Context values are copied only when the caller supplied them; otherwise
                // CurrentSalePrice and CurrentStock stay unset.
                if (currentSalePrices != null && currentSalePrices.TryGetValue(pid, out var cur))
                    delta.CurrentSalePrice = cur;
                if (currentStock != null && currentStock.TryGetValue(pid, out var cs))
                    delta.CurrentStock = cs;
                if (productsWithNewerPurchase != null && productsWithNewerPurchase.Contains(pid))
                    delta.SkipPurchasePriceUpdate = true;
                // صنفٌ محذوف من المخزون (ربما مدموج في صنفٍ حيّ) — لا يُحسَب سعر بيع جديد له
                if (deadProducts != null && deadProducts.TryGetValue(pid, out var owner))
                {
                    // A dead product carries no new sale price. Without a live owner its stock is
                    // cleared, so the negative-stock warning below, which needs CurrentStock,
                    // cannot fire for it.
                    delta.IsDead = true;
                    delta.LiveOwnerId = owner?.Id;
                    delta.LiveOwnerName = owner?.Name;
                    delta.NewSalePrice = null;
                    if (owner is null) delta.CurrentStock = null;
                }
                plan.Products.Add(delta);
            }

            // رأس الفاتورة (من الـدبوس) وإجمالي البنود المعروضة للمستخدم.
            plan.OldTotal = Math.Round(before.Total, 3);
            // The old total comes from the invoice header but the new one from summing lines, both
            // rounded to 3 places, so they can differ even when no line changed.
            plan.NewTotal = Math.Round(after.Lines.Sum(l => l.LineTotal), 3);

            // فرقٌ بين الدبوس وبنوده (فاتورة قديمة من إصدار سابق أو مرحَّلة) — يُذكر المستخدم
            // أن الإجمالي بعد الحفظ يصبح مجموع الأصناف (وكذا الدين إن كانت آجلة).
            var oldLinesTotal = Math.Round(before.Lines.Sum(l => l.LineTotal), 3);
            if (before.Lines.Count > 0 && Math.Abs(oldLinesTotal - plan.OldTotal) > 0.005m)
                plan.Warnings.Add($"رأس الفاتورة ({M3(plan.OldTotal)}) لا يساوي مجموع بنودها ({M3(oldLinesTotal)}) — فاتورة قديمة أو مرحَّلة؛ " +
                                  "بعد الحفظ يصبح الإجمالي (والجزء الآجل إن كانت آجلاً) مجموع البنود الجديدة");

            // A blank new method keeps the old one. Unknown values collapse to cash, and
            // PaymentChanged compares the normalized forms.
            var oldMethod = NormalizeMethod(before.PaymentMethod);
            var newMethod = NormalizeMethod(string.IsNullOrWhiteSpace(after.PaymentMethod)
                ? before.PaymentMethod : after.PaymentMethod);
            plan.NewPaymentMethod = newMethod;
            plan.PaymentChanged = oldMethod != newMethod;
            // Old credit is based on the header total, not the old line sum.
            plan.OldCredit = EffectiveCredit(oldMethod, before.Total, before.Credit);

            // Deferred puts the whole new total on credit and services puts it on the service.
            // Split keeps the entered cash and service, clamped at zero, and makes credit the
            // remainder. Anything else is paid in cash.
            switch (newMethod)
            {
                case "آجل":
                    plan.NewCash = 0; plan.NewService = 0; plan.NewCredit = plan.NewTotal;
                    break;
                case "خدمات":
                    plan.NewCash = 0; plan.NewService = plan.NewTotal; plan.NewCredit = 0;
                    if (after.ServiceId is null)
                        plan.BlockingError = "الدفع بالخدمات يتطلب تحديد الخدمة.";
                    break;
                case "متعدد":
                    plan.NewCash = Math.Max(0m, after.Cash);
                    plan.NewService = Math.Max(0m, after.Service);
                    // Example: total 150, cash 50, service 30 gives credit 70; with total 60 the
                    // result is −20 and the edit is blocked.
                    plan.NewCredit = Math.Round(plan.NewTotal - plan.NewCash - plan.NewService, 3);
                    // The −0.0005 tolerance absorbs rounding, so only a real overpayment sets
                    // BlockingError.
                    if (plan.NewCredit < -0.0005m)
                    {
                        // المدفوع لا يمكن أن ينقص عن الإجمالي عند التعديل.
                        plan.BlockingError =
                            $"الفاتورة مدفوعةٌ بطريقة «متعدد»: المدفوع نقداً وخدمات {M3(plan.NewCash + plan.NewService)} د.ل، " +
                            $"والإجمالي الجديد {M3(plan.NewTotal)} د.ل أقلّ منه.\n" +
                            "لا يمكن تعديل الفاتورة إلى ما دون المدفوع — استخدم «مرتجع مشتريات» لإرجاع الفرق.";
                    }
                    else if (plan.NewService > 0m && after.ServiceId is null)
                        plan.BlockingError = "جزء الخدمات في الدفع المتعدد يتطلب تحديد الخدمة.";
                    break;
                default:
                    plan.NewCash = plan.NewTotal; plan.NewService = 0; plan.NewCredit = 0;
                    break;
            }

            // Service id and name survive only when some amount actually goes through a service;
            // otherwise they are cleared.
            var usesServiceNew = newMethod == "خدمات" || (newMethod == "متعدد" && plan.NewService > 0m);
            plan.NewServiceId = usesServiceNew ? after.ServiceId : null;
            plan.NewServiceName = usesServiceNew ? after.ServiceName : null;

            // Null and empty notes compare equal, and surrounding whitespace is ignored; the
            // comparison is ordinal.
            plan.NotesChanged = !string.Equals((before.Notes ?? string.Empty).Trim(),
                                               (after.Notes ?? string.Empty).Trim(), StringComparison.Ordinal);

            // الحركات التابعة للفاتورة المعلوماتية (ReferenceType = purchase).
            var desiredCredit = plan.NewCredit > 0m;
            // Informational cash and service transactions exist only for split payment, while a
            // credit transaction is wanted whenever any credit remains.
            var desiredCash = newMethod == "متعدد" && plan.NewCash > 0m;
            var desiredService = newMethod == "متعدد" && plan.NewService > 0m;

            // A credit transaction that stays is rewritten when the amount, the method or the
            // notes change, since all three appear in it.
            plan.CreditTx = Decide(before.HasCreditTx, desiredCredit,
                plan.NewCredit != plan.OldCredit || plan.PaymentChanged || plan.NotesChanged);
            plan.CashTx = Decide(before.HasCashTx, desiredCash,
                plan.NewCash != before.Cash || plan.NotesChanged);
            plan.ServiceTx = Decide(before.HasServiceTx, desiredService,
                plan.NewService != before.Service || after.ServiceId != before.ServiceId || plan.NotesChanged);

            // Warns only when a balance was supplied, the credit actually moves, and the resulting
            // balance falls below −0.005.
            if (supplierBalance.HasValue && plan.DeltaCredit != 0m && supplierBalance.Value + plan.DeltaCredit < -0.005m)
                plan.Warnings.Add($"رصيد المورد سيصبح سالباً ({M3Signed(supplierBalance.Value + plan.DeltaCredit)}) — أي أن للمورد مبلغاً عندنا؛ تحقّق من سداداته");

            // Old cash out minus new cash out, so positive means less cash leaves the drawer: old
            // cash invoice 100 and new split cash 40 gives +60.
            plan.DrawerDelta = DrawerOut(before.PaymentMethod, before.Total, before.Cash) -
                               DrawerOut(newMethod, plan.NewTotal, plan.NewCash);
            // The past-day warning needs changed cash or service amounts and no closed-shift time;
            // a supplied closedShiftAt suppresses it here.
            if ((plan.NewCash != before.Cash || plan.NewService != before.Service) && closedShiftAt == null)
            {
                if (purchaseIsPastDay)
                    plan.Warnings.Add("الفاتورة بتاريخٍ سابق لليوم: تغيير المدفوع نقداً أو خدماتٍ يغيّر حسابات الخزينة لذلك اليوم");
            }

            // ---- وصف التغييرات (بالعربية، جاهز للعرض) ----
            foreach (var d in plan.Products)
            {
                // For a dead product merged into a live one, the stock delta is shown against the
                // owner's name; with no owner no stock moves.
                var stockNote = d.IsDead
                    ? (d.LiveOwnerId.HasValue ? $"مخزون «{d.LiveOwnerName}» {Signed(d.DeltaUnits)}" : "صنفٌ محذوف — لا مخزون يتحرّك")
                    : $"المخزون {Signed(d.DeltaUnits)}";
                // Branches are exclusive in this order: added new product, added, removed,
                // otherwise one line each for quantity, purchase price and sale price.
                if (d.IsAdded && d.IsNewProduct)
                    plan.Changes.Add($"أُضيف صنفٌ جديد إلى المخزون «{d.Name}» (باركود {d.Barcode.Trim()}): {Units(d.NewUnits)} قطعة بسعر {M3(d.NewPiecePrice)} للقطعة ({stockNote})");
                else if (d.IsAdded)
                    plan.Changes.Add($"أُضيف «{d.Name}»: {Units(d.NewUnits)} قطعة بسعر {M3(d.NewPiecePrice)} للقطعة ({stockNote})");
                else if (d.IsRemoved)
                    plan.Changes.Add($"حُذف «{d.Name}»: كان {Units(d.OldUnits)} قطعة ({stockNote})");
                else
                {
                    if (d.QuantityChanged)
                        plan.Changes.Add($"«{d.Name}»: الكمية من {Units(d.OldUnits)} إلى {Units(d.NewUnits)} قطعة ({stockNote})");
                    if (d.PriceChanged)
                        plan.Changes.Add($"«{d.Name}»: سعر شراء القطعة من {M3(d.OldPiecePrice)} إلى {M3(d.NewPiecePrice)}");
                    if (d.SalePriceChanged)
                        plan.Changes.Add($"«{d.Name}»: سعر البيع من {M2(d.CurrentSalePrice!.Value)} إلى {M2(d.NewSalePrice!.Value)}");
                }
                // A dead product gets this warning only when something about it changed,
                // explaining where its stock and prices go.
                if (d.IsDead && d.HasAnyChange)
                {
                    // «حذف» معناه دمجه في صنفٍ حيّ لا الاختفاء التام: المخزون والأسعار يعنيان صاحب الباركود
                    plan.Warnings.Add(d.LiveOwnerId is null
                        ? $"«{d.Name}» محذوفٌ من المخزون: يُعدَّل سطره في الفاتورة وحساب المورد فقط — لا مخزون يتحرّك ولا سعر بطاقة"
                        : $"«{d.Name}» حُذف من المخزون ودُمج في «{d.LiveOwnerName}»: فرق الكمية يُطبَّق على «{d.LiveOwnerName}»، وأسعار البطاقة لا تتغيّر (يُعدَّل سطر الفاتورة وحساب المورد)");
                }
                // المخزون يصبح سالباً عند ردّ كمية تجاوز المتاح — تنبيه لا منع
                if (d.MovesStock && d.DeltaUnits < 0m && d.CurrentStock.HasValue && d.CurrentStock.Value + d.DeltaUnits < 0m)
                {
                    // For a merged product the stock belongs to the owner, so the owner's name is
                    // shown. Example: stock 5 and delta −8 reads "5 −8 = −3".
                    var owner = d.IsDead ? d.LiveOwnerName : d.Name;
                    plan.Warnings.Add($"«{owner}»: المخزون سيصبح سالباً ({UnitsSigned(d.CurrentStock.Value)} {Signed(d.DeltaUnits)} = {UnitsSigned(d.CurrentStock.Value + d.DeltaUnits)}) — تحقّق من الكمية قبل المتابعة");
                }
                // E25-01: سعر شراء أحدث من فاتورة أخرى — الحفظ يُبقي آخر شراء عمليّاً ويُعدِّل سطر هذه الفاتورة وحسابات المورد
                if (!d.IsDead && (d.IsAdded || d.PriceChanged) && d.SkipPurchasePriceUpdate)
                    plan.Warnings.Add($"«{d.Name}»: سعر الشراء في بطاقة الصنف لن يتغيّر — له شراءٌ أحدث من هذه الفاتورة (يُعدَّل سطر الفاتورة وحده)");
            }

            // Everything from this index onward is money information that AppendChangeLines always
            // prints in full, so product lines must be added before this point and money lines
            // after it.
            plan.MoneyChangesFrom = plan.Changes.Count; // تغييرات الدين/الدفع في الذيل (مضمونة).
            if (plan.DeltaTotal != 0m)
                plan.Changes.Add($"الإجمالي من {M3(plan.OldTotal)} إلى {M3(plan.NewTotal)} ({Signed3(plan.DeltaTotal)})");
            if (plan.PaymentChanged)
            {
                plan.Changes.Add($"طريقة الدفع من «{oldMethod}» إلى «{newMethod}»");
                // With a method change to split payment, the new split is listed in full, adding
                // the service name only when a service amount exists.
                if (newMethod == "متعدد")
                    plan.Changes.Add($"التقسيم الجديد: نقدي {M3(plan.NewCash)} · خدمات {M3(plan.NewService)}" +
                                     (plan.NewService > 0m && !string.IsNullOrWhiteSpace(plan.NewServiceName) ? $" ({plan.NewServiceName})" : "") +
                                     $" · آجل {M3(plan.NewCredit)}");
                else if (newMethod == "خدمات" && !string.IsNullOrWhiteSpace(plan.NewServiceName))
                    plan.Changes.Add($"الخدمة: {plan.NewServiceName}");
            }
            else if (newMethod == "متعدد" &&
                     (plan.NewCash != before.Cash || plan.NewService != before.Service ||
                      after.ServiceId != before.ServiceId))
            {
                // The method is unchanged, but the split amounts or the service changed, so old
                // and new splits are shown side by side.
                plan.Changes.Add($"التقسيم من (نقدي {M3(before.Cash)} · خدمات {M3(before.Service)} · آجل {M3(plan.OldCredit)}) " +
                                 $"إلى (نقدي {M3(plan.NewCash)} · خدمات {M3(plan.NewService)}" +
                                 (plan.NewService > 0m && !string.IsNullOrWhiteSpace(plan.NewServiceName) ? $" ({plan.NewServiceName})" : "") +
                                 $" · آجل {M3(plan.NewCredit)})");
            }
            // Ledger text mirrors the Insert and Delete decisions; Update and None add no line of
            // their own.
            if (plan.CreditTx == LedgerAction.Insert)
                plan.Changes.Add($"تُضاف إلى حساب المورد حركة «شراء آجل» بمبلغ {M3(plan.NewCredit)} بتاريخ الفاتورة");
            else if (plan.CreditTx == LedgerAction.Delete)
                plan.Changes.Add($"تُحذف من حساب المورد حركة «شراء آجل» (كانت {M3(plan.OldCredit)})");
            if (plan.CashTx == LedgerAction.Insert) plan.Changes.Add($"تُضاف حركة «شراء نقدي» المعلوماتية ({M3(plan.NewCash)})");
            else if (plan.CashTx == LedgerAction.Delete) plan.Changes.Add($"تُحذف حركة «شراء نقدي» المعلوماتية (كانت {M3(before.Cash)})");
            if (plan.ServiceTx == LedgerAction.Insert) plan.Changes.Add($"تُضاف حركة «شراء خدمات» المعلوماتية ({M3(plan.NewService)})");
            else if (plan.ServiceTx == LedgerAction.Delete) plan.Changes.Add($"تُحذف حركة «شراء خدمات» المعلوماتية (كانت {M3(before.Service)})");
            // Credit changes are reported through DeltaCredit together with the resulting credit
            // part.
            if (plan.DeltaCredit != 0m)
                plan.Changes.Add($"دين المورد {Signed3(plan.DeltaCredit)} (الجزء الآجل يصبح {M3(plan.NewCredit)})");
            // Both note texts are trimmed and cut to 40 characters for display.
            if (plan.NotesChanged) plan.Changes.Add($"الملاحظات من «{Trunc(before.Notes)}» إلى «{Trunc(after.Notes)}»");

            return plan;
        }

        /// <summary>
        /// The three named methods pass through unchanged; any other value, including an empty
        /// string, becomes cash.
        /// </summary>
        public static string NormalizeMethod(string method)
            => method is "آجل" or "خدمات" or "متعدد" ? method : "نقدي";

        /// <summary>
        /// An existing transaction that is still wanted is updated only if changed; an unwanted
        /// existing one is deleted; a wanted missing one is inserted; otherwise nothing happens.
        /// </summary>
        private static LedgerAction Decide(bool existing, bool desired, bool changed)
        {
            if (existing && desired) return changed ? LedgerAction.Update : LedgerAction.None;
            if (existing) return LedgerAction.Delete;
            return desired ? LedgerAction.Insert : LedgerAction.None;
        }

        // ------------------------------------------------------------------
        // عرضٌ بالعربية + السجِلّ الموحَّد النسخة
        // ------------------------------------------------------------------

        public static string ProductsWord(int count) => count switch
        {
            2 => "صنفين",
            1 => "صنفٍ واحد",
            > 10 => $"{count} صنفاً",
            _ => $"{count} أصناف"
        };

        /// <summary>ملخص من سطر واحد للعرض (قائمة نسخ الفاتورة) — الملخص عربي +
        /// حالة المخزون + ملخص المالية؛ كيلا تُعرض الأصناف الميتة وكأن لا مخزون تحرّك.</summary>
        public static string Summarize(PurchaseEditPlan? plan)
        {
            // A null plan and a plan without changes give the same text.
            if (plan is null || !plan.HasChanges) return "لا تغييرات";
            var parts = new List<string> { $"{plan.Changes.Count} " + (plan.Changes.Count == 1 ? "تغيير" : "تغييرات") };
            // Reports the stock movement count separately, so dead products whose delta moved no
            // stock are not presented as stock changes.
            var touched = plan.StockTouchedCount;
            if (touched > 0) parts.Add("المخزون تحرّك في " + ProductsWord(touched));
            var news = plan.Products.Count(p => p.IsNewProduct);
            if (news > 0) parts.Add(news == 1 ? "صنفٌ جديد" : $"{news} أصناف جديدة");
            if (plan.PaymentChanged) parts.Add("طريقة الدفع ← " + plan.NewPaymentMethod);
            if (plan.DeltaTotal != 0m) parts.Add("الإجمالي " + Signed3(plan.DeltaTotal));
            if (plan.DeltaCredit != 0m) parts.Add("الدين " + Signed3(plan.DeltaCredit));
            if (plan.Warnings.Count > 0) parts.Add($"{plan.Warnings.Count} " + (plan.Warnings.Count == 1 ? "تنبيه" : "تنبيهات"));
            // Parts are joined in a fixed order: count, stock, new products, method, total, debt,
            // warnings.
            return string.Join(" · ", parts);
        }

        /// <summary>يكتب التغييرات ضمن سقف سطور ثابت مع حماية أنواعٍ المعلومات:
        /// الأصناف تُقتطع بعلامة «…و N أخرى»، ومعلومات الدين تُعرض كاملةً
        /// (لا يضيع تغييرٌ محاسبيٌّ وراء كثرة الأصناف).</summary>
        public static void AppendChangeLines(StringBuilder sb, IReadOnlyList<string> changes, int moneyFrom, int maxLines)
        {
            // The money-line count sets the product budget, which never drops below MinItemLines.
            // Example: 20 changes, moneyFrom 17, maxLines 14 gives 11 product lines, a "6 more"
            // line, then 3 money lines. Money lines are never cut, so the output can exceed
            // maxLines.
            var m = Math.Clamp(moneyFrom, 0, changes.Count);
            var productBudget = Math.Max(MinItemLines, maxLines - (changes.Count - m));
            var itemShown = Math.Min(m, productBudget);
            for (var i = 0; i < itemShown; i++) sb.AppendLine("• " + changes[i]);
            if (m > itemShown) sb.AppendLine($"… و{m - itemShown} تغييرات أخرى في الأصناف");
            for (var i = m; i < changes.Count; i++) sb.AppendLine("• " + changes[i]);
        }

        /// <summary>نص تأكيد الحفظ (حوار النعم/لا) — التنبيهات تُعرض كاملةً خارج سقف السطور.</summary>
        public static string DescribeForConfirm(PurchaseEditPlan plan, int maxLines = 14)
        {
            var sb = new StringBuilder();
            sb.AppendLine("سيُحفَظ التعديل ويُطبَّق فوراً على المخزون وحساب المورد:");
            sb.AppendLine();
            AppendChangeLines(sb, plan.Changes, plan.MoneyChangesFrom, maxLines);
            // Warnings sit outside the line budget and are always listed in full.
            if (plan.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("تنبيهات:");
                foreach (var w in plan.Warnings)
                    sb.AppendLine("⚠ " + w);
            }
            sb.AppendLine();
            sb.AppendLine("تُحفَظ نسخةٌ موثَّقة بالتاريخ والوقت والمستخدم. هل تريد المتابعة؟");
            // TrimEnd drops the newline left by the final AppendLine.
            return sb.ToString().TrimEnd();
        }

        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Uses the same options that TryParseRecord reads with.
        /// </summary>
        public static string SerializeRecord(PurchaseEditRecord record) => JsonSerializer.Serialize(record, JsonOptions);

        /// <summary>
        /// Returns null for blank text, malformed JSON or a record of another Kind, so one bad
        /// audit row cannot break history screens.
        /// </summary>
        public static PurchaseEditRecord? TryParseRecord(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var rec = JsonSerializer.Deserialize<PurchaseEditRecord>(json, JsonOptions);
                return rec is not null && rec.Kind == EditAction ? rec : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>وصفٌ عربيٌّ واحدٌ لنسخة سجِلّ — مشترك بين شاشة السجل وشاشة الطباعة.</summary>
        public static string DescribeRecord(PurchaseEditRecord rec)
        {
            // الملخص أوّلاً.
            var lines = new List<string> { rec.Summary };
            lines.AddRange(rec.Changes.Select(c => "• " + c));
            lines.AddRange(rec.Warnings.Select(w => "⚠ " + w));
            // Totals are taken from the record's snapshots, not recomputed from its lines.
            lines.Add("الإجمالي: " + M3(rec.Before.Total) + " ← " + M3(rec.After.Total));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>يبني تسلسل نسخ الفاتورة من سطور السجلّ (مرتّبةً بالوقت ثم بـ id) +
        /// من أنشأها. لكل نسخة: الإجمالي الذي عليه والملخص
        /// وقائمة التغييرات بأكملها — تُعرض بالكامل لا مقطوعةً بسقف سطور الطباعة.</summary>
        public static List<PurchaseVersionInfo> BuildVersions(
            IEnumerable<PurchaseAuditRow>? rows,
            DateTime purchaseCreatedAt,
            decimal currentTotal,
            string? creatorName)
        {
            // Only create and edit rows are kept, sorted by time and then Id, so rows with equal
            // timestamps keep a stable order.
            var ordered = (rows ?? Enumerable.Empty<PurchaseAuditRow>())
                .Where(r => r.Action == CreateAction || r.Action == EditAction)
                .OrderBy(r => r.CreatedAt).ThenBy(r => r.Id).ToList();
            var create = ordered.FirstOrDefault(r => r.Action == CreateAction);
            // Edit rows whose details fail to parse are dropped, so version numbers count only
            // readable edits.
            var edits = ordered.Where(r => r.Action == EditAction)
                               .Select(r => (Row: r, Rec: TryParseRecord(r.Details)))
                               .Where(x => x.Rec is not null).ToList();
            var versions = new List<PurchaseVersionInfo>
            {
                new()
                {
                    // Version 1 shows the total before the first edit, or the current total when
                    // the invoice was never edited.
                    Number = 1,
                    Kind = "إنشاء",
                    At = create?.CreatedAt ?? purchaseCreatedAt,
                    User = FirstNonEmpty(create?.UserName, creatorName) ?? "المدير",
                    Total = edits.Count > 0 ? edits[0].Rec!.Before.Total : currentTotal,
                    Summary = "حُفظت الفاتورة"
                }
            };
            // Numbers run consecutively from 2 in sorted order over the parsed edits.
            var number = 1;
            foreach (var (row, rec) in edits)
            {
                number++;
                versions.Add(new PurchaseVersionInfo
                {
                    Number = number,
                    Kind = "تعديل",
                    At = row.CreatedAt,
                    User = FirstNonEmpty(row.UserName) ?? "المدير",
                    Total = rec!.After.Total,
                    Summary = rec.Summary,
                    Changes = rec.Changes?.ToList() ?? new List<string>(),
                    Warnings = rec.Warnings?.ToList() ?? new List<string>()
                });
            }
            return versions;
        }

        /// <summary>
        /// Lines for the same product are merged. Units add up, cost adds up Quantity × PackPrice,
        /// and name and barcode come from the first line. The first positive sale price wins, and
        /// the product counts as new if any of its lines is new.
        /// </summary>
        private static Dictionary<int, Group> GroupByProduct(IEnumerable<PurchaseLineSnapshot> lines)
        {
            var map = new Dictionary<int, Group>();
            foreach (var l in lines)
            {
                if (l.ProductId == 0) continue;
                if (!map.TryGetValue(l.ProductId, out var g))
                {
                    g = new Group { Barcode = l.Barcode, Name = l.Name };
                    map[l.ProductId] = g;
                }
                g.IsNewProduct |= l.IsNewProduct;
                g.Units += l.Units;
                g.Cost += l.Quantity * l.PackPrice;
                if (l.PieceSalePrice.HasValue && l.PieceSalePrice.Value > 0m && !g.SalePrice.HasValue)
                    g.SalePrice = l.PieceSalePrice;
            }
            return map;
        }

        private sealed class Group
        {
            public decimal Units;
            public decimal Cost;
            public decimal? SalePrice;
            public bool IsNewProduct;
            public string Barcode = string.Empty;
            public string Name = string.Empty;
            /// <summary>
            /// Average cost per unit, rounded to 3 places: two lines costing 2 × 60 over 24 units
            /// give 120 / 24 = 5.000; zero units give 0.
            /// </summary>
            public decimal PiecePrice => Units > 0m ? Math.Round(Cost / Units, 3) : 0m;
        }

        // ------------------------------------------------------------------
        // صياغة العرض باللغة العربية
        // ------------------------------------------------------------------

        private static string M3(decimal v) => v.ToString("N3", CultureInfo.InvariantCulture);
        /// <summary>
        /// Invariant culture keeps the "." decimal separator and "," grouping regardless of machine
        /// locale.
        /// </summary>
        private static string M2(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);
        private static string M3Signed(decimal v) => v < 0m ? "−" + M3(Math.Abs(v)) : M3(v);
        /// <summary>
        /// Whole quantities show no decimals and fractional ones show two: 12 → "12", 2.5 → "2.50".
        /// </summary>
        private static string Units(decimal u) => u == decimal.Truncate(u)
            ? u.ToString("N0", CultureInfo.InvariantCulture)
            : u.ToString("N2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Zero gets "+", and negatives use the Unicode minus sign rather than a hyphen.
        /// </summary>
        private static string Signed(decimal delta) => (delta >= 0m ? "+" : "−") + Units(Math.Abs(delta));
        private static string UnitsSigned(decimal v) => v < 0m ? "−" + Units(Math.Abs(v)) : Units(v);
        private static string Signed3(decimal delta) => (delta >= 0m ? "+" : "−") + M3(Math.Abs(delta));

        /// <summary>
        /// Longer text is cut to max characters, and an ellipsis is appended.
        /// </summary>
        private static string Trunc(string? s, int max = 40)
        {
            s = (s ?? string.Empty).Trim();
            return s.Length <= max ? s : s[..max] + "…";
        }

        /// <summary>
        /// Returns null when every value is null or whitespace, so callers add their own fallback.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
    }
}
