/*
 * Turns a snapshot of a saved document into every decision and text a delete needs: the areas it
 * touches, its cash-drawer and stock effects, whether a purchase cost goes back, the confirmation
 * and effect lines, the customer notification, and a short hash of all of it. Nothing here reads
 * or writes storage; each method works only from the `DeletedDocumentSnapshot` and plan it is
 * given. `DrawerDelta` is shared by `AreaLabels`, `BuildEffects` and, through the snapshot's
 * fields, `Signature`, so the dialog, the summary and the race test agree on the same numbers. A
 * caller computes `Signature` once when confirming and again before writing; a different value
 * means the document or its effect changed in between.
 */
using System.Security.Cryptography;
using System.Text;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.Drawer;

namespace pos_app.Shared.Services.DocumentDelete;

/// <summary>
/// Pure decisions and wording for deleting a saved document, so the dialog and the
/// summary say the same thing.
/// </summary>
public static class DocumentDeleteRules
{
    /// <summary>Refusal shown to anyone but the administrator.</summary>
    public const string DeniedMessage = "حذف المستندات المحفوظة صلاحيةُ مدير النظام وحده.";
    public const string ConfirmButton = "حذف نهائي";

    /// <summary>Refusal when the row is already gone — a second device deleted it first.</summary>
    public const string GoneMessage = "هذا المستند غير موجود — ربما حُذف من جهازٍ آخر.\nحدّث الشاشة.";

    /// <summary>
    /// Refusal when the document changed between what the administrator confirmed and the
    /// write. Refusing beats deleting something nobody showed him.
    /// </summary>
    public const string ChangedMessage =
        "تغيّر المستند أو أثر حذفه أثناء التأكيد، فأُعيد الحساب.\n" +
        "راجع ما سيحدث ثم احذف مرةً أخرى.";

    /// <summary>Marker naming who deleted an electronic payment's invoice.</summary>
    public const string DeletedPaymentMarker = "حذفها مدير النظام";

    /// <summary>
    /// The word a deleted row carries. `MovedWord` is its sibling for a stock transfer
    /// moved to another owner.
    /// </summary>
    public const string DeletedWord = "محذوف";
    public const string MovedWord = "منقول";

    /// <summary>Notification prefix — reads as a verb.</summary>
    public const string NotifyPrefix = "حذف ";
    /// <summary>
    /// Half a unit in the third decimal, the precision `UnitCost` rounds to and `Cost` prints, so
    /// two costs that show the same are treated as equal.
    /// </summary>
    public const decimal CostTolerance = 0.0005m;

    /// <summary>
    /// The areas this delete touches, in the order each one is checked.
    /// </summary>
    public static List<string> AreaLabels(DeletedDocumentSnapshot? s)
    {
        // A null snapshot yields an empty list, not an exception.
        var labels = new List<string>();
        if (s is null) return labels;

        // The drawer is listed only when `DrawerDelta` is non-zero, so a deferred-payment sale
        // touches no drawer.
        if (DrawerDelta(s) != 0m) labels.Add("الخزينة");

        // Ledger entries count as bankable when any of their rows has a payment part; the four
        // trade documents check their own payment fields instead; transfers and losses never do.
        var bankable = s.Kind is "CustomerEntry" or "SupplierEntry"
            ? s.Ledger.Any(r => EditAreaRules.PaymentParts(r.Type, r.Amount, r.CashAmount, r.ServiceId, r.ServiceName).Any())
            : s.Kind is "Sale" or "SaleReturn" or "Purchase" or "PurchaseReturn"
                && EditAreaRules.DocumentParts(s.PaymentMethod, s.Total, s.Service, s.ServiceId, s.ServiceName).Any();
        if (bankable) labels.Add("الخدمات المصرفية");

        // The party label needs both a party and a real balance change; any party type other than
        // `Supplier` is labelled as the customer's account.
        if (s.PartyId.HasValue && s.BalanceAfter != s.BalanceBefore)
            labels.Add(s.PartyType == "Supplier" ? "حساب المورد" : "حساب الزبون");

        // Only a move with non-zero units counts, so lines whose stock is unaffected add no label.
        if (s.Stock.Any(m => m.Units != 0)) labels.Add("المخزون");
        return labels;
    }

