/*
 * Works out what saving an edit to a stored sale, return, transfer, write-off or account entry
 * would change, without writing anything to the database. Build copies the saved values from the
 * snapshot into a DocumentEditPlan. It then sends account entries to PlanEntry and documents with
 * lines to PlanLines, and finishes with BuildAreas. Each planning step shares one blocking message
 * through a `ref` string assigned with `??=`, so the first error found is the one the user sees.
 * The Describe methods fill the change lines and warnings, which DescribeForConfirm, Summarize and
 * ToRecord turn into confirmation text and a stored JSON record. StateSignature and BuildVersions
 * support conflict detection and the version history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Services.DocumentEdit;

/// <summary>
/// تحليل تعديل المستندات المحفوظة: البيع ومرتجعه، مرتجع الشراء، التحويل والإتلاف،
/// وحركات حساب الزبون والمورد. يحسب ما يتغيّر في البنود والمخزون والدفع ودين صاحب
/// الحساب والخزينة قبل الحفظ، بلا أيّ أثرٍ على القاعدة، ويصف ذلك للتأكيد والسجلّ.
/// فاتورة الشراء تُعدَّل بمخطّطها الخاص.
/// </summary>
public static class DocumentEditPlanner
{
    public const string DeniedMessage =
        "تعديل المستندات المحفوظة صلاحيةُ مدير النظام وحده.";

    public const string GoneMessage =
        "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.";

    public const string NoChangesMessage = "لم يتغيّر شيء — لا حاجة للحفظ.";

    public const string ChangedElsewhereMessage =
        "عُدّل هذا المستند أو حُذف من جهازٍ آخر بعد فتحه هنا.\n" +
        "أغلق النافذة وأعد فتحها لترى آخر نسخة، ثم أعد تعديلك.";

    public const string ChangedMessage =
        "تغيّر المستند أو أثر تعديله أثناء التأكيد، فأُعيد الحساب.\n" +
        "راجع ما سيتغيّر ثم احفظ مرّةً أخرى.";

    /// <summary>
    /// Build sets this as the blocking error for purchase invoices unless a load error is already
    /// present, so purchases never reach the line planner here.
    /// </summary>
    public const string PurchaseElsewhereMessage =
        "فاتورة الشراء تُعدَّل بقواعدها (سعر الشراء وسعر البيع في البطاقة).";

    public const string ConfirmButton = "حفظ التعديل";
    /// <summary>
    /// TryParseRecord accepts a deserialised record only when its Kind equals this value, so edit
    /// records of other kinds parse to null.
    /// </summary>
    public const string EditAction = "DocumentEdit";

    public const string FutureDateMessage =
        "لا يُحفظ مستندٌ بتاريخٍ لاحقٍ لليوم.\nاختر تاريخ اليوم أو يوماً سابقاً.";

    /// <summary>
    /// ToRecord stores this as the record's Focus when the edit only moves the date. It uses
    /// OwnerFocus when the edit only moves the owner.
    /// </summary>
    public const string DateFocus = "Date";
    /// <summary>
    /// The second allowed kind of an old debt besides cash. PlanOldDebtKind accepts only these two,
    /// and EntryMethod maps any old debt not marked cash to this value.
    /// </summary>
    public const string GoodsMethod = "بضاعة";
    /// <summary>
    /// Appended to the document number to form the number of the service row in a split payment.
    /// EntryMethod treats two rows as a split only when the service row carries exactly the
    /// document number plus this suffix.
    /// </summary>
    public const string ServicePartSuffix = "-خدمات";

    public const string LegacyEntryMessage =
        "هذه الحركة مقسَّمة بصيغةٍ قديمة لا تُعدَّل من هنا — احذفها وأعد تسجيلها.";

    public const string SupplierOldDebtNoMethodMessage =
        "دين المورد القديم لا طريقة دفعٍ له: لا يمسّ الخزينة — لا شيء يُغيَّر فيه غير مبلغه وملاحظاته.";

    public const string PaymentNotCreditMessage =
        "السداد لا يكون آجلاً — اختر «نقدي» أو «خدمات» أو تقسيماً بينهما.";

    public const string OldDebtKindMessage = "نوع الدين القديم «نقدي» أو «بضاعة».";
    public const string OwnerFocus = "Owner";

    public const string NoOwnerToMoveMessage =
        "هذا المستند بلا صاحب حساب — لا يُنقل إلى غيره.";

    public const string NoPaymentMethodMessage =
        "هذا المستند لا طريقة دفعٍ له تُغيَّر من هنا.";

    public const string OwnerFixedMessage =
        "صاحب المستند لا يتغيّر من نافذة الدفع — انقله بزرّ «نقل إلى زبون آخر» في أعلى نافذة التعديل.";

    /// <summary>
    /// IsAreaLine matches change lines against these prefixes. They cover the drawer,
    /// customer-debt, supplier-debt, stock and shift lines, so callers can tell those lines apart
    /// from line-item changes.
    /// </summary>
    private static readonly string[] AreaLinePrefixes =
    {
        "النقد المتوقَّع في الخزينة", "دين الزبون ", "دينك للمورد ", "يخرج ", "يدخل ",
        "تصحيحٌ على وردية", "الخزينة: "
    };

    /// <summary>
    /// Amounts at or below this are treated as zero when splitting payments and rebuilding ledger
    /// rows. For example, Remainder turns a leftover of 0.0004 into 0.
    /// </summary>
    private const decimal MoneyTolerance = 0.0005m;

    public static bool IsAreaLine(string line)
    {
        // Ordinal comparison matches the Arabic prefixes byte for byte, independent of the current
        // culture.
        return AreaLinePrefixes.Any(p => line.StartsWith(p, StringComparison.Ordinal));
    }

    // ——— قرار التعديل ———

    /// <summary>
    /// أوّل سطرٍ في الملخّص يصف تغيير طريقة الدفع أو تقسيمه أو نوع الدين.
    /// </summary>
    public static string? PaymentLine(IEnumerable<string> changes)
    {
        // Finds the first line written by DescribePayment, PlanOldDebtKind or PlanPaymentMethod
        // for a method, split or debt-kind change. Returns null when there is none.
        return changes.FirstOrDefault(c =>
            c.StartsWith("طريقة الدفع من ", StringComparison.Ordinal)
            || c.StartsWith("تقسيم الدفع من ", StringComparison.Ordinal)
            || c.StartsWith("نوع الدين من ", StringComparison.Ordinal));
    }

    /// <summary>
    /// هل التعديل تغييرٌ في الدفع وحده — لا بنودَ ولا مخزونَ ولا ملاحظاتِ ولا تاريخَ ولا صاحبَ؟
    /// </summary>
    public static bool IsPaymentOnly(DocumentEditPlan plan)
    {
        // Ledger actions are not checked here because a payment change always rewrites ledger
        // rows. The total and discount must match the saved values exactly, as decimals, with no
        // tolerance.
        return plan.PaymentChanged
            && plan.NewTotal == plan.Before.Total
            && plan.Stock.Count == 0
            && !plan.NotesChanged
            && plan.Lines.All(l => l.Action == EditRowAction.None)
            && plan.NewDiscount == plan.Before.Discount
            && plan.AttachPartyId == null
            && !plan.DateChanged
            && !plan.Moved;
    }

    // ——— التحليل وأثره على الجهات ———

    /// <summary>
    /// تحليل تعديل مستندٍ محفوظ — بلا أيّ أثرٍ على القاعدة. منه يُبنى الملخّص قبل
    /// الحفظ، وأثر الجهات في <see cref="BuildAreas"/>.
    /// </summary>
    public static DocumentEditPlan Build(DeleteTarget target,
        DeletedDocumentSnapshot before, DocumentEditRequest request, EditContext context,
        string? loadBlock = null)
    {
        // The snapshot is required. A null request or context is replaced by an empty one, so the
        // later steps never null-check them.
        if (before == null) throw new ArgumentNullException(nameof(before));
        request ??= new DocumentEditRequest();
        context ??= new EditContext();

        // Every "new" value starts as the saved one. Any step that is skipped, such as the
        // purchase early return or the payment step for stock-only kinds, leaves the plan
        // describing no change there. The signature is taken now so a later save can compare it
        // against the current document.
        var plan = new DocumentEditPlan
        {
            Target = target,
            Before = before,
            Title = DocumentDeleteRules.Title(before.Kind,
                before.Ledger.FirstOrDefault()?.Type),
            StateSignature = StateSignature(before),
            BlockingError = loadBlock,
            NewTotal = before.Total,
            NewDiscount = before.Discount,
            NewCash = before.Cash,
            NewCredit = before.Credit,
            NewService = before.Service,
            NewNotes = before.Notes,
            NewPaymentMethod = NormalizeMethod(before.PaymentMethod),
            NewServiceId = before.ServiceId,
            NewServiceName = before.ServiceName,
            PartyBalanceBefore = before.BalanceBefore,
            ClosedShift = context.ClosedShift
        };

        // فاتورة الشراء تُعدَّل بمخطّطها الخاص.
        if (before.Kind == "Purchase")
        {
            // `??=` keeps a load error passed in by the caller ahead of the purchase message.
            plan.BlockingError ??= PurchaseElsewhereMessage;
            return plan;
        }

        // Account entries carry amounts in ledger rows rather than lines, so they follow their own
        // planner. Every other kind goes through the line planner.
        if (IsEntry(before.Kind))
            PlanEntry(plan, request, context);
        else
            PlanLines(plan, request, context);

        // Runs after the planners because it reads their final deltas and the ShiftMoveArea that
        // DescribeDrawer creates through PlanShiftMove.
        BuildAreas(plan);
        return plan;
    }

    /// <summary>
    /// حصّة كلّ جهةٍ ممّا يتغيّر في المستند: الخزينة، المصرف، حساب صاحب المستند، والمخزون.
    /// </summary>
    private static void BuildAreas(DocumentEditPlan plan)
    {
        // Clearing first keeps repeated calls from adding the same areas twice.
        plan.Areas.Clear();
        // A blocked or unchanged plan shows no effects at all.
        if (plan.BlockingError != null || !plan.HasChanges) return;
        var before = plan.Before;
        string kind = before.Kind;
        // A transfer or write-off whose edit moves no stock has nothing to show. For example, a
        // changed damage reason with the same quantities adds no area.
        if (kind == "Purchase" || (IsStockOnly(kind) && plan.Stock.Count == 0)) return;
        // Passed to PartyEffect so the text speaks of the customer's debt or of the debt owed to
        // the supplier.
        bool customerSide = DocumentDeleteRules.IsCustomerSide(kind);

        // Tells DrawerInShift and PartyEffect that the payment method itself changed, not just the
        // amounts.
        bool methodChange = plan.PaymentChanged;

        // الخزينة: نقل التاريخ بين ورديتين له أثره الخاص، وإلّا فرق النقد في الوردية المفتوحة.
        if (!IsStockOnly(kind) && plan.MovesShift)
        {
            // ShiftMoveArea may be null when the shift rules produce no effect, and then no drawer
            // area is added.
            if (plan.ShiftMoveArea != null) plan.Areas.Add(plan.ShiftMoveArea);
        }
        else if (!IsStockOnly(kind) && plan.ClosedShift == null)
        {
            // When the document's shift is closed, its drawer is not touched, so no drawer area is
            // added. DrawerInShift may also return null, for example for a zero delta.
            var drawer = EditAreaRules.DrawerInShift(plan.DrawerDelta, methodChange);
            if (drawer != null) plan.Areas.Add(drawer);
        }

        // المصرف: أجزاء الدفع قبل التعديل وبعده.
        if (!IsStockOnly(kind))
        {
            IEnumerable<EditAreaRules.BankPart> beforeParts, after;
            if (IsEntry(kind))
            {
                // For entries, the banking parts before the edit come from every saved ledger row.
                // The parts after come from every op that is not a deletion, so a deleted split
                // row takes its bank share away.
                beforeParts = before.Ledger.SelectMany(r => EditAreaRules.PaymentParts(
                    r.Type, r.Amount, r.CashAmount, r.ServiceId, r.ServiceName));
                after = plan.Ledger.Where(o => o.Action != EditRowAction.Delete).SelectMany(o =>
                    EditAreaRules.PaymentParts(o.Type, o.Amount, o.CashAmount, o.ServiceId,
                        ServiceNameOf(plan, o.ServiceId)));
            }
            else
            {
                // For documents with lines, the parts come from the header's method, total and
                // service amount, before and after.
                beforeParts = EditAreaRules.DocumentParts(before.PaymentMethod, before.Total,
                    before.Service, before.ServiceId, before.ServiceName);
                after = EditAreaRules.DocumentParts(plan.NewPaymentMethod, plan.NewTotal,
                    plan.NewService, plan.NewServiceId, ServiceNameOf(plan, plan.NewServiceId));
            }
            // Materialised once because the parts are used both for the banking effects and for
            // the date move below.
            var afterParts = after.ToList();
            plan.Areas.AddRange(EditAreaRules.BankingEffects(
                EditAreaRules.IsIncoming(kind), beforeParts.ToList(), afterParts));
            // مستندٌ تغيّر تاريخه: كلّ جزءٍ في المصرف ينتقل إلى يومه الجديد.
            if (plan.DateChanged)
                foreach (var part in afterParts)
                    plan.Areas.Add(EditAreaRules.BankingMoved(
                        part, before.Date, plan.NewDate!.Value));
        }

        // حساب صاحب المستند: عند النقل يتأثّر الحسابان، القديم والجديد.
        if (plan.Moved)
        {
            // The old owner's effect uses OldPartyDelta applied to its saved balance. The new
            // owner's effect uses BalanceDelta applied to PartyBalanceBefore, which FinishMove has
            // already set to the new owner's balance.
            var oldPartyEffect = EditAreaRules.PartyEffect(customerSide, plan.OldPartyDelta,
                before.BalanceBefore + plan.OldPartyDelta, true, before.PartyName);
            var newPartyEffect = EditAreaRules.PartyEffect(customerSide, plan.BalanceDelta,
                plan.PartyBalanceBefore + plan.BalanceDelta, true, plan.MovePartyName);
            if (oldPartyEffect != null) plan.Areas.Add(oldPartyEffect);
            if (newPartyEffect != null) plan.Areas.Add(newPartyEffect);
        }
        else if (plan.PartyId != null)
        {
            // Without a move, one party effect is shown when the plan has a party. Its balance
            // after is the balance before plus the edit's delta.
            var effect = EditAreaRules.PartyEffect(customerSide, plan.BalanceDelta,
                plan.PartyBalanceBefore + plan.BalanceDelta, methodChange);
            if (effect != null) plan.Areas.Add(effect);
        }

        // المخزون: تحريك، لا أثر مالي.
        var stock = EditAreaRules.StockEffect(plan.Stock.Count);
        if (stock != null) plan.Areas.Add(stock);
    }

    /// <summary>
    /// اسم الخدمة لجزءٍ من الدفع: خدمة المستند الجديدة، وإلّا خدمته المحفوظة، وإلّا ما حفظه سطر الدفتر.
    /// </summary>
    private static string? ServiceNameOf(DocumentEditPlan plan, int? serviceId)
    {
        // Looks up the name in this order: the plan's new service, then the saved document
        // service, then the first ledger row that carries that id with a non-blank name. For
        // example, the id of an extra split row found only in the ledger takes that row's name.
        if (serviceId == null) return null;
        if (serviceId == plan.NewServiceId && !string.IsNullOrWhiteSpace(plan.NewServiceName))
            return plan.NewServiceName;
        if (serviceId == plan.Before.ServiceId && !string.IsNullOrWhiteSpace(plan.Before.ServiceName))
            return plan.Before.ServiceName;
        return plan.Before.Ledger
            .FirstOrDefault(r => r.ServiceId == serviceId
                && !string.IsNullOrWhiteSpace(r.ServiceName))?.ServiceName;
    }

    /// <summary>أسطر أثر المصرف في الخطّة.</summary>
    public static List<string> BankingLines(DocumentEditPlan plan)
    {
        // Banking effects live in Areas rather than Changes. DescribeForConfirm appends them
        // through this method.
        return plan.Areas.Where(a => a.Area == "banking").Select(a => a.Text).ToList();
    }

    /// <summary>
    /// Editing is allowed when AccessGate reports an admin user, or when the app runs without
    /// login.
    /// </summary>
    public static bool CurrentUserMayEdit => AccessGate.IsAdminOrNoLogin(App.CurrentUser);

    /// <summary>الأنواع التي تحوي بنوداً يمكن تعديلها سطراً سطراً.</summary>
    public static bool HasLines(string kind) =>
        kind is "Sale" or "SaleReturn" or "Purchase" or "PurchaseReturn"
            or "StockTransfer" or "DamagedGoods";

    public static bool IsStockOnly(string kind) =>
        kind is "StockTransfer" or "DamagedGoods";

    public static bool IsEntry(string kind) =>
        kind is "CustomerEntry" or "SupplierEntry";

    /// <summary>الخصم لا يوجد إلّا في البيع والمرتجع.</summary>
    public static bool SupportsDiscount(string kind) =>
        kind is "Sale" or "SaleReturn";

    /// <summary>+1 يدخل المخزون من البند، −1 يخرج منه، 0 لا أثر له في المخزون.</summary>
    public static int StockSign(string kind, string? transferType) =>
        -DocumentDeleteRules.StockDirection(kind, transferType);

    /// <summary>قيمة السطر: في الشراء ومرتجعه تُقرَّب إلى أقرب ربع
    /// (<see cref="PurchaseEditPlanner.RoundToQuarter"/>).</summary>
    public static decimal LineTotal(string kind, double quantity, decimal price)
    {
        // The double quantity is converted to decimal before multiplying. For example, 2.5 × 4
        // gives 10. Only purchase kinds are rounded through RoundToQuarter; all other kinds keep
        // the exact product.
        return kind is "PurchaseReturn" or "Purchase"
            ? PurchaseEditPlanner.RoundToQuarter((decimal)quantity * price)
            : (decimal)quantity * price;
    }

    /// <summary>
    /// سطر كرت الشحن/بلا صنف لا يُحذف ولا تتغيّر كميته ولا سعره.
    /// </summary>
    public static bool IsLockedLine(SnapshotLine line) => line.ProductId == null;

    public static string NormalizeMethod(string? method) =>
        PurchaseEditPlanner.NormalizeMethod(method);

    /// <summary>
    /// السطر الذي يصف أين يذهب فرق الإجمالي بحسب طريقة الدفع المحفوظة.
    /// </summary>
    public static string PaymentRule(DeletedDocumentSnapshot s)
    {
        // Entries get their own rule text, and stock-only kinds have no payment. Any other saved
        // method, including an unknown one, falls through to the cash text.
        if (IsEntry(s.Kind)) return EntryPaymentRule(s);
        if (IsStockOnly(s.Kind)) return string.Empty;
        bool customerSide = DocumentDeleteRules.IsCustomerSide(s.Kind);
        return NormalizeMethod(s.PaymentMethod) switch
        {
            "آجل" => "طريقة الدفع: آجل — فرق الإجمالي يذهب إلى "
                + (customerSide ? "دين الزبون" : "دينك للمورد"),
            "متعدد" => "طريقة الدفع: متعدد — المدفوع نقداً وخدماتٍ ثابت، "
                + "والفرق على الجزء الآجل (" + (customerSide ? "دين الزبون" : "دينك للمورد") + ")",
            "خدمات" => $"طريقة الدفع: خدمات{(string.IsNullOrWhiteSpace(s.ServiceName) ? ""
                : " (" + s.ServiceName + ")")} — الإجمالي الجديد كلّه عليها",
            _ => "طريقة الدفع: نقدي — فرق الإجمالي يدخل الخزينة أو يخرج منها",
        };
    }

    // ——— توقيع اللقطة ———

    /// <summary>
    /// بصمةٌ ثابتة الترتيب لكلّ ما تُبنى عليه الخطّة: ترويسة المستند وبنوده وسطور دفتره،
    /// لكشف تغيّر المستند بعد فتحه.
    /// </summary>
    public static string StateSignature(DeletedDocumentSnapshot s)
    {
        // Invariant culture keeps the signature the same on every machine, whatever its locale. N
        // drops trailing zeros, so 1.5000 and 1.5 give the same text, and "R" prints doubles in
        // round-trip form.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var parts = new List<string>
        {
            s.Kind, s.Id.ToString(inv), s.Number, N(s.Total), N(s.Discount),
            s.PaymentMethod ?? "", N(s.Cash), N(s.Credit), N(s.Service),
            s.ServiceId?.ToString(inv) ?? "", s.Notes ?? "",
            s.Date.Ticks.ToString(inv), s.PartyId?.ToString(inv) ?? ""
        };
        // Lines and ledger rows are added in snapshot order. Adding, removing or reordering any of
        // them gives a different signature, just like changing a value.
        foreach (var l in s.Lines)
            parts.Add($"L{l.Id}:{l.ProductId}:{l.Quantity.ToString("R", inv)}:{N(l.Price)}:{N(l.DiscountShare)}:{l.PackagingUnits}"
                + (l.Reason == null ? string.Empty : ":" + l.Reason));
        foreach (var r in s.Ledger)
            parts.Add($"R{r.Id}:{r.Type}:{r.Number}:{N(r.Amount)}:{N(r.CashAmount)}:{N(r.ServiceAmount)}:{r.PaymentMethod}:{r.Notes}");
        // The parts are joined with pipes into one comparable string. Callers compare two
        // signatures as plain strings.
        return string.Join("|", parts);
    }

    // ——— المستندات ذات البنود ———

    private static void PlanLines(DocumentEditPlan plan, DocumentEditRequest request, EditContext ctx)
    {
        var before = plan.Before;
        string kind = before.Kind;
        bool customerSide = DocumentDeleteRules.IsCustomerSide(kind);

        // Tracks whether the document has an owner. PlanAttach can turn this on later, which
        // enables credit and ledger planning.
        bool hasParty = before.PartyId != null;
        // The load error, if any, starts the shared blocking message, so every later `??=` keeps
        // it.
        string? block = plan.BlockingError;
        // The date is checked before the move, so a future-date message outranks a missing new
        // owner.
        PlanDate(plan, request, ctx, ref block);
        PlanMove(plan, request, ctx, ref block);
        // A request without lines is read as an empty list. Every saved line then becomes a
        // deletion, and the remaining-lines check below blocks the save.
        var asked = request.Lines ?? new List<EditLine>();
        // سطرٌ بمعرّف بندٍ غير موجود أو مكرّر: المستند تغيّر من جهازٍ آخر.
        var knownIds = new HashSet<int>(before.Lines.Select(l => l.Id));
        if (asked.Any(r => r.LineId != null && !knownIds.Contains(r.LineId.Value))
            || asked.Where(r => r.LineId != null).GroupBy(r => r.LineId!.Value)
                    .Any(g => g.Count() > 1))
            block ??= ChangedElsewhereMessage;
        // Every saved line becomes exactly one op, so the op list always mirrors the saved lines
        // first. New lines are appended after them.
        foreach (var old in before.Lines)
        {
            var row = asked.FirstOrDefault(r => r.LineId == old.Id);
            bool locked = IsLockedLine(old);
            // A blank name shows a generic word. A blank packaging name falls back to a default
            // word, and non-positive packaging units become 1, so the piece counts in PlanStock
            // are never multiplied by zero.
            string name = string.IsNullOrWhiteSpace(old.Name) ? "سطر" : old.Name;
            var op = new EditLineOp
            {
                LineId = old.Id,
                ProductId = old.ProductId,
                Barcode = old.Barcode ?? string.Empty,
                Name = name,
                PackagingId = old.PackagingId,
                PackagingName = string.IsNullOrWhiteSpace(old.PackagingName) ? "قطعة" : old.PackagingName,
                PackagingUnits = old.PackagingUnits > 0 ? old.PackagingUnits : 1,
                IsCard = locked,
                OldQuantity = old.Quantity,
                OldPrice = old.Price,
                OldDiscountShare = old.DiscountShare,
                Cost = old.Cost,
                OldReason = old.Reason,
                Reason = old.Reason
            };
            // A saved line missing from the request is deleted. Its quantity becomes 0 while its
            // price is kept, so the description can still show what it was.
            if (row == null)
            {
                op.Action = EditRowAction.Delete;
                op.Quantity = 0;
                op.Price = old.Price;
                // A card or product-less line can never be removed this way. The whole document
                // has to be deleted instead.
                if (locked) block ??= LockedLineMessage(name);
            }
            else
            {
                op.Quantity = row.Quantity;
                op.Price = row.Price;
                // الإتلاف: السبب من القائمة المعتمدة وحدها.
                if (kind == "DamagedGoods" && row.Reason != null)
                    op.Reason = DamageReasons.Normalize(row.Reason);
                // Quantities count as equal within 1e-6, so tiny floating differences from the UI
                // do not mark a line as changed. Prices and reasons must match exactly.
                bool changed = !SameQuantity(row.Quantity, old.Quantity)
                    || row.Price != old.Price
                    || op.Reason != op.OldReason;
                op.Action = changed ? EditRowAction.Update : EditRowAction.None;
                if (changed)
                {
                    // The lock check runs before the number check, so a changed locked line
                    // reports the lock message and not a bad quantity.
                    if (locked) block ??= LockedLineMessage(name);
                    // Only changed rows are validated. An untouched saved line with an unusual
                    // quantity or price does not block the save.
                    block ??= BadNumbers(kind, name, row.Quantity, row.Price);
                }
            }
            plan.Lines.Add(op);
        }

        foreach (var row in asked.Where(r => r.LineId == null))
        {
            // A new line needs a product id that is still in the live product list. Otherwise the
            // save is blocked and the row is skipped, with no op added.
            if (row.ProductId is not int pid || !ctx.Live.TryGetValue(pid, out var p))
            {
                block ??= "صنفٌ مضاف غير موجود في المخزون (ربما حُذف للتوّ) — أزل سطره ثم أعد الحفظ.";
                continue;
            }
            // A new line takes its barcode, name, cost and sale price from the live product.
            // Quantity, price and packaging come from the request.
            var op = new EditLineOp
            {
                Action = EditRowAction.Insert,
                ProductId = p.Id,
                Barcode = p.Barcode,
                Name = p.Name,
                PackagingId = row.PackagingId,
                PackagingName = string.IsNullOrWhiteSpace(row.PackagingName) ? "قطعة" : row.PackagingName,
                PackagingUnits = row.PackagingUnits > 0 ? row.PackagingUnits : 1,
                Quantity = row.Quantity,
                Price = row.Price,
                Cost = p.PurchasePrice,
                SalePrice = p.SalePrice,
                Reason = kind == "DamagedGoods" ? DamageReasons.Normalize(row.Reason) : null
            };
            // Numbers are checked for every inserted line, whether or not other rows changed.
            block ??= BadNumbers(kind, p.Name, row.Quantity, row.Price);
            plan.Lines.Add(op);
        }

        // Only ops that Remains keeps are counted in the totals, discount shares and stock
        // additions.
        var remaining = plan.Lines.Where(o => o.Remains).ToList();
        // Removing every line is blocked because an empty document would have to be deleted
        // instead.
        if (remaining.Count == 0 && block == null)
            block = "لا يبقى في المستند صنف — احذف المستند كلّه بدل تعديله.";

        // The subtotal uses LineTotal, so purchase returns are summed from quarter-rounded line
        // values.
        decimal lineSubtotal = remaining.Sum(o => LineTotal(kind, o.Quantity, o.Price));
        decimal newDiscount = 0;
        if (SupportsDiscount(kind))
        {
            // The requested discount is used when given, otherwise the saved one. Only an
            // explicitly requested negative value blocks the save.
            decimal wanted = request.Discount ?? before.Discount;
            if (request.Discount != null && request.Discount.Value < 0 && block == null)
                block = "الخصم لا يكون سالباً.";
            // The discount is clamped to the range from 0 to the subtotal. For example, a subtotal
            // of 80 with 100 requested gives a discount of 80 and a total of 0, which the total
            // check below then blocks.
            newDiscount = Math.Max(0, Math.Min(wanted, lineSubtotal));
        }
        // Kinds without discount support always end with a discount of 0.
        plan.NewDiscount = newDiscount;
        plan.NewTotal = lineSubtotal - newDiscount;
        // الإجمالي الصفري يُمنع إلّا في التحويل والإتلاف.
        if (remaining.Count > 0 && plan.NewTotal <= 0 && !IsStockOnly(kind) && block == null)
            block = "الإجمالي بعد التعديل يجب أن يكون أكبر من صفر.";
        // Shares are spread only after the final discount and subtotal are known, because each
        // share depends on both.
        ApplyDiscountShares(kind, remaining, newDiscount, lineSubtotal);

        // The saved total is recomputed from the saved lines. A gap above 0.005 produces a warning
        // that the save will replace the stored total with the sum of the lines.
        decimal oldLines = before.Lines.Sum(l => LineTotal(kind, l.Quantity, l.Price))
            - before.Discount;

        if (!IsStockOnly(kind) && before.Lines.Count > 0 && Math.Abs(oldLines - before.Total) > 0.005m)
            plan.Warnings.Add($"إجمالي المستند المحفوظ ({Money(before.Total)}) لا يساوي مجموع بنوده ({Money(oldLines)}) — مستندٌ قديم أو مرحَّل؛ "
                + "بعد الحفظ يصبح الإجمالي مجموع البنود");

        // طريقة الدفع
        string method = NormalizeMethod(before.PaymentMethod);
        bool labelReshape = false;
        // Transfers and write-offs carry no payment and no owner. A payment or attach request
        // blocks the save, and all money parts become zero.
        if (IsStockOnly(kind))
        {
            // التحويل والإتلاف بلا دفع ولا صاحب حساب.
            if (request.Payment != null || request.AttachCustomerId != null)
                block ??= NoPaymentMethodMessage;
            plan.NewService = plan.NewCash = plan.NewCredit = 0;
        }
        else
        {
            // صاحب الحساب قبل الدفع: الآجل يحتاجه.
            labelReshape = PlanAttach(plan, request, ctx, ref block);
            hasParty |= labelReshape;
            // SplitPayment recomputes cash, credit and service for the new total, using either the
            // saved method or the requested one.
            var split = SplitPayment(before, plan.NewTotal, request.Payment, ctx, hasParty, customerSide);
            block ??= split.Block;
            method = split.Method;
            plan.NewCash = split.Cash;
            plan.NewCredit = split.Credit;
            plan.NewService = split.Service;
            plan.PaymentChanged = split.Changed;
            plan.NewServiceId = split.ServiceId;
            plan.NewServiceName = split.ServiceName;
        }
        // For stock-only kinds this stays the normalised saved method.
        plan.NewPaymentMethod = method;

        // An electronically paid sale whose payment or total changes by more than 0.0005 gets a
        // warning. The edit only records the change and moves no money.
        if (IsElectronicPaid(before)
            && (plan.PaymentChanged || Math.Abs(plan.NewTotal - before.Total) > 0.0005m))
            plan.Warnings.Add(ElectronicPaidWarning(before.PaymentReference));

        // دفتر صاحب الحساب يتبع الإجمالي والطريقة الجديدين.
        if (hasParty && !IsStockOnly(kind) && block == null)
            block = PlanDocumentLedger(plan, method, customerSide,
                plan.PaymentChanged || labelReshape);

        // The balance change is the sum of each ledger op's new effect minus its old effect.
        // FinishMove then splits it between the old and new owner when the document moves.
        plan.BalanceDelta = plan.Ledger.Sum(o => o.NewEffect - o.OldEffect);
        FinishMove(plan);

        // ——— المخزون ———
        if (block == null) block = PlanStock(plan, ctx);

        // الخزينة: فرق النقد بين المستند قبل التعديل وبعده.
        plan.DrawerDelta = DrawerOf(before, before.Total, before.Cash, before.PaymentMethod)
            - DrawerOf(before, plan.NewTotal, plan.NewCash,
                plan.PaymentChanged ? method : before.PaymentMethod);

        // The block is stored before describing. DescribeLines still runs on a blocked plan, so
        // the user sees the attempted changes next to the message.
        plan.BlockingError = block;
        DescribeLines(plan, customerSide);
        // Notes are compared after trimming, with blank treated as null, as for account entries.
        if (request.NotesSet)
        {
            string? next = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
            string? old = string.IsNullOrWhiteSpace(before.Notes) ? null : before.Notes.Trim();
            if (!string.Equals(next, old, StringComparison.Ordinal))
            {
                plan.NotesChanged = true;
                plan.NewNotes = next;
                plan.Changes.Add($"الملاحظات من «{Trunc(old)}» إلى «{Trunc(next)}»");
            }
        }
    }

    /// <summary>أثر المستند في الخزينة بإجماليٍّ ونقدٍ وطريقةٍ معيّنة.</summary>
    private static decimal DrawerOf(DeletedDocumentSnapshot before, decimal total, decimal cash, string method)
        => DocumentDeleteRules.DrawerDelta(new DeletedDocumentSnapshot
        {
            Kind = before.Kind,
            PaymentMethod = method,
            Total = total,
            Cash = cash
        });

    private static string LockedLineMessage(string name) =>
        $"«{name}» كرت شحن أو سطرٌ بلا صنف في المخزون: لا يُعدَّل ولا يُحذف من المستند.\n"
        + "إن لزم فاحذف المستند كلّه.";

    private static string? BadNumbers(string kind, string name, double quantity, decimal price)
    {
        // `!(quantity > 0)` also rejects NaN, because every comparison with NaN is false. Infinity
        // is rejected separately.
        if (!(quantity > 0) || double.IsNaN(quantity) || double.IsInfinity(quantity))
            return $"«{name}»: الكمية يجب أن تكون أكبر من صفر.";
        // Transfers and write-offs allow a zero price, since they carry no payment. Every other
        // kind needs a price above zero.
        return (IsStockOnly(kind) ? price < 0 : price <= 0)
            ? $"«{name}»: السعر يجب أن يكون أكبر من صفر."
            : null;
    }

    /// <summary>
    /// The 1e-6 tolerance matches the one PlanStock uses to skip negligible piece changes.
    /// </summary>
    private static bool SameQuantity(double a, double b) => Math.Abs(a - b) < 1e-6;

    /// <summary>
    /// حصّة الخصم من كلّ سطر بعد التعديل، بنسبة قيمته وبثلاث خاناتٍ عشرية، والمتبقّي
    /// بعد التقريب على آخر سطر. في البيع لا تُحمَّل على أسطر الكروت إلّا إن لم يبقَ غيرها.
    /// السطر الذي تتغيّر حصّته يُعدَّل.
    /// </summary>
    internal static void ApplyDiscountShares(string kind, List<EditLineOp> remaining,
        decimal discount, decimal subtotal)
    {
        // Kinds without discount support keep their shares untouched.
        if (!SupportsDiscount(kind)) return;

        // All shares are reset first, so lines that are excluded or left without a discount end at
        // zero.
        foreach (var op in remaining) op.DiscountShare = 0;
        if (discount > 0 && remaining.Count > 0)
        {
            // In a sale, card lines get no share while other lines remain. If only card lines
            // remain, or the non-card lines sum to zero or less, the discount is spread over every
            // remaining line against the full subtotal.
            var parts = kind == "Sale" ? remaining.Where(o => !o.IsCard).ToList() : remaining;
            decimal partsTotal = parts.Sum(o => LineTotal(kind, o.Quantity, o.Price));
            if (parts.Count == 0 || partsTotal <= 0)
            {
              parts = remaining;
              partsTotal = subtotal;
            }
            if (partsTotal > 0)
            {
                // Each line except the last gets its proportional share rounded to three decimals,
                // and the last gets whatever is left, so the shares add up exactly to the
                // discount. For example, 10 over three lines of equal value gives 3.333, 3.333 and
                // 3.334.
                decimal distributed = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    if (i == parts.Count - 1)
                        parts[i].DiscountShare = discount - distributed;
                    else
                    {
                        parts[i].DiscountShare = Math.Round(
                            discount * (LineTotal(kind, parts[i].Quantity, parts[i].Price) / partsTotal),
                            3);
                        distributed += parts[i].DiscountShare;
                    }
                }
            }
        }
        // A line the user did not touch is still saved as an update when its discount share moved,
        // so the stored shares stay consistent with the new total.
        foreach (var op in remaining)
            if (op.Action == EditRowAction.None && op.DiscountShare != op.OldDiscountShare)
                op.Action = EditRowAction.Update;
    }

    /// <summary>التاريخ الجديد إن طُلب مختلفاً: لا يكون بعد اليوم.</summary>
    private static void PlanDate(DocumentEditPlan plan, DocumentEditRequest request,
        EditContext ctx, ref string? block)
    {
        // Without a requested date, nothing about the date changes.
        if (request.NewDate == null) return;
        // ForEdit returns null for a date after today, which blocks with FutureDateMessage.
        var resolved = DocumentDateRule.ForEdit(request.NewDate, plan.Before.Date, ctx.Now);
        if (resolved == null)
        {
            block ??= FutureDateMessage;
            return;
        }
        // Choosing the same date counts as no change, so neither the new shift nor the pinned cash
        // is taken from the context.
        if (resolved.Value == plan.Before.Date) return;
        plan.NewDate = resolved;
        plan.NewShift = ctx.NewDateShift;
        // The shift of the new date and the pinned cash come from the context. PlanShiftMove uses
        // them later.
        plan.PinnedCash = ctx.PinnedCash;
    }

    /// <summary>سطر التاريخ في القائمة قبل الحفظ.</summary>
    private static void DescribeDate(DocumentEditPlan plan)
    {
        // NewDate is only set when it differs from the saved date, so the `!` is backed by
        // DateChanged.
        if (plan.DateChanged)
            plan.Changes.Add(DateLine(plan.Before.Date, plan.NewDate!.Value));
    }

    /// <summary>
    /// Shared format of the date change line. DateLineOf finds it again by its starting words.
    /// </summary>
    public static string DateLine(DateTime from, DateTime to) =>
        "التاريخ من " + DocumentDeleteRules.Day(from) + " إلى " + DocumentDeleteRules.Day(to);

    /// <summary>
    /// سطر الخزينة قبل الحفظ: نقل التاريخ بين الورديات، أو فرق النقد المتوقَّع
    /// ما لم تكن وردية المستند مغلقة.
    /// </summary>
    private static void DescribeDrawer(DocumentEditPlan plan)
    {
        // A date move between shifts is described by PlanShiftMove instead of a drawer delta.
        // Otherwise the delta is shown only when it is non-zero and the document's shift is still
        // open.
        if (plan.MovesShift) { PlanShiftMove(plan); return; }
        if (plan.DrawerDelta != 0 && plan.ClosedShift == null)
            plan.Changes.Add(plan.DrawerDelta > 0
                ? "النقد المتوقَّع في الخزينة يزيد " + Money(plan.DrawerDelta)
                : "النقد المتوقَّع في الخزينة ينقص " + Money(-plan.DrawerDelta));
    }

    /// <summary>
    /// نقل نقد المستند بين وردية تاريخه القديم ووردية تاريخه الجديد.
    /// </summary>
    private static void PlanShiftMove(DocumentEditPlan plan)
    {
        var before = plan.Before;
        // drawerBefore is the document's share of the drawer. drawerAfter adds the edit's delta,
        // so the move carries the post-edit amount.
        decimal drawerBefore = -DocumentDeleteRules.DrawerDelta(before);
        decimal drawerAfter = drawerBefore + plan.DrawerDelta;
        // The drawer owner is resolved from the document's user.
        var owner = DrawerLedger.Owner(before.UserId);
        plan.ShiftMove = DrawerRules.PlanShiftMove(drawerBefore, drawerAfter,
            plan.PinnedCash, owner, before.Date, plan.NewDate!.Value,
            plan.ClosedShift, plan.NewShift);
        // The area depends on which of the two shifts is closed and on the pinned amount that
        // DrawerRules returns. A null area means there is nothing to show, and then no line or
        // warning is added.
        plan.ShiftMoveArea = EditAreaRules.ShiftMove(plan.ClosedShift != null, plan.NewShift != null,
            drawerBefore, drawerAfter, plan.ShiftMove.Pinned);
        if (plan.ShiftMoveArea == null) return;
        plan.Changes.Add(plan.ShiftMoveArea.Text);
        plan.Warnings.Add(ShiftMoveWarning(plan.ClosedShift, plan.NewShift));
    }

    /// <summary>
    /// تحذير نقل المستند بين الورديات حين تكون إحداهما مغلقة: الإغلاق نفسه لا يتغيّر.
    /// </summary>
    public static string ShiftMoveWarning(ClosedShiftRef? oldShift, ClosedShiftRef? newShift)
    {
        // When the new day's shift is closed, that message takes priority. Otherwise the old
        // date's shift is assumed to be the closed one.
        if (newShift != null)
            return $"وردية اليوم الجديد أُغلقت ({DocumentDeleteRules.Day(newShift.ClosedAt)} "
                + $"الساعة {DocumentDeleteRules.Clock(newShift.ClosedAt)}): "
                + "لن يظهر هذا المستند في الوردية المفتوحة، ولن يتغيّر ذلك الإغلاق";
        return $"وردية تاريخه القديم أُغلقت ({DocumentDeleteRules.Day(oldShift!.ClosedAt)} "
            + $"الساعة {DocumentDeleteRules.Clock(oldShift.ClosedAt)}): "
            + "سيُحسب هذا المستند من الآن في الوردية المفتوحة، ولن يتغيّر ذلك الإغلاق";
    }

    /// <summary>هل التعديل نقلُ تاريخٍ وحده — لا بندَ ولا مبلغَ ولا زبونَ يُغيَّر؟</summary>
    public static bool IsDateOnly(DocumentEditPlan plan)
    {
        // Besides the date, every line and ledger row must be untouched, and the total, discount,
        // notes, owner and attach must all be unchanged.
        return plan.DateChanged
            && !plan.PaymentChanged
            && plan.NewTotal == plan.Before.Total
            && plan.Stock.Count == 0
            && !plan.NotesChanged
            && plan.Lines.All(l => l.Action == EditRowAction.None)
            && plan.Ledger.All(o => o.Action == EditRowAction.None)
            && plan.NewDiscount == plan.Before.Discount
            && plan.AttachPartyId == null
            && !plan.Moved;
    }

    /// <summary>سطر التاريخ في الملخّص.</summary>
    public static string? DateLineOf(IEnumerable<string> changes) =>
        changes.FirstOrDefault(c => c.StartsWith("التاريخ من ", StringComparison.Ordinal));

    // ——— طريقة الدفع في حركات الحساب ———

    /// <summary>هل الحركة دينٌ قديم بسطرٍ واحد؟</summary>
    private static bool IsOldDebtEntry(DeletedDocumentSnapshot s) =>
        s.Ledger.Count == 1 && s.Ledger[0].Type == "دين قديم";

    public static bool EntryHasMethod(DeletedDocumentSnapshot s)
    {
        // An entry with no ledger rows has no method.
        if (!IsEntry(s.Kind) || s.Ledger.Count == 0) return false;
        // When every row is a payment, the entry has a method, even when EntryMethod later cannot
        // name it, as for a legacy split.
        if (s.Ledger.All(r => DocumentDeleteRules.IsPayment(r.Type))) return true;
        // دين الزبون القديم: نقدي أو بضاعة.
        return IsOldDebtEntry(s) && s.Kind == "CustomerEntry";
    }

    /// <summary>
    /// طريقة الدفع في الحركة كما حُفظت (نقدي / خدمات / بضاعة / متعدد):
    /// سجلّ واحد بمعناه، وقيدان «سداد نقدي» + «سداد خدمات» بنفس رقم المستند
    /// يعنيان «متعدد». غير ذلك: غير معروف.
    /// </summary>
    public static string? EntryMethod(DeletedDocumentSnapshot s)
    {
        // With one row, the method follows that row's type, and an unknown type gives null. With
        // two rows, only a cash payment numbered like the document plus a service payment numbered
        // with the suffix count as a split. Any other shape gives null.
        var ledger = s.Ledger;
        if (ledger.Count == 1)
        {
            return ledger[0].Type switch
            {
                "دين قديم" => ledger[0].PaymentMethod == "نقدي" ? "نقدي" : GoodsMethod,
                "سداد خدمات" => "خدمات",
                "سداد" or "سداد نقدي" => "نقدي",
                _ => null
            };
        }
        if (ledger.Count == 2)
        {
            var cash = ledger.FirstOrDefault(r => r.Type == "سداد نقدي" && r.Number == s.Number);
            var svc = ledger.FirstOrDefault(r => r.Type == "سداد خدمات" && r.Number == s.Number + ServicePartSuffix);
            return cash != null && svc != null ? "متعدد" : null;
        }
        return null;
    }

    /// <summary>الطريقة بالكلمات مع اسم الخدمة.</summary>
    public static string EntryMethodWords(DeletedDocumentSnapshot s) =>
        MethodWords(EntryMethod(s) ?? NormalizeMethod(s.PaymentMethod), s.ServiceName);

    /// <summary>سطر القاعدة في نافذة تعديل الحركة: طريقة الدفع المعروفة وأثرها على الخزينة،
    /// ونوع الدين القديم.</summary>
    public static string EntryPaymentRule(DeletedDocumentSnapshot s)
    {
        // Entries without a changeable method get an empty rule line.
        if (!EntryHasMethod(s)) return string.Empty;
        bool customerSide = DocumentDeleteRules.IsCustomerSide(s.Kind);
        string? m = EntryMethod(s);
        if (IsOldDebtEntry(s))
            return m == "نقدي"
                ? "نوع الدين: نقدي — خرج نقده من الخزينة"
                : "نوع الدين: بضاعة — لا يمسّ الخزينة";
        // The service name is appended in brackets only when the snapshot carries one.
        string suffix = string.IsNullOrWhiteSpace(s.ServiceName)
            ? ""
            : " (" + s.ServiceName + ")";
        return m switch
        {
            "خدمات" => "طريقة الدفع: خدمات" + suffix + " — لا يمسّ الخزينة",
            "متعدد" => "طريقة الدفع: متعدد — "
                + "نقدي " + Money(s.Ledger.Where(r => r.Type == "سداد نقدي").Sum(r => r.Amount))
                + " وخدمات " + Money(s.Ledger.Where(r => r.Type == "سداد خدمات").Sum(r => r.Amount))
                + suffix,
            "نقدي" => customerSide
                ? "طريقة الدفع: نقدي — دخل الخزينة"
                : "طريقة الدفع: نقدي — خرج من الخزينة",
            _ => "طريقة الدفع: صيغةٌ قديمة"
        };
    }

    /// <summary>
    /// Only cash, service and split are valid for payment entries. Credit and anything else map to
    /// null, which PlanPaymentMethod turns into PaymentNotCreditMessage.
    /// </summary>
    private static string? NormalizePaymentEntryMethod(string? method) => (method ?? string.Empty).Trim() switch
    {
        "نقدي" => "نقدي",
        "خدمات" => "خدمات",
        "متعدد" => "متعدد",
        _ => null
    };

    /// <summary>السداد المختار هو نفسه المحفوظ — مبالغ وخدمة.</summary>
    private static bool SameEntryPayment(DeletedDocumentSnapshot before, PaymentChange asked)
    {
        // A payment counts as unchanged only when the saved method is known and equals the
        // requested one. A split must also match the service id and both part sums exactly.
        string? saved = EntryMethod(before);
        string method = (asked.Method ?? string.Empty).Trim();
        if (saved == null || method != saved) return false;
        return saved switch
        {
            "خدمات" => asked.ServiceId == before.ServiceId,
            "متعدد" => asked.ServiceId == before.ServiceId
                       && asked.Cash == before.Ledger.Where(r => r.Type == "سداد نقدي").Sum(r => r.Amount)
                       && asked.Service == before.Ledger.Where(r => r.Type == "سداد خدمات").Sum(r => r.Amount),
            _ => true
        };
    }

    /// <summary>
    /// تغيير طريقة الدفع في حركة حساب. يعيد true إن تولّى الطلب (بخطّةٍ أو بمنع)،
    /// وfalse إن بقيت الطريقة كما هي.
    /// </summary>
    private static bool PlanEntryPayment(DocumentEditPlan plan, DocumentEditRequest request,
        EditContext ctx, ref string? block)
    {
        var before = plan.Before;
        // Callers reach this only with a non-null Payment, which PlanEntry checks first.
        var asked = request.Payment!;
        var ledger = before.Ledger;
        bool customerSide = DocumentDeleteRules.IsCustomerSide(before.Kind);

        // صاحب الحركة لا يتغيّر من نافذة الدفع.
        if (request.AttachCustomerId != null && block == null)
            block = OwnerFixedMessage;

        // Each failed check returns true, so PlanEntry ends with FinishEntry and does not plan an
        // amount edit on top of the block.
        if (ledger.Count == 0)
        {
            if (block == null) block = GoneMessage;
            return true;
        }
        if (!EntryHasMethod(before))
        {
            if (block == null)
                block = IsOldDebtEntry(before) ? SupplierOldDebtNoMethodMessage : NoPaymentMethodMessage;
            return true;
        }
        string? savedMethod = EntryMethod(before);
        if (savedMethod == null)
        {
            if (block == null) block = LegacyEntryMessage;
            return true;
        }
        // الدين القديم: نوعه نقدي أو بضاعة.
        if (IsOldDebtEntry(before))
            return PlanOldDebtKind(plan, request, asked, savedMethod, ref block);
        return PlanPaymentMethod(plan, request, asked, savedMethod, ctx, customerSide, ref block);
    }

    private static bool PlanOldDebtKind(DocumentEditPlan plan, DocumentEditRequest request,
        PaymentChange asked, string saved, ref string? block)
    {
        var row = plan.Before.Ledger[0];
        string method = (asked.Method ?? string.Empty).Trim();
        // Only cash and goods are valid kinds. Anything else blocks with OldDebtKindMessage.
        if (method is not ("نقدي" or GoodsMethod))
        {
            if (block == null) block = OldDebtKindMessage;
            return true;
        }
        // Choosing the saved kind returns false, so PlanEntry continues with the plain amount
        // edit.
        if (method == saved) return false;
        decimal amount = request.Amount ?? row.Amount;
        // The amount is validated for the target kind. Being cash is passed as the flag.
        if (block == null) block = LedgerRules.OldDebtAmountError(amount, method == "نقدي");
        var op = new EditLedgerOp
        {
            RowId = row.Id,
            Type = row.Type,
            Number = row.Number,
            OldAmount = row.Amount,
            Amount = amount,
            PaymentMethod = method,
            ServiceId = row.ServiceId,
            // الجزء الذي كان يحمل المبلغ كلّه يحمل المبلغ الجديد.
            CashAmount = row.CashAmount == row.Amount && row.Amount != 0 ? amount : row.CashAmount,
            ServiceAmount = row.ServiceAmount == row.Amount && row.Amount != 0 ? amount : row.ServiceAmount,
            OldEffect = row.Effect,
            NewEffect = DocumentDeleteRules.Effect(true, row.Type, amount),
            Reshape = true,
            Action = EditRowAction.Update
        };
        plan.Ledger.Add(op);
        if (amount != row.Amount) plan.Changes.Add($"مبلغ {plan.Title} من {Money(row.Amount)} إلى {Money(amount)}");
        plan.Changes.Add($"نوع الدين من «{saved}» إلى «{method}»");
        plan.NewTotal = amount;
        plan.NewCash = op.CashAmount;
        plan.NewService = op.ServiceAmount;
        plan.PaymentChanged = true;
        plan.NewPaymentMethod = method;
        return true;
    }

    private static bool PlanPaymentMethod(DocumentEditPlan plan, DocumentEditRequest request,
        PaymentChange asked, string saved, EditContext ctx, bool customerSide, ref string? block)
    {
        var before = plan.Before;
        var ledger = before.Ledger;

        // A method outside cash, service and split is rejected before any amount is worked out.
        string? method = NormalizePaymentEntryMethod(asked.Method);
        if (method == null)
        {
            if (block == null) block = PaymentNotCreditMessage;
            return true;
        }

        // المبالغ بطريقة الدفع الجديدة: أجزاء المتعدّد، وكلّ المبلغ للطريقتين البسيطتين.
        decimal cash = 0, service = 0;
        decimal amount;
        if (method == "متعدد")
        {
            // Split amounts come from the request's part fields when present, otherwise from the
            // payment; negative values become 0.
            cash = Math.Max(0, request.CashPart ?? asked.Cash);
            service = Math.Max(0, request.ServicePart ?? asked.Service);
            amount = cash + service;
            // متعدد بجزءٍ صفري هو طريقته البسيطة.
            if (cash <= 0.0005m || service <= 0.0005m)
                method = service > 0.0005m ? "خدمات" : "نقدي";
        }
        else
            amount = request.Amount ?? before.Total;
        // After collapsing, the whole amount sits on the single remaining part.
        if (method == "نقدي") { cash = amount; service = 0; }
        else if (method == "خدمات") { cash = 0; service = amount; }

        if (amount <= 0 && block == null) block = "المبلغ يجب أن يكون أكبر من صفر.";

        // الخدمة المختارة فعّالة، أو هي نفسها المسجَّلة على الحركة.
        int? serviceId = null;
        string? serviceName = null;
        // A service part needs a selected service that matches the context service. An inactive
        // service is accepted only when it is the one already saved on the entry.
        if (service > 0.0005m)
        {
            var svc = ctx.PaymentService;
            if (asked.ServiceId is not int sid)
            {
                if (block == null) block = method == "متعدد"
                    ? "جزء الخدمات في الدفع المتعدد يحتاج تحديد الخدمة."
                    : "الدفع بالخدمات يحتاج تحديد الخدمة.";
            }
            else if (svc == null || svc.Id != sid || (!svc.IsActive && sid != before.ServiceId))
            {
                if (block == null) block = "الخدمة المختارة غير موجودة (ربما حُذفت للتوّ) — اختر خدمةً أخرى.";
            }
            // The selected id and name are recorded even when the check blocked, so the
            // description still names the choice.
            serviceId = asked.ServiceId;
            serviceName = svc?.Name ?? asked.ServiceName;
        }

        // الطريقة نفسها والخدمة نفسها: لا تغيير.
        if (method == saved && !(service > 0.0005m && serviceId != before.ServiceId))
            return false;

        // The base row is the one numbered like the document, or the first row. The extra row
        // exists only when there are exactly two rows.
        var baseRow = ledger.FirstOrDefault(r => r.Number == before.Number) ?? ledger[0];
        var extra = ledger.Count == 2 ? ledger.First(r => r.Id != baseRow.Id) : null;

        // Builds a reshaped op over an existing row, or an insert when there is none. The old
        // effect of a new row counts as 0.
        EditLedgerOp For(SnapshotLedgerRow? existing, string type, string number, string label,
            decimal amount, decimal cashPart, decimal servicePart, int? rowService) => new()
        {
            RowId = existing?.Id,
            Type = type,
            Number = number,
            OldAmount = existing?.Amount ?? 0,
            Amount = amount,
            PaymentMethod = label,
            ServiceId = rowService,
            CashAmount = cashPart,
            ServiceAmount = servicePart,
            OldEffect = existing?.Effect ?? 0,
            NewEffect = DocumentDeleteRules.Effect(customerSide, type, amount),
            Reshape = true,
            Action = existing == null ? EditRowAction.Insert : EditRowAction.Update
        };

        if (method == "متعدد")
        {
            // سجلٌّ للجزء النقدي وآخر لجزء الخدمات برقمٍ منفصل.
            plan.Ledger.Add(For(baseRow, "سداد نقدي", before.Number, "متعدد",
                cash, cash, 0, null));
            plan.Ledger.Add(For(extra, "سداد خدمات", before.Number + ServicePartSuffix,
                "متعدد", service, 0, service, serviceId));
        }
        else
        {
            plan.Ledger.Add(For(baseRow, method == "خدمات" ? "سداد خدمات" : "سداد نقدي",
                before.Number, method, amount, cash, service, serviceId));
            // Moving from a split to one method deletes the second row, with a new effect of 0, so
            // its old effect leaves the balance.
            if (extra != null)
            {
                // من «متعدد» إلى طريقةٍ واحدة: السجلّ الثاني يُحذف.
                plan.Ledger.Add(new EditLedgerOp
                {
                    RowId = extra.Id,
                    Type = extra.Type,
                    Number = extra.Number,
                    OldAmount = extra.Amount,
                    Amount = 0,
                    PaymentMethod = extra.PaymentMethod,
                    ServiceId = extra.ServiceId,
                    OldEffect = extra.Effect,
                    NewEffect = 0,
                    Action = EditRowAction.Delete
                });
            }
        }

        // The amount line appears only when the amount moved by more than 0.0005. The method line
        // is always added.
        if (Math.Abs(amount - before.Total) > 0.0005m)
            plan.Changes.Add($"مبلغ {plan.Title} من {Money(before.Total)} إلى {Money(amount)}");
        plan.Changes.Add($"طريقة الدفع من «{EntryMethodWords(before)}» إلى «{MethodWords(method, serviceName)}»");
        if (method == "متعدد")
            plan.Changes.Add($"التقسيم الجديد: نقدي {Money(cash)} · خدمات {Money(service)}"
                + (string.IsNullOrWhiteSpace(serviceName) ? "" : $" ({serviceName})"));

        plan.NewTotal = amount;
        plan.NewCash = cash;
        plan.NewService = service;
        // Entry payments never carry credit.
        plan.NewCredit = 0;
        plan.PaymentChanged = true;
        plan.NewPaymentMethod = method;
        plan.NewServiceId = serviceId;
        plan.NewServiceName = serviceName;
        return true;
    }

    /// <summary>
    /// سجلّات المستند في دفتر صاحب الحساب بعد التعديل: الآجل والنقدي والخدمات، كلٌّ في
    /// سجلّه. السجلّ القائم يُعاد استخدامه بدوره، والجزء الذي صار صفراً يُحذف.
    /// </summary>
    /// <returns>رسالة المنع إن كانت سجلّات المستند بصيغةٍ قديمة، وإلّا null.</returns>
    private static string? PlanDocumentLedger(DocumentEditPlan plan, string method, bool customerSide,
        bool asCreated = false)
    {
        var before = plan.Before;
        var existing = new Dictionary<Role, SnapshotLedgerRow>();
        foreach (var row in before.Ledger)
        {
            // Any row with a non-zero account effect counts as credit. Other rows are classified
            // by type words. A row that fits no role, or a second row for the same role, means an
            // older layout and blocks the edit.
            Role? role = row.Effect != 0 ? Role.Credit
                : row.Type.Contains("نقدي", StringComparison.Ordinal) ? Role.Cash
                : row.Type.Contains("خدمات", StringComparison.Ordinal) ? Role.Service
                : row.Type.Contains("آجل", StringComparison.Ordinal) ? Role.Credit
                : null;
            if (role is not Role r || !existing.TryAdd(r, row))
                return "حركات هذا المستند في الدفتر بصيغةٍ قديمة لا تُعدَّل من هنا — احذف المستند وأعد إدخاله.";
        }

        // A sale uses the sale word, and every other kind uses the return word, for the types of
        // new rows.
        string word = before.Kind == "Sale" ? "بيع" : "مرتجع";
        decimal credit = plan.NewCredit;
        // الطريقة المتعدّدة: نقدٌ وآجلٌ وخدماتٌ في إجمالي واحد، بأجزائها.
        decimal cashPart = method == "متعدد" ? plan.NewCash
            : customerSide && method == "نقدي" ? plan.NewTotal : 0m;
        decimal servicePart = method == "متعدد" ? plan.NewService
            : customerSide && method == "خدمات" ? plan.NewTotal : 0m;
        // The customer credit row is always labelled credit. A supplier credit row is labelled
        // split when the payment is split.
        string creditLabel = customerSide ? "آجل"
            : method == "متعدد" ? "متعدد" : "آجل";

        // Only the credit row may be inserted during a normal edit. Cash and service rows are
        // inserted only when the ledger is rebuilt as if created.
        EditLedgerOp? credOp = Reuse(Role.Credit, credit, word + " آجل", creditLabel, null, insertable: true,
            ref existing, asCreated, before, customerSide);
        EditLedgerOp? cashOp = Reuse(Role.Cash, cashPart, word + " نقدي",
            customerSide ? "نقدي" : "متعدد", null, insertable: false,
            ref existing, asCreated, before, customerSide);
        EditLedgerOp? svcOp = Reuse(Role.Service, servicePart, word + " خدمات",
            customerSide ? "خدمات" : "متعدد", plan.NewServiceId, insertable: false,
            ref existing, asCreated, before, customerSide);

        // أرقام السجلّات: الأوّل برقم المستند، والباقي برقمه ولاحقة الجزء.
        bool creditReshaped = credOp?.Action is EditRowAction.Insert or EditRowAction.Delete;
        if (customerSide && (creditReshaped || asCreated))
        {
            var numberedOps = new List<(EditLedgerOp? Op, string Suffix)>();
            if (credOp is { Action: not EditRowAction.Delete }) numberedOps.Add((credOp, "-آجل"));
            if (cashOp is { Action: not EditRowAction.Delete }) numberedOps.Add((cashOp, "-نقدي"));
            if (svcOp is { Action: not EditRowAction.Delete }) numberedOps.Add((svcOp, ServicePartSuffix));
            for (int i = 0; i < numberedOps.Count; i++)
                ReferenceTo(numberedOps[i].Op, i == 0
                    ? before.Number : before.Number + numberedOps[i].Suffix);
        }
        else if (!customerSide && asCreated)
        {
            // A rebuilt supplier ledger uses fixed numbers: bare for credit, suffixed for cash and
            // service.
            ReferenceTo(credOp, before.Number);
            ReferenceTo(cashOp, before.Number + "-نقدي");
            ReferenceTo(svcOp, before.Number + ServicePartSuffix);
        }

        // Ops are added in credit, cash, service order, so a deletion and its replacement are
        // planned together.
        foreach (var op in new[] { credOp, cashOp, svcOp })
            if (op != null) plan.Ledger.Add(op);
        return null;
    }

    private static EditLedgerOp? Reuse(Role role, decimal want, string type, string label,
        int? serviceId, bool insertable, ref Dictionary<Role, SnapshotLedgerRow> existing, bool asCreated,
        DeletedDocumentSnapshot before, bool customerSide)
    {
        // The saved row for this role, if any, is reused before a new one is created.
        existing.TryGetValue(role, out var row);
        bool wants = want > MoneyTolerance;
        // Nothing is planned when there is no saved row and either nothing is wanted or a new row
        // is not allowed.
        if (row == null && !(wants && (insertable || asCreated))) return null;
        // During a normal edit, a cash or service row whose part drops to zero is left as it is
        // rather than deleted. Only the credit row follows the new amount down to deletion.
        if (role != Role.Credit && !wants && !asCreated) return null;

        var op = new EditLedgerOp
        {
            RowId = row?.Id,
            Type = row?.Type ?? type,
            Number = row?.Number ?? before.Number,
            OldAmount = row?.Amount ?? 0,
            Amount = want,
            PaymentMethod = row != null && !asCreated ? row.PaymentMethod : label,
            ServiceId = row != null && !asCreated ? row.ServiceId : serviceId,
            OldEffect = row?.Effect ?? 0
        };
        op.NewEffect = DocumentDeleteRules.Effect(customerSide, op.Type, want);
        // The action is an insert with no saved row and a delete when nothing is wanted. It is an
        // update when the amount, label or service differ, and otherwise none.
        op.Action = row == null ? EditRowAction.Insert
            : !wants ? EditRowAction.Delete
            : want != row.Amount || op.PaymentMethod != row.PaymentMethod
              || op.ServiceId != row.ServiceId ? EditRowAction.Update : EditRowAction.None;
        // A deleted row carries no amount and no effect, so the balance delta subtracts its whole
        // old effect.
        if (op.Action == EditRowAction.Delete) { op.Amount = 0; op.NewEffect = 0; }
        return op;
    }

    private static void ReferenceTo(EditLedgerOp? op, string number)
    {
        // Deleted rows and rows already holding the number are left alone. A renumbered untouched
        // row is promoted to an update so the new number is saved.
        if (op == null || op.Action == EditRowAction.Delete || op.Number == number) return;
        op.Number = number;
        if (op.Action == EditRowAction.None) op.Action = EditRowAction.Update;
    }

    // ——— المخزون ———

    /// <summary>
    /// يجمع أثر الكمية على الصنف الأصل (<see cref="EditContext.HeirOf"/>).
    /// </summary>
    private static void ApplyStockEffect(int? productId, double pieces, string name, EditContext ctx,
        Dictionary<int, double> units, Dictionary<int, string> names)
    {
        if (productId is not int id) return;
        // Quantities are added to the product HeirOf returns, so lines of merged products move the
        // surviving product. The first name seen is kept for messages.
        int target = ctx.HeirOf(id);
        units[target] = units.GetValueOrDefault(target) + pieces;
        names.TryAdd(target, name);
    }

    private static string? PlanStock(DocumentEditPlan plan, EditContext ctx)
    {
        var before = plan.Before;
        int sign = StockSign(before.Kind, before.TransferType);
        // Kinds with no stock direction leave the stock list empty.
        if (sign == 0) return null;   // لا أثر للمستند في المخزون

        var units = new Dictionary<int, double>();
        var names = new Dictionary<int, string>();
        // Each saved line takes its old pieces back out, and every remaining line adds its new
        // pieces. Pieces are quantity times packaging units. For example, 2 boxes of 12 changed to
        // 3 boxes nets +12 pieces before the sign is applied.
        foreach (var op in plan.Lines)
        {
            if (op.LineId != null)
                ApplyStockEffect(op.ProductId, -op.OldQuantity * op.PackagingUnits, op.Name, ctx, units, names);
            if (op.Remains)
                ApplyStockEffect(op.ProductId, op.Quantity * op.PackagingUnits, op.Name, ctx, units, names);
        }

        string? block = null;
        var missing = new List<string>();
        // Products are processed in id order, so moves and messages come out in a stable order.
        foreach (var (id, delta) in units.OrderBy(kv => kv.Key))
        {
            // Net changes below 1e-6 pieces are skipped, so an edit that cancels out moves
            // nothing.
            if (Math.Abs(delta) < 1e-6) continue;
            // A product no longer in the live list is collected for a warning instead of a move.
            if (!ctx.Live.TryGetValue(id, out var product)) { missing.Add(names[id]); continue; }

            double after = DocumentDeleteRules.StockAfter(product.Quantity, sign * delta);
            plan.Stock.Add(new EditStockMove
            {
                ProductId = product.Id,
                Name = product.Name,
                Barcode = product.Barcode,
                Units = sign * delta,
                Before = product.Quantity,
                After = after
            });

            // Only outgoing moves are checked for going negative. The save blocks unless negative
            // stock is allowed, in which case it only warns.
            if (sign * delta < 0 && DocumentDeleteRules.GoesNegative(after))
            {
                if (!ctx.AllowNegativeStock)
                    block ??= $"لا يُحفظ التعديل: كمية «{product.Name}» في المخزون "
                        + $"{DocumentLineRule.ShowQuantity(product.Quantity)} والتعديل يُخرج منها "
                        + $"{DocumentLineRule.ShowQuantity(-sign * delta)} فتصير سالبة، والبيع بالسالب مقفل في الإعدادات.";
                else
                    plan.Warnings.Add($"كمية «{product.Name}» تصير سالبة: {DocumentLineRule.ShowQuantity(after)}");
            }
        }

        // At most three missing names are listed, followed by a count of the rest.
        if (missing.Count > 0)
            plan.Warnings.Add("محذوفٌ من المخزون فلا تتحرّك كميته: "
                + string.Join(" · ", missing.Take(3).Select(n => "«" + n + "»"))
                + (missing.Count > 3 ? $" و{missing.Count - 3} أخرى" : ""));
        return block;
    }

    // ——— حركات الحساب (الدين القديم والسداد) ———

    /// <summary>
    /// حركة حسابٍ مستقلّة: مبالغ لا بنود. السداد المقسَّم يُعدَّل جزءاً جزءاً،
    /// والسطر الواحد بمبلغه.
    /// </summary>
    private static void PlanEntry(DocumentEditPlan plan, DocumentEditRequest request, EditContext context)
    {
        var before = plan.Before;
        bool customerSide = DocumentDeleteRules.IsCustomerSide(before.Kind);
        string? block = plan.BlockingError;
        var ledger = before.Ledger;
        // An entry without ledger rows has nothing to edit and blocks with GoneMessage.
        if (ledger.Count == 0 && block == null) block = GoneMessage;
        PlanDate(plan, request, context, ref block);
        PlanMove(plan, request, context, ref block);

        // A payment request runs first. When it handles the request, whether by a plan or by a
        // block, the amount path below is skipped.
        if (request.Payment != null && block == null
            && PlanEntryPayment(plan, request, context, ref block))
        {
            FinishEntry(plan, request, customerSide, block);
            return;
        }

        // صاحب الحركة لا يتغيّر من هنا.
        if (request.Payment == null && request.AttachCustomerId != null && block == null)
            block = OwnerFixedMessage;

        // Part amounts come from the explicit fields, or from a split payment whose method was not
        // changed.
        decimal? cashPart = request.CashPart
            ?? (request.Payment?.Method == "متعدد" ? (decimal?)request.Payment.Cash : null);
        decimal? servicePart = request.ServicePart
            ?? (request.Payment?.Method == "متعدد" ? (decimal?)request.Payment.Service : null);
        // Cash and service rows are looked up only when the entry has exactly two rows.
        var cashRow = ledger.Count == 2
            ? ledger.FirstOrDefault(r => r.Type == "سداد نقدي") : null;
        var svcRow = ledger.Count == 2
            ? ledger.FirstOrDefault(r => r.Type == "سداد خدمات") : null;

        // Builds an amount-only op that keeps the row's type, number, method and service. A part
        // that held the full amount follows the new amount, and an unchanged amount leaves the row
        // untouched.
        EditLedgerOp Op(SnapshotLedgerRow r, decimal amount) => new()
        {
            RowId = r.Id,
            Type = r.Type,
            Number = r.Number,
            OldAmount = r.Amount,
            Amount = amount,
            PaymentMethod = r.PaymentMethod,
            ServiceId = r.ServiceId,
            CashAmount = r.CashAmount == r.Amount && r.Amount != 0 ? amount : r.CashAmount,
            ServiceAmount = r.ServiceAmount == r.Amount && r.Amount != 0 ? amount : r.ServiceAmount,
            OldEffect = r.Effect,
            NewEffect = DocumentDeleteRules.Effect(customerSide, r.Type, amount),
            Action = amount != r.Amount ? EditRowAction.Update : EditRowAction.None
        };

        bool split = cashRow != null && svcRow != null;
        // More than one row without the two-part split shape counts as an older layout and blocks.
        if (ledger.Count > 1 && !split && block == null) block = LegacyEntryMessage;

        string label = plan.Title;
        if (split)
        {
            decimal cash = cashPart ?? cashRow!.Amount;
            decimal service = servicePart ?? svcRow!.Amount;
            // Both parts of a split must stay above zero. Turning a split into one method is done
            // by deleting and re-entering it, not here.
            if (cash <= 0 || service <= 0)
            {
                block ??= "في السداد المقسَّم يبقى كلٌّ من الجزأين أكبر من صفر — "
                    + "ولتحويله إلى طريقةٍ واحدة احذفه وسجّله من جديد.";
            }
            plan.Ledger.Add(Op(cashRow!, cash));
            plan.Ledger.Add(Op(svcRow!, service));
            if (cash != cashRow!.Amount) plan.Changes.Add($"الجزء النقدي من {Money(cashRow.Amount)} إلى {Money(cash)}");
            if (service != svcRow!.Amount) plan.Changes.Add($"جزء الخدمات من {Money(svcRow.Amount)} إلى {Money(service)}");
            plan.NewCash = cash;
            plan.NewService = service;
            plan.NewTotal = cash + service;
        }
        else if (ledger.Count == 1)
        {
            var row = ledger[0];
            decimal amount = request.Amount ?? row.Amount;
            if (row.Type == "دين قديم")
            {
                // A customer old debt is checked as cash only when its row is marked cash. A
                // supplier old debt is always checked as goods.
                string? why = LedgerRules.OldDebtAmountError(
                    amount, customerSide && row.PaymentMethod == "نقدي");
                if (why != null && block == null) block = why;
            }
            else if (amount <= 0 && block == null)
                block = "المبلغ يجب أن يكون أكبر من صفر.";
            var op = Op(row, amount);
            plan.Ledger.Add(op);
            if (amount != row.Amount) plan.Changes.Add($"مبلغ {label} من {Money(row.Amount)} إلى {Money(amount)}");
            plan.NewTotal = amount;
            plan.NewCash = op.CashAmount;
            plan.NewService = op.ServiceAmount;
        }

        FinishEntry(plan, request, customerSide, block);
    }

    private static void FinishEntry(DocumentEditPlan plan, DocumentEditRequest request,
        bool customerSide, string? block)
    {
        var before = plan.Before;
        DescribeDate(plan);
        DescribeMove(plan);
        // Notes are compared after trimming, with blank treated as null. So "a " versus "a" is no
        // change, while clearing notes is one.
        if (request.NotesSet)
        {
            string? next = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();
            string? old = string.IsNullOrWhiteSpace(before.Notes) ? null : before.Notes.Trim();
            if (!string.Equals(next, old, StringComparison.Ordinal))
            {
                plan.NotesChanged = true;
                plan.NewNotes = next;
                // Trunc keeps the change line short by cutting each side to 40 characters with an
                // ellipsis.
                plan.Changes.Add($"الملاحظات من «{Trunc(old)}» إلى «{Trunc(next)}»");
                // تعديل الملاحظات يُحدِّث سجلّات الدفتر أيضاً.
                foreach (var o in plan.Ledger)
                    if (o.Action == EditRowAction.None) o.Action = EditRowAction.Update;
            }
        }

        plan.BalanceDelta = plan.Ledger.Sum(o => o.NewEffect - o.OldEffect);
        // For a move, the balance delta is reassigned to the new owner before it is described.
        FinishMove(plan);
        if (plan.Moved)
            DescribeMoveBalances(plan, customerSide);
        else if (plan.BalanceDelta != 0)
        {
            decimal balanceAfter = before.BalanceBefore + plan.BalanceDelta;
            plan.Changes.Add((customerSide ? "دين الزبون" : "دينك للمورد")
                + " " + Signed(plan.BalanceDelta) + " فيصير "
                + DocumentDeleteRules.BalanceWords(balanceAfter, customerSide));

            // Warns only when the balance crosses from zero or above to below zero, not when it
            // was already negative.
            if (balanceAfter < 0 && before.BalanceBefore >= 0)
                plan.Warnings.Add(customerSide
                    ? "الزبون دفع أكثر مما يبقى عليه بعد التعديل: يصير له فائض " + Money(-balanceAfter)
                    : "دفعتَ للمورد أكثر مما يبقى له بعد التعديل: يصير لك عنده " + Money(-balanceAfter));
        }

        // الخزينة: أثر الحركة قبل التعديل ناقص أثرها بعده.
        var after = new DeletedDocumentSnapshot
        {
            Kind = before.Kind,
            Ledger = plan.Ledger.Where(o => o.Action != EditRowAction.Delete)
                .Select(o => new SnapshotLedgerRow
                {
                    Type = o.Type, Amount = o.Amount, PaymentMethod = o.PaymentMethod,
                    CashAmount = o.CashAmount, ServiceAmount = o.ServiceAmount
                }).ToList()
        };
        // Before minus after, the same direction as for documents with lines, so a positive value
        // means the drawer rises.
        plan.DrawerDelta = DocumentDeleteRules.DrawerDelta(before) - DocumentDeleteRules.DrawerDelta(after);
        DescribeDrawer(plan);
        plan.BlockingError = block;
    }

    // ——— تغيير صاحب المستند ———

    /// <summary>رسالة صاحبٍ مختار لم يعد موجوداً.</summary>
    public static string MoveTargetGoneMessage(bool customerSide) =>
        (customerSide ? "الزبون" : "المورد") + " المختار غير موجود (ربما حُذف للتوّ) — اختر غيره.";

    /// <summary>
    /// طلب نقل المستند إلى صاحب حسابٍ آخر: للمستند صاحبٌ، والصاحب الجديد موجود.
    /// </summary>
    private static void PlanMove(DocumentEditPlan plan, DocumentEditRequest request, EditContext ctx,
        ref string? block)
    {
        // No move target means no move.
        if (request.MoveToPartyId is not int target) return;
        var before = plan.Before;
        // Transfers, write-offs and ownerless documents cannot be moved.
        if (IsStockOnly(before.Kind) || before.PartyId == null)
        {
            block ??= NoOwnerToMoveMessage;
            return;
        }
        // Choosing the current owner is silently ignored and planned as no move.
        if (target == before.PartyId.Value) return;
        // The context must hold the chosen party with the same id, otherwise it is treated as
        // deleted.
        if (ctx.MoveParty == null || ctx.MoveParty.Id != target)
        {
            block ??= MoveTargetGoneMessage(
                DocumentDeleteRules.IsCustomerSide(before.Kind));
            return;
        }
        plan.MovePartyId = target;
        plan.MovePartyName = ctx.MoveParty.Name;
        plan.MovePartyBalanceBefore = ctx.MoveParty.Balance;
    }

    /// <summary>أثر النقل على الحسابين: القديم يعكس أثر سجلّاته المحفوظة، والجديد يأخذه مع فرق التعديل.</summary>
    private static void FinishMove(DocumentEditPlan plan)
    {
        if (!plan.Moved) return;
        var before = plan.Before;
        // The old owner loses the whole saved effect, and the new owner gains it plus the edit's
        // own delta. For example, a saved effect of 100 with an edit adding 20 gives −100 for the
        // old owner and +120 for the new one.
        decimal signed = before.Ledger.Sum(r => r.Effect);
        plan.OldPartyDelta = -signed;
        plan.BalanceDelta = signed + plan.BalanceDelta;
        // From here, PartyBalanceBefore refers to the new owner, so later balance text and areas
        // use that owner's balance.
        plan.PartyBalanceBefore = plan.MovePartyBalanceBefore;
    }

    /// <summary>سطر النقل في الملخّص: القديم ← الجديد.</summary>
    private static void DescribeMove(DocumentEditPlan plan)
    {
        if (!plan.Moved) return;
        plan.Changes.Add(MoveLine(
            DocumentDeleteRules.IsCustomerSide(plan.Before.Kind),
            plan.Before.PartyName, plan.MovePartyName));
    }

    public static string MoveLine(bool customerSide, string? from, string? to) =>
        $"{(customerSide ? "الزبون" : "المورد")} من «{PartyWord(from)}» إلى «{PartyWord(to)}»";

    /// <summary>اسم الصاحب للعرض، و«بلا اسم» إن كان فارغاً.</summary>
    private static string PartyWord(string? name) =>
        string.IsNullOrWhiteSpace(name) ? "بلا اسم" : name.Trim();

    /// <summary>سطر النقل من سجلّ التعديل المحفوظ.</summary>
    public static string DescribeMoved(DocumentEditRecord rec)
    {
        // Records without a title rebuild it from the kind and the first ledger type in the stored
        // snapshot.
        string kind = string.IsNullOrWhiteSpace(rec.Title)
            ? DocumentDeleteRules.Title(rec.DocKind,
                rec.Before?.Ledger.FirstOrDefault()?.Type)
            : rec.Title;
        return $"نقل {kind} {rec.Number} من «{PartyWord(rec.MovedFromPartyName)}» "
            + $"إلى «{PartyWord(rec.MovedToPartyName)}»";
    }

    /// <summary>سطرا دين الصاحب القديم والجديد في ملخّص النقل.</summary>
    private static void DescribeMoveBalances(DocumentEditPlan plan, bool customerSide)
    {
        var before = plan.Before;
        string title = customerSide ? "دين الزبون" : "دينك للمورد";
        // The old owner's line is skipped when its delta is zero. The new owner's line and the
        // overpayment warning use the new owner's balance.
        if (plan.OldPartyDelta != 0)
            plan.Changes.Add($"{title} «{PartyWord(before.PartyName)}» {Signed(plan.OldPartyDelta)} فيصير "
                + DocumentDeleteRules.BalanceWords(
                    before.BalanceBefore + plan.OldPartyDelta, customerSide));
        if (plan.BalanceDelta == 0) return;
        decimal after = plan.PartyBalanceBefore + plan.BalanceDelta;
        plan.Changes.Add($"{title} «{PartyWord(plan.MovePartyName)}» {Signed(plan.BalanceDelta)} فيصير "
            + DocumentDeleteRules.BalanceWords(after, customerSide));
        if (after < 0 && plan.PartyBalanceBefore >= 0)
            plan.Warnings.Add(customerSide
                ? $"الزبون «{PartyWord(plan.MovePartyName)}» يصير له فائض {Money(-after)} بعد النقل"
                : $"المورد «{PartyWord(plan.MovePartyName)}» يصير لك عنده {Money(-after)} بعد النقل");
    }

    /// <summary>هل التعديل تغيير الصاحب وحده؟</summary>
    public static bool IsOwnerOnly(DocumentEditPlan plan)
    {
        // True only when the owner changes and everything else, including date, payment, lines and
        // ledger rows, stays as saved.
        return plan.Moved
            && !plan.DateChanged
            && !plan.PaymentChanged
            && plan.NewTotal == plan.Before.Total
            && plan.Stock.Count == 0
            && !plan.NotesChanged
            && plan.Lines.All(l => l.Action == EditRowAction.None)
            && plan.Ledger.All(o => o.Action == EditRowAction.None)
            && plan.NewDiscount == plan.Before.Discount;
    }

    /// <summary>سطر النقل في الملخّص.</summary>
    public static string? MoveLineOf(IEnumerable<string> changes) =>
        changes.FirstOrDefault(c =>
            (c.StartsWith("الزبون من «", StringComparison.Ordinal)
             || c.StartsWith("المورد من «", StringComparison.Ordinal))
            && c.Contains("» إلى «", StringComparison.Ordinal));

    /// <summary>
    /// تحذير فاتورةٍ مدفوعةٍ إلكترونياً: التعديل تسجيلٌ فقط ولا يردّ مالاً ولا يخصمه.
    /// </summary>
    public static string ElectronicPaidWarning(string? reference) =>
        "هذه الفاتورة دُفعت إلكترونياً" + (string.IsNullOrWhiteSpace(reference)
            ? "" : " (رقم العملية " + reference!.Trim() + ")")
        + ": التعديل هنا تسجيلٌ فقط — لا مال يُردّ إلى حساب الزبون ولا يُخصم منه";

    /// <summary>هل المستند بيعٌ مسجَّلٌ برقم عمليةٍ إلكترونية؟</summary>
    public static bool IsElectronicPaid(DeletedDocumentSnapshot s) =>
        s.Kind == "Sale" && !string.IsNullOrWhiteSpace(s.PaymentReference);

    /// <summary>رسالة خدمة دفعٍ إلكتروني لا تُختار من نافذة التعديل.</summary>
    public static string GatewayServiceMessage(string serviceName) =>
        $"خدمة «{serviceName}» دفعٌ إلكتروني يُخصم من الزبون لحظة البيع: لا تُختار من نافذة التعديل.\n"
        + "اختر خدمةً أخرى أو طريقة دفعٍ أخرى.";

    /// <summary>الأنواع التي تُغيَّر فيها طريقة الدفع.</summary>
    public static bool SupportsPaymentChange(string kind)
    {
        return kind is "Sale" or "SaleReturn" or "Purchase" or "PurchaseReturn";
    }

    /// <summary>
    /// هل تُغيَّر طريقة الدفع في هذا المستند؟ حركات الحساب تحتاج طريقةً معروفة.
    /// </summary>
    public static bool SupportsPaymentChange(DeletedDocumentSnapshot s)
    {
        // Documents decide by kind. Entries need a method they can recognise.
        if (!IsEntry(s.Kind))
            return SupportsPaymentChange(s.Kind);
        return EntryHasMethod(s);
    }

    /// <summary>
    /// سبب منع تغيير الدفع: حركةٌ مقسَّمة بصيغةٍ قديمة.
    /// </summary>
    public static string? PaymentChangeBlock(DeletedDocumentSnapshot s)
    {
        // Blocks only entries that have a method, but whose ledger shape EntryMethod cannot name.
        if (!IsEntry(s.Kind) || !EntryHasMethod(s) || EntryMethod(s) != null)
            return null;
        return LegacyEntryMessage;
    }

    /// <summary>الطريقة بالكلمات، ومعها اسم الخدمة.</summary>
    public static string MethodWords(string method, string? serviceName)
    {
        // The service name is added only for the service method.
        if (method != "خدمات" || string.IsNullOrWhiteSpace(serviceName)) return method;
        return "خدمات (" + serviceName + ")";
    }

    /// <summary>الدفع المطلوب هو نفسه المحفوظ.</summary>
    public static bool SamePayment(DeletedDocumentSnapshot before, PaymentChange asked)
    {
        // For documents, a split must match cash and service exactly. The service id is compared
        // only when a service part exists.
        if (IsEntry(before.Kind)) return SameEntryPayment(before, asked);
        string method = NormalizeMethod(asked.Method);
        if (method != NormalizeMethod(before.PaymentMethod)) return false;
        return method switch
        {
            "متعدد" => asked.Cash == before.Cash && asked.Service == before.Service
                && (asked.Service <= MoneyTolerance || asked.ServiceId == before.ServiceId),
            "خدمات" => asked.ServiceId == before.ServiceId,
            _ => true
        };
    }

    private static decimal Remainder(decimal total, decimal cash, decimal service)
    {
        // A remainder within tolerance becomes exactly 0. For example, total 100, cash 60 and
        // service 40.0003 gives 0 instead of −0.0003.
        decimal rest = total - cash - service;
        return Math.Abs(rest) <= MoneyTolerance ? 0 : rest;
    }

    /// <summary>
    /// تقسيم الإجمالي الجديد على النقد والخدمات والآجل: بالطريقة المحفوظة إن لم يُطلب
    /// تغييرها، وإلّا بالطريقة المطلوبة.
    /// </summary>
    private static PaymentSplit SplitPayment(DeletedDocumentSnapshot before, decimal newTotal,
        PaymentChange? asked, EditContext ctx, bool hasParty, bool customerSide)
    {
        string saved = NormalizeMethod(before.PaymentMethod);
        string partyWord = customerSide ? "زبون" : "مورد";
        var split = new PaymentSplit
        {
            Method = saved,
            ServiceId = before.ServiceId,
            ServiceName = before.ServiceName
        };

        // Without a payment request, the saved method is kept and only its amounts follow the new
        // total.
        if (asked == null)
        {
            switch (saved)
            {
                case "آجل":
                    split.Credit = newTotal;
                    break;
                case "خدمات":
                    split.Service = newTotal;
                    break;
                case "متعدد":
                    // المدفوع نقداً وخدماتٍ ثابت، والفرق على الآجل.
                    split.Cash = Math.Max(0, before.Cash);
                    split.Service = Math.Max(0, before.Service);
                    split.Credit = Remainder(newTotal, split.Cash, split.Service);
                    if (split.Credit < -MoneyTolerance)
                        split.Block ??= $"المستند مدفوعٌ بطريقة «متعدد»: المدفوع نقداً وخدمات {Money(split.Cash + split.Service)} "
                            + $"والإجمالي الجديد {Money(newTotal)} أقلّ منه.\nلا يُعدَّل المستند إلى ما دون المدفوع — سجّل مرتجعاً بالفرق.";
                    else if (split.Credit > MoneyTolerance && !hasParty)
                        split.Block ??= "الزيادة فوق المدفوع تصير آجلاً، والمستند بلا " + partyWord + " — لا تُسجَّل.";
                    split.Credit = Math.Max(0, split.Credit);
                    break;
                default:
                    split.Cash = newTotal;
                    break;
            }
            // Credit always needs an owner, whatever the method.
            if (split.Credit > MoneyTolerance && !hasParty)
                split.Block ??= "الآجل يحتاج صاحب حساب، والمستند بلا " + partyWord + ".";
            return split;
        }

        string method = NormalizeMethod(asked.Method);
        switch (method)
        {
            case "آجل":
                split.Credit = newTotal;
                break;
            case "خدمات":
                split.Service = newTotal;
                break;
            // A requested split is checked the same way, but the parts come from the request.
            case "متعدد":
                split.Cash = Math.Max(0, asked.Cash);
                split.Service = Math.Max(0, asked.Service);
                split.Credit = Remainder(newTotal, split.Cash, split.Service);
                if (split.Credit < -MoneyTolerance)
                    split.Block ??= $"المدفوع نقداً وخدمات ({Money(split.Cash + split.Service)}) أكبر من إجمالي المستند ({Money(newTotal)}) — "
                        + "افتح «تغيير طريقة الدفع» وصحّح التقسيم.";
                split.Credit = Math.Max(0, split.Credit);
                bool hasCash = split.Cash > MoneyTolerance;
                bool hasService = split.Service > MoneyTolerance;
                bool hasCredit = split.Credit > MoneyTolerance;
                // A split with two or more non-zero parts stays a split.
                if ((hasCash ? 1 : 0) + (hasService ? 1 : 0) + (hasCredit ? 1 : 0) > 1) break;
                // متعدد بجزءٍ واحد هو طريقته البسيطة.
                method = hasService ? "خدمات" : hasCredit ? "آجل" : "نقدي";
                split.Cash = method == "نقدي" ? newTotal : 0;
                split.Service = method == "خدمات" ? newTotal : 0;
                split.Credit = method == "آجل" ? newTotal : 0;
                break;
            default:
                split.Cash = newTotal;
                break;
        }
        split.Method = method;

        // A service part needs a chosen service matching the context. An inactive one is allowed
        // only when already saved, and a gateway service is refused for sales unless already
        // saved.
        if (split.Service > MoneyTolerance)
        {
            var svc = ctx.PaymentService;
            if (asked.ServiceId is not int sid)
                split.Block ??= method == "متعدد"
                    ? "جزء الخدمات في الدفع المتعدد يحتاج تحديد الخدمة."
                    : "الدفع بالخدمات يحتاج تحديد الخدمة.";
            else if (svc == null || svc.Id != sid || (!svc.IsActive && sid != before.ServiceId))
                split.Block ??= "الخدمة المختارة غير موجودة (ربما حُذفت للتوّ) — اختر خدمةً أخرى.";
            else if (svc.IsGateway && before.Kind == "Sale" && sid != before.ServiceId)
                split.Block ??= GatewayServiceMessage(svc.Name);
            split.ServiceId = asked.ServiceId;
            split.ServiceName = svc?.Name ?? asked.ServiceName;
        }
        else
        {
            // With no service part, the service id and name are cleared.
            split.ServiceId = null;
            split.ServiceName = null;
        }

        // The payment counts as changed when the method differs, when a service part uses another
        // service, or when a split's parts moved.
        split.Changed = method != saved
            || (split.Service > MoneyTolerance && split.ServiceId != before.ServiceId)
            || (method == "متعدد" && (split.Cash != before.Cash || split.Service != before.Service));
        if (!split.Changed)
        {
            // An unchanged payment keeps the saved service fields exactly.
            split.ServiceId = before.ServiceId;
            split.ServiceName = before.ServiceName;
        }

        if (split.Credit > MoneyTolerance && !hasParty)
            split.Block ??= customerSide
                ? "الآجل يحتاج زبوناً والمستند بلا زبون — افتح «تغيير طريقة الدفع» واختر الزبون."
                : "الآجل يحتاج صاحب حساب، والمستند بلا مورد.";
        return split;
    }

    /// <summary>
    /// ربط زبونٍ ببيعٍ أو مرتجعٍ محفوظٍ بلا زبون. يعيد true إن رُبط.
    /// </summary>
    private static bool PlanAttach(DocumentEditPlan plan, DocumentEditRequest request, EditContext ctx,
        ref string? block)
    {
        var before = plan.Before;
        // Reset to the saved balance first, so a failed attach leaves the saved owner's balance in
        // place.
        plan.PartyBalanceBefore = before.BalanceBefore;
        if (request.AttachCustomerId is not int customerId) return false;
        // A document that already has an owner cannot be attached. A different id, or a supplier
        // document, blocks; the same customer is silently ignored.
        if (before.PartyId != null)
        {
            if (before.PartyId.Value != customerId || !DocumentDeleteRules.IsCustomerSide(before.Kind))
                block ??= OwnerFixedMessage;
            return false;
        }
        // Only sales and sale returns can gain a customer.
        if (before.Kind is not ("Sale" or "SaleReturn"))
        {
            block ??= OwnerFixedMessage;
            return false;
        }
        if (ctx.AttachParty == null || ctx.AttachParty.Id != customerId)
        {
            block ??= "الزبون المختار غير موجود (ربما حُذف للتوّ) — اختر زبوناً آخر.";
            return false;
        }
        plan.AttachPartyId = customerId;
        plan.AttachPartyName = ctx.AttachParty.Name;
        plan.PartyBalanceBefore = ctx.AttachParty.Balance;
        return true;
    }

    /// <summary>أسطر الملخّص للمستند ذي البنود: البنود، المخزون، ثم المال.</summary>
    private static void DescribeLines(DocumentEditPlan plan, bool customerSide)
    {
        var before = plan.Before;
        // Lines are described first, in op order. The unit name is shown only for packages holding
        // more than one piece.
        foreach (var op in plan.Lines)
        {
            string unit = op.PackagingUnits > 1 ? " " + op.PackagingName : "";
            switch (op.Action)
            {
                case EditRowAction.Insert:
                    plan.Changes.Add($"أُضيف «{op.Name}»: {Qty(op.Quantity)}{unit} بسعر {Money(op.Price)}"
                        + (op.Reason == null ? string.Empty : " — السبب: " + op.Reason));
                    break;
                case EditRowAction.Delete:
                    plan.Changes.Add($"حُذف «{op.Name}»: كان {Qty(op.OldQuantity)}{unit} بسعر {Money(op.OldPrice)}");
                    break;
                case EditRowAction.Update:
                    if (!SameQuantity(op.Quantity, op.OldQuantity))
                        plan.Changes.Add($"«{op.Name}»: الكمية من {Qty(op.OldQuantity)} إلى {Qty(op.Quantity)}{unit}");
                    if (op.Price != op.OldPrice)
                        plan.Changes.Add($"«{op.Name}»: السعر من {Money(op.OldPrice)} إلى {Money(op.Price)}");
                    if (op.Reason != op.OldReason)
                        plan.Changes.Add($"«{op.Name}»: السبب من «{op.OldReason}» إلى «{op.Reason}»");
                    break;
            }
        }

        foreach (var move in plan.Stock)
            plan.Changes.Add(move.Units > 0
                ? $"المخزون: «{move.Name}» يزيد {DocumentLineRule.ShowQuantity(move.Units)} فيصير {DocumentLineRule.ShowQuantity(move.After)}"
                : $"المخزون: «{move.Name}» ينقص {DocumentLineRule.ShowQuantity(-move.Units)} فيصير {DocumentLineRule.ShowQuantity(move.After)}");

        // Marks where the money lines begin in Changes. DescribeForConfirm passes it to
        // AppendChangeLines so they can be set apart from the line and stock changes.
        plan.MoneyChangesFrom = plan.Changes.Count;
        DescribeDate(plan);
        DescribeMove(plan);
        if (plan.NewDiscount != before.Discount)
            plan.Changes.Add("الخصم من " + Money(before.Discount) + " إلى " + Money(plan.NewDiscount));
        if (Math.Abs(plan.NewTotal - before.Total) > MoneyTolerance)
            plan.Changes.Add($"{TotalWord(before.Kind)} من {Money(before.Total)} إلى {Money(plan.NewTotal)} ({Signed(plan.NewTotal - before.Total)})");
        DescribePayment(plan);

        string side = customerSide ? "الزبون" : "المورد";
        foreach (var op in plan.Ledger)
        {
            // Ledger ops with no effect before or after do not change the account, so they are not
            // listed.
            if (op.OldEffect == 0 && op.NewEffect == 0) continue;
            if (op.Action == EditRowAction.Insert)
                plan.Changes.Add($"تُضاف إلى حساب {side} حركة «{op.Type}» بمبلغ {Money(op.Amount)} بتاريخ المستند");
            else if (op.Action == EditRowAction.Delete)
                plan.Changes.Add($"تُحذف من حساب {side} حركة «{op.Type}» (كانت {Money(op.OldAmount)})");
        }

        if (plan.Moved)
            DescribeMoveBalances(plan, customerSide);
        else if (plan.BalanceDelta != 0)
        {
            // Uses PartyBalanceBefore, which is the attached customer's balance when PlanAttach
            // linked one.
            decimal balanceAfter = plan.PartyBalanceBefore + plan.BalanceDelta;
            plan.Changes.Add((customerSide ? "دين الزبون" : "دينك للمورد")
                + " " + Signed(plan.BalanceDelta) + " فيصير "
                + DocumentDeleteRules.BalanceWords(balanceAfter, customerSide));
            if (balanceAfter < 0 && plan.PartyBalanceBefore >= 0)
                plan.Warnings.Add(customerSide
                    ? "الزبون دفع أكثر مما يبقى عليه بعد التعديل: يصير له فائض " + Money(-balanceAfter)
                    : "دفعتَ للمورد أكثر مما يبقى له بعد التعديل: يصير لك عنده " + Money(-balanceAfter));
        }
        // Called last because it may run PlanShiftMove, which adds both a change line and a
        // warning.
        DescribeDrawer(plan);
    }

    /// <summary>أسطر تغيير الدفع وربط الزبون في الملخّص.</summary>
    private static void DescribePayment(DocumentEditPlan plan)
    {
        var before = plan.Before;
        if (plan.PaymentChanged)
        {
            string oldMethod = NormalizeMethod(before.PaymentMethod);
            string serviceName = plan.NewService > 0 && !string.IsNullOrWhiteSpace(plan.NewServiceName)
                ? " (" + plan.NewServiceName + ")" : "";
            string parts = $"نقدي {Money(plan.NewCash)} · خدمات {Money(plan.NewService)}{serviceName} · آجل {Money(plan.NewCredit)}";
            // A split changed to another split shows both splits side by side. Any other change
            // shows the method words and, for a new split, its parts.
            if (oldMethod == "متعدد" && plan.NewPaymentMethod == "متعدد")
                plan.Changes.Add($"تقسيم الدفع من (نقدي {Money(before.Cash)} · خدمات {Money(before.Service)} · آجل {Money(before.Credit)}) إلى ({parts})");
            else
            {
                plan.Changes.Add($"طريقة الدفع من «{MethodWords(oldMethod, before.ServiceName)}» إلى «{MethodWords(plan.NewPaymentMethod, plan.NewServiceName)}»");
                if (plan.NewPaymentMethod == "متعدد")
                    plan.Changes.Add("التقسيم الجديد: " + parts);
            }
        }
        if (plan.AttachPartyId != null)
            plan.Changes.Add("صاحب الحساب: الزبون «" + plan.AttachPartyName + "» (كان المستند بلا زبون)");
    }

    /// <summary>ملخّص التعديل في سطرٍ واحد.</summary>
    public static string Summarize(DocumentEditPlan plan)
    {
        // Gives a fixed text for no plan or no changes. Otherwise one line counts the changes,
        // then notes stock, total, method, date, owner, debt and warnings, joined with middle
        // dots.
        if (plan == null || !plan.HasChanges) return "لا تغييرات";
        var parts = new List<string>
        {
            $"{plan.Changes.Count} {(plan.Changes.Count == 1 ? "تغيير" : "تغييرات")}"
        };
        if (plan.Stock.Count > 0)
            parts.Add("المخزون تحرّك في " + PurchaseEditPlanner.ProductsWord(plan.Stock.Count));
        if (Math.Abs(plan.NewTotal - plan.Before.Total) > MoneyTolerance)
            parts.Add(TotalWord(plan.Before.Kind) + " " + Signed(plan.NewTotal - plan.Before.Total));
        if (plan.PaymentChanged)
            parts.Add("طريقة الدفع ← " + plan.NewPaymentMethod);
        if (plan.DateChanged)
            parts.Add("التاريخ ← " + DocumentDeleteRules.Day(plan.NewDate!.Value));
        if (plan.Moved)
            parts.Add((DocumentDeleteRules.IsCustomerSide(plan.Before.Kind) ? "الزبون" : "المورد")
                + " ← " + plan.MovePartyName);
        if (plan.BalanceDelta != 0)
            parts.Add("الدين " + Signed(plan.BalanceDelta));
        if (plan.Warnings.Count > 0)
            parts.Add($"{plan.Warnings.Count} {(plan.Warnings.Count == 1 ? "تنبيه" : "تنبيهات")}");
        return string.Join(" · ", parts);
    }

    private static string TotalWord(string kind) =>
        kind == "DamagedGoods" ? "قيمة الخسارة" : "الإجمالي";

    public static string ConfirmTitle(DocumentEditPlan plan) => "تعديل " + plan.Title;

    /// <summary>نصّ نافذة التأكيد قبل الحفظ.</summary>
    public static string DescribeForConfirm(DocumentEditPlan plan, int maxLines = 14)
    {
        var sb = new StringBuilder();
        // Banking lines are written after the change lines because they live in Areas, not
        // Changes.
        sb.AppendLine($"{plan.Title} {plan.Before.Number} — سيُحفظ التعديل ويُطبَّق فوراً:");
        sb.AppendLine();
        // maxLines limits how many change lines are shown, and MoneyChangesFrom tells the helper
        // where the money lines start.
        PurchaseEditPlanner.AppendChangeLines(sb, plan.Changes, plan.MoneyChangesFrom, maxLines);
        foreach (var line in BankingLines(plan))
            sb.AppendLine("• " + line);
        if (plan.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("تنبيهات:");
            foreach (var warning in plan.Warnings)
                sb.AppendLine("⚠ " + warning);
        }
        sb.AppendLine();
        sb.AppendLine("تُحفظ نسخةٌ في سجلّ التعديلات بالتاريخ والوقت والمستخدم. هل تريد المتابعة؟");
        return sb.ToString().TrimEnd();
    }

    /// <summary>سجلّ التعديل الذي يُحفظ مع المستند.</summary>
    public static DocumentEditRecord ToRecord(DocumentEditPlan plan)
    {
        // The method is stored only when it changed. Areas are stored as null when empty. Focus is
        // the date-only marker first, then the owner-only marker. The full before snapshot is kept
        // for history.
        return new DocumentEditRecord
        {
            DocKind = plan.Before.Kind,
            DocId = plan.Before.Id,
            Number = plan.Before.Number,
            Title = plan.Title,
            Summary = Summarize(plan),
            Changes = plan.Changes.ToList(),
            Warnings = plan.Warnings.ToList(),
            OldTotal = plan.Before.Total,
            NewTotal = plan.NewTotal,
            BalanceDelta = plan.BalanceDelta,
            NewPaymentMethod = plan.PaymentChanged ? plan.NewPaymentMethod : null,
            AttachPartyId = plan.AttachPartyId,
            AttachPartyName = plan.AttachPartyName,
            Areas = plan.Areas.Count > 0 ? plan.Areas.ToList() : null,
            PaymentOnly = IsPaymentOnly(plan),
            NewDate = plan.NewDate,
            Focus = IsDateOnly(plan) ? DateFocus : IsOwnerOnly(plan) ? OwnerFocus : null,
            MovedFromPartyId = plan.Moved ? plan.Before.PartyId : null,
            MovedFromPartyName = plan.Moved ? plan.Before.PartyName : null,
            MovedToPartyId = plan.MovePartyId,
            MovedToPartyName = plan.MovePartyName,
            OldPartyDelta = plan.OldPartyDelta,
            Before = plan.Before
        };
    }

    public static string SerializeRecord(DocumentEditRecord record) =>
        JsonSerializer.Serialize(record, PurchaseEditPlanner.JsonOptions);

    /// <summary>قراءة سجلّ تعديلٍ محفوظ، أو null إن لم يكن سجلّ تعديل مستند.</summary>
    public static DocumentEditRecord? TryParseRecord(string? json)
    {
        // Blank input, any exception while deserialising, and records of another kind all give
        // null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var record = JsonSerializer.Deserialize<DocumentEditRecord>(json, PurchaseEditPlanner.JsonOptions);
            return record != null && record.Kind == EditAction ? record : null;
        }
        catch
        {
            return null;
        }
    }

    public static string DescribeRecord(DocumentEditRecord rec)
    {
        var lines = new List<string> { $"{rec.Title} {rec.Number}: {rec.Summary}" };
        lines.AddRange(rec.Changes.Select(c => "• " + c));
        lines.AddRange(rec.Warnings.Select(w => "⚠ " + w));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>نسخ المستند: الإنشاء ثم كلّ تعديلٍ بترتيب وقته.</summary>
    public static List<DocumentVersionInfo> BuildVersions(
        IEnumerable<(DateTime At, string User, DocumentEditRecord Record)>? edits,
        DateTime createdAt, string? creatorName, decimal currentTotal)
    {
        // Edits are sorted by time. The creation entry uses the first edit's stored document date
        // and old total when available, otherwise the given creation time and current total.
        var ordered = (edits ?? Enumerable.Empty<(DateTime At, string User, DocumentEditRecord Record)>())
            .OrderBy(e => e.At).ToList();
        var first = ordered.Count > 0 ? ordered[0].Record : null;

        var versions = new List<DocumentVersionInfo>
        {
            new DocumentVersionInfo
            {
                Number = 1,
                Kind = "إنشاء",
                At = first?.Before != null && first.Before.Date != default ? first.Before.Date : createdAt,
                User = string.IsNullOrWhiteSpace(creatorName) ? "المدير" : creatorName,
                Total = first != null ? first.OldTotal : currentTotal,
                Summary = "حُفظ المستند"
            }
        };

        // Each edit becomes the next numbered version with its new total, summary and copies of
        // its lines. A blank user name is shown with a default word.
        int number = 1;
        foreach (var (at, user, rec) in ordered)
        {
            versions.Add(new DocumentVersionInfo
            {
                Number = ++number,
                Kind = "تعديل",
                At = at,
                User = string.IsNullOrWhiteSpace(user) ? "المدير" : user,
                Total = rec.NewTotal,
                Summary = rec.Summary,
                Changes = rec.Changes?.ToList() ?? new List<string>(),
                Warnings = rec.Warnings?.ToList() ?? new List<string>()
            });
        }
        return versions;
    }

    /// <summary>
    /// Invariant format with at most three decimals and no trailing zeros. For example, 2.50
    /// becomes 2.5.
    /// </summary>
    private static string N(decimal v) =>
        v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    public static string Money(decimal v) => DocumentDeleteRules.Money(v);

    private static string Qty(double q) => DocumentLineRule.ShowQuantity(q);

    /// <summary>
    /// Negative values use the typographic minus sign rather than a hyphen, followed by the
    /// absolute amount.
    /// </summary>
    internal static string Signed(decimal delta) =>
        (delta >= 0 ? "+" : "−") + Money(Math.Abs(delta));

    private static string Trunc(string? s, int max = 40)
    {
        s = (s ?? string.Empty).Trim();
        // For example, a 50-character note keeps its first 40 characters followed by an ellipsis.
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    /// <summary>
    /// Carries one split result from SplitPayment back to PlanLines, including the first block
    /// found and whether the payment changed.
    /// </summary>
    private sealed class PaymentSplit
    {
        public decimal Cash;
        public decimal Credit;
        public decimal Service;
        public int? ServiceId;
        public string? ServiceName;
        public bool Changed;
        public string? Block;
        public string Method = "نقدي";
    }

    /// <summary>
    /// The ledger roles PlanDocumentLedger allows one row each: credit, cash and service.
    /// </summary>
    private enum Role
    {
        Credit = 0,
        Cash = 1,
        Service = 2,
    }
}
