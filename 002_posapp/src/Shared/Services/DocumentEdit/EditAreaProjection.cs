/*
 * Turns the before and after states of an edited document into short cards for the confirmation
 * screen, one area at a time: drawer and shifts, banking services, customer or supplier balance,
 * and stock. Each AreaEffect carries an area key, display text, a signed Amount and a Tone that
 * selects its chip colors. Amounts are printed by absolute value, so direction is carried only by
 * the wording and the tone. FromPurchaseRecord combines the banking, date-move and supplier-move
 * builders for a purchase edit record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using pos_app.Models;
using pos_app.Shared.Services.Banking;
using pos_app.Shared.Services.DocumentDelete;

namespace pos_app.Shared.Services.DocumentEdit;

public sealed class AreaEffect
{
    public string Area { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public int? ServiceId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// +1 أخضر (زاد) / 0 محايد / -1 أحمر (نقص).
    /// </summary>
    [JsonIgnore]
    public string ChipBackground => Tone > 0 ? "#DCFCE7" : (Tone < 0 ? "#FEE2E2" : "#F1F5F9");
    [JsonIgnore]
    public string ChipForeground => Tone > 0 ? "#166534" : (Tone < 0 ? "#991B1B" : "#475569");
    public int Tone { get; set; }
}

public static class EditAreaRules
{
    public const string Drawer = "drawer";
    public const string Banking = "banking";
    public const string Party = "party";
    public const string Stock = "stock";

    /// <summary>
    /// Formats the absolute value, so a delta of -50 and a delta of +50 print the same amount.
    /// </summary>
    private static string Money(decimal v) => DocumentDeleteRules.Money(Math.Abs(v));

    /// <summary>هل المستند وارد أم صادر؟</summary>
    public static bool IsIncoming(string? kind) =>
        kind == "Sale" || kind == "CustomerEntry" || kind == "PurchaseReturn";

    /// <summary>
    /// أجزاء المصرفية للبيع/الشراء.
    /// </summary>
    public static IEnumerable<BankPart> DocumentParts(string? method, decimal total, decimal service,
        int? serviceId, string? serviceName)
    {
        // Only the banking share that BankingRules returns for the normalized method counts; zero
        // or less yields an empty sequence, so a cash-only document adds no banking part.
        var banking = BankingRules.DocumentPart(
            PurchaseEdit.PurchaseEditPlanner.NormalizeMethod(method), total, service);
        if (banking > 0m) yield return new BankPart(serviceId, serviceName, banking);
    }

    /// <summary>
    /// أجزاء المصرفية لسند الدفع والقبض.
    /// </summary>
    public static IEnumerable<BankPart> PaymentParts(string? type, decimal amount, decimal cashAmount,
        int? serviceId, string? serviceName)
    {
        // Vouchers follow the same rule: a banking share of zero or less produces no part.
        var banking = BankingRules.PaymentPart(type, amount, cashAmount);
        if (banking > 0m) yield return new BankPart(serviceId, serviceName, banking);
    }

    /// <summary>
    /// فرق المصرفية بين قبل وبعد لكل خدمة. المعروض بالقيمة المطلقة، والاتّجاه
    /// في النص وعلامة الأثر.
    /// </summary>
    public static List<AreaEffect> BankingEffects(bool incoming,
        IEnumerable<BankPart> before, IEnumerable<BankPart> after)
    {
        // Nets each service by id: before parts are subtracted and after parts added, so a service
        // with the same amount on both sides cancels out. Example: an outgoing purchase going from
        // 100 to 150 on service 3 nets +50, which reads as 50 more going out with a red tone.
        var delta = new Dictionary<int, decimal>();
        var names = new Dictionary<int, string>();
        foreach (var p in before) Acc(p, -1m);
        foreach (var p in after) Acc(p, 1m);

        var effects = new List<AreaEffect>();
        foreach (var (id, network) in delta.OrderBy(kv => kv.Key))
        {
            // Nets within half a thousandth of zero count as unchanged and produce no card.
            if (Math.Abs(network) <= 0.0005m) continue;
            var name = names.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n : "خدمة غير محدّدة";
            var block = incoming ? network > 0
                ? "دخل «" + name + "» " + Money(network)
                : "نقص داخل «" + name + "» " + Money(network)
                : network > 0
                    ? "خرج من «" + name + "» " + Money(network)
                    : "نقص خارج «" + name + "» " + Money(network);
            // Green when more money comes in or less goes out; red otherwise.
            var tone = (incoming ? network : -network) > 0 ? 1 : -1;
            effects.Add(new AreaEffect { Area = Banking, Text = "الخدمات المصرفية: " + block,
                ServiceId = id != 0 ? id : null, Amount = network, Tone = tone });
        }
        return effects;

        void Acc(BankPart p, decimal sign)
        {
            // Null service ids share key 0, which the card reports as a null ServiceId; the last
            // non-blank name seen wins, so after-state names override before-state ones.
            var id = p.ServiceId ?? 0;
            delta[id] = delta.GetValueOrDefault(id) + sign * p.Amount;
            if (!string.IsNullOrWhiteSpace(p.ServiceName)) names[id] = p.ServiceName!;
        }
    }

    public static AreaEffect? DrawerInShift(decimal delta, bool always)
    {
        // A zero delta yields a neutral "unchanged" card only when the caller asks for one;
        // otherwise it returns null and the card is left out.
        if (delta == 0m)
            return always ? new AreaEffect { Area = Drawer, Text = "الخزينة: لم تتغيّر" } : null;
        return new AreaEffect { Area = Drawer, Amount = delta, Tone = delta > 0 ? 1 : -1,
            Text = delta > 0
                ? "الخزينة: المتوقَّع زاد " + Money(delta)
                : "الخزينة: المتوقَّع نقص " + Money(delta) };
    }

    public static AreaEffect DrawerLanded(decimal delta, DrawerLanding landing, string? drawerName = null)
    {
        // Cash moving now gets a tone from the delta's sign and, when given, the trimmed drawer
        // name. Any other landing is a correction on a closed shift, shown neutral, with no money
        // moving.
        if (landing == DrawerLanding.CashNow)
        {
            var drawerNote = string.IsNullOrWhiteSpace(drawerName) ? "" : " — درج " + drawerName!.Trim();
            return new AreaEffect { Area = Drawer, Amount = delta, Tone = delta > 0 ? 1 : -1,
                Text = (delta > 0
                    ? "الخزينة: دخل " + Money(delta) + " الدرج الآن"
                    : "الخزينة: خرج " + Money(delta) + " من الدرج الآن") + drawerNote };
        }
        return new AreaEffect { Area = Drawer, Amount = delta, Tone = 0,
            Text = "الخزينة: تصحيحٌ على وردية مغلقة " + Money(delta) + " — لا مال يتحرّك" };
    }

    /// <param name="pinned">
    /// الجزء المثبَّت من نقد هذه الحركة، يُطرح من النقد الجديد عند الخروج من وردية مغلقة.
    /// </param>
    public static AreaEffect? ShiftMove(bool oldClosed, bool newClosed,
        decimal cashOld, decimal cashNew, decimal pinned = 0m)
    {
        // With no cash on either side and nothing pinned, the shift view is untouched, so no card
        // is made.
        if (cashOld == 0m && cashNew == 0m && pinned == 0m) return null;   // لا نقد في هذه الوردية
        // When both shifts are closed, the open shift's expected cash cannot change, so the card
        // is neutral.
        if (oldClosed && newClosed)
            return new AreaEffect { Area = Drawer, Text = "الخزينة: نُقل بين ورديتين مغلقتين — الوردية المفتوحة لا تتغيّر" };
        if (oldClosed)
        {
            // When moving from a closed shift into the open one, only cash not already pinned
            // arrives. Example: cashNew 80 with 30 pinned gives arrive 50, shown as a green
            // increase of 50 with a note about the 30.
            var arrive = cashNew - pinned;
            var pinNote = pinned != 0m ? " (" + Money(pinned) + " حُسبت يوم تحرّكت)" : string.Empty;
            if (arrive == 0m)
                return new AreaEffect { Area = Drawer, Text = cashNew == 0m
                    ? "الخزينة: خرج من وردية مغلقة — لا نقد له في الوردية المفتوحة"
                    : "الخزينة: صار في الوردية المفتوحة — المتوقَّع لا يتغيّر" + pinNote };
            return new AreaEffect { Area = Drawer, Amount = arrive, Tone = arrive > 0 ? 1 : -1,
                Text = "الخزينة: صار في الوردية المفتوحة — المتوقَّع " + (arrive > 0 ? "زاد" : "نقص") +
                    " " + Money(arrive) + pinNote };
        }
        // In every remaining case the old shift is open, and any old cash is reported as leaving
        // it: Amount is minus the old cash and the tone is opposite to its sign.
        if (cashOld != 0m)
            return new AreaEffect { Area = Drawer, Amount = -cashOld, Tone = cashOld > 0 ? -1 : 1,
                Text = "الخزينة: خرج من الوردية المفتوحة — المتوقَّع " + (cashOld > 0 ? "نقص" : "زاد") + " " + Money(cashOld) };
        // With no old cash in the open shift, the card is neutral and nothing is counted there.
        return new AreaEffect { Area = Drawer, Text = "الخزينة: صار في وردية مغلقة — لا نقد له في الوردية المفتوحة" };
    }

    /// <summary>بطاقة نقل الخدمة المصرفية بين يومَين.</summary>
    public static AreaEffect BankingMoved(BankPart part, DateTime from, DateTime to)
    {
        // Moved banking cards keep the default neutral tone and the part's absolute amount.
        var name = string.IsNullOrWhiteSpace(part.ServiceName) ? "خدمة غير محدّدة" : part.ServiceName!;
        return new AreaEffect
        {
            Area = Banking,
            ServiceId = part.ServiceId,
            Amount = part.Amount,
            Text =
                $"الخدمات المصرفية: «{name}» {Money(part.Amount)} انتقل من يوم {DocumentDeleteRules.Day(from)} إلى يوم {DocumentDeleteRules.Day(to)}",
        };
    }

    /// <summary>
    /// أثر التعديل على حساب الزبون أو المورد.
    /// </summary>
    public static AreaEffect? PartyEffect(bool customerSide, decimal delta, decimal balanceAfter, bool always,
        string? name = null)
    {
        // The title names the side and, when a name is given, the trimmed party name.
        var title = (customerSide ? "حساب الزبون" : "حساب المورد") + (string.IsNullOrWhiteSpace(name) ? string.Empty : " «" + name!.Trim() + "»");
        if (delta == 0m)
            return always ? new AreaEffect { Area = Party, Text = title + ": لم يتغيّر" } : null;
        // The wording is the customer's debt or what the shop owes the supplier. The card stays
        // neutral whatever the sign, and BalanceWords renders the balance that results.
        var owes = customerSide ? "دينه" : "دينك له";
        return new AreaEffect { Area = Party, Amount = delta, Tone = 0,
            Text = title + ": " + owes + " " +
                (delta > 0 ? "زاد" : "نقص") + " " + Money(delta) +
                " فيصير " + DocumentDeleteRules.BalanceWords(balanceAfter, customerSide) };
    }

    /// <summary>
    /// المخزون — يكفي أنّه يتحرّك.
    /// </summary>
    public static AreaEffect? StockEffect(int products)
    {
        // No card is made unless at least one product moved.
        return products > 0
            ? new AreaEffect { Area = Stock, Text = "المخزون: تحرّك في " + PurchaseEdit.PurchaseEditPlanner.ProductsWord(products) }
            : null;
    }

    /// <summary>ملخص أثر مأخوذ من PurchaseEditRecord.</summary>
    public static List<AreaEffect> FromPurchaseRecord(PurchaseEdit.PurchaseEditRecord record)
    {
        var effects = new List<AreaEffect>();
        var before = record.Before;
        var after = record.After;
        // Without both states there is nothing to compare, so the list stays empty.
        if (before == null || after == null) return effects;
        // Purchases are treated as outgoing, so banking changes read as money leaving.
        effects.AddRange(BankingEffects(false,
            DocumentParts(before.PaymentMethod, before.Total, before.Service, before.ServiceId, before.ServiceName),
            DocumentParts(after.PaymentMethod, after.Total, after.Service, after.ServiceId, after.ServiceName)));
        // الخدمة المصرفية تتحرّك إذا انتقل التاريخ
        if (record.OldDate is { } od && record.NewDate is { } nd && od.Date != nd.Date)
        {
            // Only calendar days are compared; each banking part of the after state is reported as
            // moved from the old day to the new one.
            foreach (var part in DocumentParts(after.PaymentMethod, after.Total, after.Service, after.ServiceId, after.ServiceName))
                effects.Add(BankingMoved(part, od, nd));
        }

        if (record.MovedToSupplier != null)
        {
            var srcName = record.MovedFromSupplier;
            var dstName = record.MovedToSupplier;
            // Because always is set, both supplier cards appear even when a delta is zero, showing
            // the old and the new supplier side by side.
            var src = PartyEffect(false, record.OldSupplierDelta, record.OldSupplierBalanceAfter,
                always: true, name: srcName);
            var dst = PartyEffect(false, record.NewSupplierDelta, record.NewSupplierBalanceAfter,
                always: true, name: dstName);
            if (src != null) effects.Add(src);
            if (dst != null) effects.Add(dst);
        }

        return effects;
    }

    /// <param name="Amount">بالقيمة المطلقة — الاتجاه (وارد/صادر) في الحدث، لا في الإشارة</param>
    public readonly record struct BankPart(int? ServiceId, string? ServiceName, decimal Amount);
}