    /// <summary>Administrators, or anyone where no login is set up.</summary>
    public static bool CurrentUserMayDelete =>
        AccessGate.IsAdminOrNoLogin(App.CurrentUser);

    public static string DeletedPaymentMessage(string? number) =>
        $"فاتورة هذا الدفع الإلكتروني ({number}) {DeletedPaymentMarker} — لا تُحفظ من جديد.";

    /// <summary>Title for the confirmation and the summary, from the kind and — for a ledger row — its type.</summary>
    public static string Title(string kind, string? ledgerType = null) => kind switch
    {
        "Sale" => "فاتورة البيع",
        "SaleReturn" => "مرتجع البيع",
        "Purchase" => "فاتورة الشراء",
        "PurchaseReturn" => "مرتجع الشراء",
        "StockTransfer" => "عملية نقل البضاعة",
        "DamagedGoods" => "عملية التوالف",
        _ when IsPayment(ledgerType) => "السداد",
        _ when ledgerType == "دين قديم" => "الدين القديم",
        _ => "الحركة",
    };

    /// <summary>A settlement row, whichever kind (`سداد` / `سداد نقدي` / `سداد متعدد`).</summary>
    public static bool IsPayment(string? ledgerType) =>
        ledgerType?.StartsWith("سداد", StringComparison.Ordinal) == true;

    /// <summary>The counterparty side — a sale and its refund move the CUSTOMER's balance.</summary>
    public static bool IsCustomerSide(string kind) =>
        kind is "Sale" or "SaleReturn" or "CustomerEntry";

    /// <summary>
    /// Which way removing the document moves the stock — Sale/SaleReturn and
    /// Purchase/PurchaseReturn share one table each, told apart only by `IsReturn`. A
    /// transfer's direction is read from its own text.
    /// </summary>
    public static int StockDirection(string kind, string? transferType = null) => kind switch
    {
        "Sale" or "PurchaseReturn" => 1,
        "SaleReturn" or "Purchase" => -1,
        "StockTransfer" => transferType == "خروج" ? 1 : transferType == "دخول" ? -1 : 0,

        // A loss took the goods out of stock, so removing it puts them back.
        "DamagedGoods" => 1,
        _ => 0,
    };

    /// <summary>Action title written to history.</summary>
    public static string HistoryAction(string kind) => kind switch
    {
        "Sale" => "حذف بيع",
        "SaleReturn" => "حذف مرتجع بيع",
        "Purchase" => "حذف شراء",
        "PurchaseReturn" => "حذف مرتجع شراء",
        "StockTransfer" => "حذف نقل بضاعة",
        "DamagedGoods" => "حذف توالف",
        _ => "حذف مستند",
    };

    /// <summary>Effect one ledger type had on the balance.</summary>
    public static decimal Effect(bool customerSide, string type, decimal amount) =>
        customerSide ? LedgerRules.CustomerEffect(type, amount) : LedgerRules.SupplierEffect(type, amount);

    /// <summary>
    /// What this delete does to today's expected cash. A sale put `Cash` in and a purchase
    /// took it out, so removing one reverses that.
    /// </summary>
    public static decimal DrawerDelta(DeletedDocumentSnapshot s)
    {
        // Only the methods `نقدي` and `متعدد` move cash; for a trade document with any other
        // method the drawer is untouched.
        var split = s.PaymentMethod == "نقدي" || s.PaymentMethod == "متعدد";
        switch (s.Kind)
        {
            case "Sale":
                if (!split) return 0m;
                // The sale's cash is taken back out of today's drawer, e.g. a 100 cash sale gives
                // -100.
                return -s.Cash;
            case "SaleReturn": if (!split) return 0m; return s.Cash;
            // A mixed purchase gives back only its cash share; a fully cash purchase gives back
            // the whole total, e.g. 250 paid in cash gives +250.
            case "Purchase": if (!split) return 0m; return s.PaymentMethod == "متعدد" ? s.Cash : s.Total;
            case "PurchaseReturn": if (!split) return 0m; return -(s.PaymentMethod == "متعدد" ? s.Cash : s.Total);

            case "CustomerEntry":
                // Cash received on settlements leaves the drawer, while an old-debt row paid in
                // cash comes back: a 50 settlement plus a 20 cash old debt gives -50 + 20 = -30.
                return -s.Ledger.Sum(PaymentCash)
                       + s.Ledger.Where(r => r.Type == "دين قديم" && r.PaymentMethod == "نقدي")
                               .Sum(r => r.Amount);

            case "SupplierEntry":
                // A supplier settlement paid cash out, so removing it puts that cash back.
                return s.Ledger.Sum(PaymentCash);
        }
        return 0m;
    }

    // A settlement and nothing else — every other ledger row takes no cash.
    private static decimal PaymentCash(SnapshotLedgerRow r)
    {
        // An exact match on the three settlement types, unlike the prefix test in `IsPayment`.
        if (r.Type is not ("سداد" or "سداد نقدي" or "سداد متعدد")) return 0m;
        // A mixed settlement counts only its cash part; any other settlement counts its full
        // amount.
        return r.PaymentMethod == "متعدد" ? r.CashAmount : r.Amount;
    }

    /// <summary>
    /// Cost per piece over the given lines: each line's price weighted by its quantity,
    /// divided by the pieces it holds (quantity × pack units).
    /// </summary>
    public static decimal UnitCost(IEnumerable<(double quantity, decimal price, int packUnits)> lines)
    {
        decimal cost = 0, presence = 0;
        foreach (var (quantity, price, packUnits) in lines)
        {
            // A pack size of zero or less counts as one piece per unit.
            var m = packUnits > 0 ? packUnits : 1;
            // Price is per line unit, so cost is quantity times price while pieces are quantity
            // times pack size: (2, 30, 6) and (1, 10, 0) give 70 over 13 pieces, rounded to 5.385.
            cost += (decimal)quantity * price;
            presence += (decimal)quantity * m;
        }
        // No lines, or lines with no pieces, give 0 instead of dividing by zero.
        return presence > 0 ? Math.Round(cost / presence, 3) : 0;
    }

    /// <summary>
    /// Whether removing `thisPurchaseCost` should put the purchase cost back to
    /// `previousCost`: the card must still show this purchase's cost, and the previous cost
    /// must differ from it.
    /// </summary>
    public static bool ShouldRevertCost(decimal cardCost, decimal thisPurchaseCost, bool hasNewerPurchase, decimal? previousCost) =>
        !hasNewerPurchase
        && previousCost is { } p && p > 0
        && thisPurchaseCost > 0
        && Math.Abs(cardCost - thisPurchaseCost) < CostTolerance
        && Math.Abs(p - cardCost) >= CostTolerance;

    /// <summary>Quantity after removing what the document brought.</summary>
    public static double StockAfter(double before, double delta)
    {
        // Values within 1e-6 of zero snap to exactly 0, so 3 + (-3.0000000001) reads as empty
        // stock, not a tiny negative.
        var after = before + delta;
        return Math.Abs(after) < 1e-6 ? 0 : after;
    }

    /// <summary>Floating-point dust below zero is not «negative».</summary>
    public static bool GoesNegative(double after) => after < -1e-6;

    /// <summary>Refusal when the delete would leave the stock negative.</summary>
    public static string NegativeBlockMessage(string name, double before, double leaving) =>
        $"لا يمكن الحذف: كمية «{name}» في المخزون {DocumentLineRule.ShowQuantity(before)} والحذف يُخرج منها "
        + $"{DocumentLineRule.ShowQuantity(leaving)} فتصير سالبة، والبيع بالسالب مقفل في الإعدادات.\n"
        + "صحّح كمية الصنف أولاً ثم احذف.";

    /// <summary>
    /// Dialog title — names the delete for what it is.
    /// </summary>
    public static string ConfirmTitle(DocumentDeletePlan plan) => NotifyPrefix + plan.Title;

    /// <summary>
    /// Confirmation text — every consequence, because that is what this user reads before
    /// pressing delete.
    /// </summary>
    public static string ConfirmMessage(DocumentDeletePlan plan)
    {
        // The lines below are the fixed order the administrator reads: header, amounts, party or
        // branch, effects, warnings, then the final notice.
        var s = plan.Snapshot;
        var b = new StringBuilder();
        b.Append(plan.Title).Append(' ').Append(s.Number).Append('\n');
        var transfer = s.Kind == "StockTransfer";
        var loss = s.Kind == "DamagedGoods";
        // The amount label follows the kind: goods value for a transfer, loss value for a loss,
        // plain amount otherwise.
        b.Append("التاريخ: ").Append(Day(s.Date))
         .Append(transfer ? " — قيمة البضاعة: " : loss ? " — قيمة الخسارة: " : " — المبلغ: ").Append(Money(s.Total));
        if (!string.IsNullOrEmpty(s.PaymentMethod)) b.Append(" — ").Append(s.PaymentMethod);
        b.Append('\n');
        // A transfer names its branch and direction; any other document names its party only when
        // it has one.
        if (transfer)
            b.Append("الفرع: ").Append(s.BranchName).Append(" — ").Append(s.TransferType).Append('\n');
        else if (!string.IsNullOrEmpty(s.PartyName))
            b.Append(s.PartyType == "Supplier" ? "المورد: " : "الزبون: ").Append(s.PartyName).Append('\n');

        b.Append("\nبعد الحذف:\n");
        // The effect lines come from the snapshot as already built, so the dialog shows the same
        // text the summary uses.
        foreach (var e in s.Effects) b.Append("• ").Append(e).Append('\n');

        if (s.Warnings.Count > 0)
        {
            b.Append("\nانتبه:\n");
            foreach (var w in s.Warnings) b.Append("⚠ ").Append(w).Append('\n');
        }
        b.Append("\nالحذف نهائي ولا يُتراجع عنه. يبقى السطر في مكانه باهتاً وعليه «محذوف».");
        return b.ToString();
    }

    /// <summary>
    /// The effect lines of the delete; `drawerLine` false leaves the cash-drawer line out.
    /// </summary>
    public static List<string> BuildEffects(DeletedDocumentSnapshot s, bool drawerLine = true)
    {
        var effects = new List<string>();
        // Anything not marked `Supplier`, a missing party type included, is phrased from the
        // customer's side.
        var customerSide = s.PartyType != "Supplier";

        // Positive units go back into stock and negative ones leave it, so each gets its own line.
        var returns = s.Stock.Where(m => m.Units > 0).ToList();
        var removed = s.Stock.Where(m => m.Units < 0).ToList();
        if (returns.Count > 0) effects.Add("ترجع إلى المخزون: " + StockList(returns));
        if (removed.Count > 0) effects.Add("تخرج من المخزون: " + StockList(removed));

        if (s.Cards.Count > 0)
            effects.Add(s.Cards.Count == 1
                ? "الكرت المباع فيها يبقى مباعاً ولا يرجع للبيع"
                : "الكروت المباعة فيها تبقى مباعةً ولا ترجع للبيع");

        foreach (var p in s.Prices)
            effects.Add($"سعر شراء «{p.Name}» يعود من {Cost(p.OldCost)} إلى {Cost(p.NewCost)}");

        // A negative difference is phrased as the debt shrinking and a positive one as it growing,
        // followed by the balance after the delete.
        var diff = s.BalanceAfter - s.BalanceBefore;
        if (diff != 0 && s.PartyId is not null)
        {
            var who = customerSide ? "دين الزبون" : "دينك للمورد";
            effects.Add($"{who} {(diff < 0 ? "ينقص" : "يزيد")} {Money(Math.Abs(diff))} ويصير {BalanceWords(s.BalanceAfter, customerSide)}");
        }

        var drawerDelta = DrawerDelta(s);
        // The drawer line appears only when cash moves and the caller has not asked to leave it
        // out.
        if (drawerDelta != 0 && drawerLine)
            effects.Add($"النقد المتوقّع في الخزينة {(drawerDelta < 0 ? "ينقص" : "يزيد")} {Money(Math.Abs(drawerDelta))}");

        // The closing line follows the kind; any kind with no stock direction is treated as an
        // account movement.
        effects.Add(s.Kind == "StockTransfer" ? "تختفي العملية من سجلّ نقل البضاعة وتقاريره"
            : s.Kind == "DamagedGoods" ? "تختفي العملية من تقرير التوالف وخسائره"
            : StockDirection(s.Kind) != 0 ? "يختفي المستند من الفواتير والتقارير والأرباح"
            : "تختفي الحركة من كشف الحساب والتقارير");
        return effects;
    }

    private static string StockList(List<SnapshotStockMove> moves)
    {
        // At most five items are named, e.g. seven moves show five then the count 2 for the rest.
        var head = string.Join(" · ", moves.Take(5).Select(m => $"{m.Name} {DocumentLineRule.ShowQuantity(Math.Abs(m.Units))}"));
        return moves.Count <= 5 ? head : $"{head} · و{moves.Count - 5} أصناف أخرى";
    }

    public static string BalanceWords(decimal balance, bool customer)
    {
        // A positive balance is a debt owed to the shop; a negative one is credit, worded for the
        // customer or for the supplier side.
        if (balance == 0) return "صفراً";
        return balance > 0 ? $"ديناً {Money(balance)}" : $"{(customer ? "فائضاً له" : "رصيداً لك عنده")} {Money(-balance)}";
    }

    /// <summary>
    /// Invariant culture keeps the grouping and decimal marks stable whatever the machine's locale,
    /// e.g. 1234.5 becomes 1,234.50.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    public static string Cost(decimal v) => v.ToString("N3", System.Globalization.CultureInfo.InvariantCulture);
    public static string Day(DateTime d) => d.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>«10:26 ص» — a 12-hour time with an Arabic morning/evening mark.</summary>
    public static string Clock(DateTime d)
    {
        // Midnight and noon read as 12, e.g. 00:10 gives 12:10 with the morning mark and 13:05
        // gives 01:05 with the evening mark.
        int h = d.Hour % 12; if (h == 0) h = 12;
        return $"{h:D2}:{d.Minute:D2} {(d.Hour >= 12 ? "م" : "ص")}";
    }

    /// <summary>What stands on a deleted row: who deleted it and when.</summary>
    public static string DeletedTip(DateTime at, string by) =>
        $"حذفه {(string.IsNullOrWhiteSpace(by) ? "مدير النظام" : by)} يوم {Day(at)} الساعة {Clock(at)}";

    /// <summary>Same, for a stock transfer moved to another owner.</summary>
    public static string MovedTip(string? to, DateTime at, string? by) =>
        $"نقله {(string.IsNullOrWhiteSpace(by) ? "مدير النظام" : by)} إلى «{(string.IsNullOrWhiteSpace(to) ? "صاحبٍ آخر" : to.Trim())}» يوم {Day(at)} الساعة {Clock(at)}"
        ;

    /// <summary>
    /// Everything the confirmation, the effect lines and the write decide, hashed with
    /// SHA-256 for the race test: a change between confirmation and delete changes it.
    /// </summary>
    public static string Signature(DeletedDocumentSnapshot s, string? blockingError, DrawerImpact? drawer = null)
    {
        var b = new StringBuilder();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture and, for doubles, the round-trip format keep the text identical across
        // machines, so only a real change alters the hash.
        b.Append(s.Kind).Append('|').Append(s.Id).Append('|').Append(s.Number).Append('|')
         .Append(s.Total.ToString(inv)).Append('|').Append(s.PaymentMethod).Append('|').Append(s.Cash.ToString(inv)).Append('|')
         .Append(s.PartyType).Append('|').Append(s.PartyId).Append('|')
         .Append(s.BalanceBefore.ToString(inv)).Append('|').Append(s.BalanceAfter.ToString(inv)).Append('\n');
        foreach (var l in s.Lines)
            b.Append("L:").Append(l.Id).Append(':').Append(l.ProductId).Append(':')
             .Append(l.Quantity.ToString("R", inv)).Append(':').Append(l.Price.ToString(inv)).Append(':').Append(l.PackagingUnits).Append('\n');
        foreach (var t in s.Ledger)
            b.Append("T:").Append(t.Id).Append(':').Append(t.Type).Append(':').Append(t.Amount.ToString(inv))
             .Append(':').Append(t.CashAmount.ToString(inv)).Append(':').Append(t.PaymentMethod).Append('\n');
        foreach (var m in s.Stock)
            b.Append("S:").Append(m.ProductId).Append(':').Append(m.Units.ToString("R", inv)).Append(':').Append(m.After.ToString("R", inv)).Append('\n');
        foreach (var p in s.Prices)
            b.Append("P:").Append(p.ProductId).Append(':').Append(p.OldCost.ToString(inv)).Append(':').Append(p.NewCost.ToString(inv)).Append('\n');
        foreach (var c in s.Cards) b.Append("C:").Append(c.Id).Append('\n');

        // A null orphan flag hashes the same as true.
        b.Append("H:").Append(s.StampHeirId).Append(':').Append(s.StampOrphaned != false ? 1 : 0).Append(':').Append(s.TransferType).Append('\n');
        foreach (var w in s.Warnings) b.Append("W:").Append(w).Append('\n');

        // Only where a closed shift has to be chosen for.
        if (drawer is not null && drawer.NeedsChoice)
            b.Append("D:").Append(drawer.ClosedShift!.SessionId).Append('\n');

        // The blocking error is hashed too, so a delete that becomes blocked or unblocked also
        // counts as changed.
        b.Append("B:").Append(blockingError);
        // Only the first 12 bytes of the hash are kept, giving 24 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())), 0, 12);
    }

    /// <summary>
    /// The notification type the customer gets for this delete. Null for every kind without one.
    /// </summary>
    public static string? CustomerNotifyType(DeletedDocumentSnapshot s)
    {
        // A sale's word follows its payment method, with any unlisted method falling back to the
        // cash-invoice word; purchases, transfers and losses get null and so no customer
        // notification.
        string? word = s.Kind switch
        {
            "Sale" => s.PaymentMethod switch
            {
                "آجل" => "فاتورة آجلة",
                "خدمات" => "فاتورة خدمات",
                "متعدد" => "فاتورة دفع متعدد",
                _ => "فاتورة نقدية",
            },
            "SaleReturn" => "مرتجع",
            "CustomerEntry" =>
                LedgerNotifyType(s.Ledger.FirstOrDefault()?.Type),
            _ => null,
        };
        return word is null ? null : NotifyPrefix + word;
    }

    /// <summary>What to call the deleted document in the customer's message.</summary>
    public static string CustomerWording(DeletedDocumentSnapshot s) =>
        CustomerNotifyType(s) is { } t ? t[NotifyPrefix.Length..] : "مستند";

    /// <summary>Word for one ledger row — the same classification `CustomerNotifyType` applies to a sale.</summary>
    private static string? LedgerNotifyType(string? type)
    {
        // The order matters: settlement prefixes first, then old debt, then any return prefix, and
        // only then the sale types.
        if (IsPayment(type)) return "سداد";
        if (type == "دين قديم") return "دين قديم";

        if (type != null && type.StartsWith("مرتجع", StringComparison.Ordinal)) return "مرتجع";
        return type switch
        {
            "بيع آجل" or "آجل" => "فاتورة آجلة",
            "بيع خدمات" => "فاتورة خدمات",
            _ => "فاتورة نقدية",
        };
    }

    /// <summary>What the customer is told about the delete, with the balance after it.</summary>
    public static string CustomerMessageBody(DeletedDocumentSnapshot s)
    {
        var b = new System.Text.StringBuilder();
        // Every message gives the document word, its number, date and amount; only the balance
        // line varies.
        b.Append("🗑️ تم حذف ").Append(CustomerWording(s)).Append('\n');
        b.Append("🧾 الرقم: ").Append(s.Number).Append('\n');
        b.Append("📅 التاريخ: ").Append(Day(s.Date)).Append('\n');
        b.Append("💰 المبلغ: ").Append(Money(s.Total)).Append(" د.ل");

        // A debt, a credit, or a cleared balance each get their own line; when the balance was
        // zero both before and after, no balance line is added.
        if (s.BalanceAfter > 0)
            b.Append('\n').Append("💳 اجمالي الدين الباقي: ").Append(Money(s.BalanceAfter)).Append(" د.ل");
        else if (s.BalanceAfter < 0)
            b.Append('\n').Append("💳 رصيدك لدينا: ").Append(Money(-s.BalanceAfter)).Append(" د.ل");
        else if (s.BalanceBefore != 0)
            b.Append('\n').Append("💳 لا دين عليك الآن");

        return b.ToString();
    }
}
