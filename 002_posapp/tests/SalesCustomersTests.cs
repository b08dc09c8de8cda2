/*
 * Sales, returns, invoices and customers: the rules under these jobs that run without WPF — the
 * discount cap's goods profit, the typed-quantity router of the search box, the open invoice's
 * total and tab title, the return invoice and its lines, the invoices screen's day rollover and
 * sold-products totals, a customer ledger row and the oil-change send notice.
 */
using System.Collections.ObjectModel;
using pos_app.Models;
using pos_app.Screens.Customers.ViewModels;
using pos_app.Screens.Invoices;
using pos_app.Screens.Invoices.Models;
using pos_app.Screens.Invoices.SoldProductsTab;
using pos_app.Screens.Returns;
using pos_app.Screens.Sales;
using pos_app.Screens.Sales.Dialogs;
using pos_app.Shared.Helpers;
using Xunit;

namespace pos_app.Tests;

public sealed class SalesCustomersTests
{
    private static SaleItem Line(double qty, decimal price, decimal piecePurchase, int units = 1, long? cardId = null) =>
        new() { Quantity = qty, Price = price, PurchasePrice = piecePurchase, PackagingUnits = units, CardId = cardId };

    // The discount is capped at the profit of the goods on the invoice.
    [Fact]
    public void GoodsProfitCountsPiecesPerPackAndLeavesOutCardLines()
    {
        var items = new[]
        {
            Line(2, 60m, 4m, units: 12),        // 2 boxes of 12: 120 - 4*24 = 24
            Line(3, 5m, 3m),                    // 3 pieces: 15 - 9 = 6
            Line(1, 1000m, 990m, cardId: 7),    // a prepaid card: not goods
        };

        Assert.Equal(96m, SaleLineMath.LineCost(4m, 2, 12));
        Assert.Equal(30m, SaleLineMath.GoodsProfit(items));
    }

    // A lone digit typed into an empty search box becomes a quantity edit, a second digit
    // goes back to the search text, and a closed gate leaves the key alone.
    [Fact]
    public void TypedDigitOpensTheQuantityEditorOrFallsBackToSearch()
    {
        var router = new QuantityKeyRouter();

        var first = router.OnDigit('3', gateOpen: true);
        Assert.Equal(QuantityKeyRouter.ActionKind.SwallowAndArmTimer, first.Kind);
        var verdict = router.OnTimerElapsed();
        Assert.Equal(new QuantityKeyRouter.RouterAction(QuantityKeyRouter.ActionKind.OpenEditor, "3"), verdict);

        router.OnDigit('1', gateOpen: true);
        var flushed = router.OnDigit('2', gateOpen: false);
        Assert.Equal(new QuantityKeyRouter.RouterAction(QuantityKeyRouter.ActionKind.FlushToSearch, "12"), flushed);
        Assert.False(router.IsPending);

        Assert.Equal(QuantityKeyRouter.ActionKind.None, router.OnDigit('5', gateOpen: false).Kind);
        Assert.Equal(QuantityKeyRouter.ActionKind.None, router.OnEnter().Kind);
    }

    // The open invoice follows its lines (added, then re-priced) and its tab is numbered
    // by its place in the queue until a customer is linked.
    [Fact]
    public void OpenInvoiceTotalFollowsItsLinesAndTitleFollowsSlotAndCustomer()
    {
        var queue = InvoiceViewModel.WithSlotNumbering(new ObservableCollection<InvoiceViewModel>
        {
            new(1057), new(1058),
        });
        var invoice = queue[1];
        Assert.Equal("فاتورة 2", invoice.DisplayTitle);

        var line = Line(2, 5m, 3m);
        invoice.Items.Add(line);
        invoice.Items.Add(Line(1, 7.5m, 5m));
        Assert.Equal(17.5m, invoice.Total);
        line.Quantity = 4;
        Assert.Equal(27.5m, invoice.Total);

        queue.RemoveAt(0);
        Assert.Equal("فاتورة 1", invoice.DisplayTitle);
        invoice.CustomerId = 42;
        Assert.Equal("زبون 42", invoice.DisplayTitle);
    }

    // A filter left on yesterday's single day moves to today; a range is kept.
    [Fact]
    public void InvoicesDateFilterRollsOverOnlyFromYesterdaysSingleDay()
    {
        var today = new DateTime(2026, 3, 10, 0, 5, 0);
        var yesterday = new DateTime(2026, 3, 9);

        Assert.True(InvoicesDayRollover.ShouldRollToToday(yesterday, yesterday.AddHours(23), today));
        Assert.False(InvoicesDayRollover.ShouldRollToToday(yesterday.AddDays(-1), yesterday, today));
        Assert.False(InvoicesDayRollover.ShouldRollToToday(today.Date, today.Date, today));
        Assert.False(InvoicesDayRollover.ShouldRollToToday(null, yesterday, today));
    }

    // The notice after saving an oil change tells whether the WhatsApp message went out.
    [Fact]
    public void OilChangeNoticeSaysWhetherTheMessageWentOut()
    {
        Assert.Equal("info", OilChangeSendOutcome.AfterSave(true, null, "").Badge);

        var failed = OilChangeSendOutcome.AfterSave(false, "no session", "الجهاز غير متصل");
        Assert.Equal("warn", failed.Badge);
        Assert.Contains("الجهاز غير متصل", failed.Message);
    }

    // A return invoice totals its lines; a line gives back its total less the cost of the
    // pieces returned, and reports those pieces as its share for the cart rule.
    [Fact]
    public void ReturnInvoiceTotalsLinesAndEachLineCountsItsPieces()
    {
        var invoice = new ReturnInvoiceViewModel(9);
        var box = new ReturnItem { ProductBarcode = "629", Quantity = 1, Price = 60m, PurchasePrice = 4m, PackagingUnits = 12 };
        invoice.Items.Add(box);
        invoice.Items.Add(new ReturnItem { ProductBarcode = "629", Quantity = 2, Price = 5m, PurchasePrice = 4m });

        Assert.Equal(70m, invoice.Total);
        Assert.Equal(12m, box.Loss);
        Assert.Equal(12, ((ICartLine)box).BaseUnits);
        box.Quantity = 2;
        Assert.Equal(130m, invoice.Total);
        Assert.Equal("مرتجع 9", invoice.DisplayTitle);
    }

    // Sold products tab: returns come as negative lines; the net takes each line less its
    // discount share (a return's share the other way); a payment filter narrows the rows; deleted
    // rows are listed but never totalled.
    [Fact]
    public void SoldProductsNetAndSummaryFollowTheFilters()
    {
        SoldProductDisplayModel Row(string op, string pay, decimal total, decimal share, int day) => new()
        {
            OperationType = op, PaymentMethod = pay, RawPaymentMethod = pay, Total = total,
            DiscountShare = share, Quantity = 1, DateTime = new DateTime(2026, 3, day), ServiceName = "",
        };
        var snapshot = new SoldProductsFilterEngine.Snapshot
        {
            Source = { Row("مبيعات", "نقدي", 100m, 5m, 1), Row("مبيعات", "آجل", 40m, 0m, 2), Row("مرتجعات", "نقدي", -20m, 2m, 3) },
            Deleted = { Row("مبيعات", "نقدي", 500m, 0m, 4) },
            OpValues = new[] { "الكل", "مبيعات", "مرتجعات" },
            PayValues = new[] { "الكل", "نقدي", "آجل" },
        };

        var all = SoldProductsFilterEngine.Compute(snapshot, _ => 0);
        Assert.Equal(117m, all.NetTotal);
        Assert.Single(all.DeletedRows);
        Assert.Equal(new[] { ("مبيعات", 140m, false), ("مرتجعات", -20m, false), ("خصم", -3m, false), ("الصافي", 117m, true) },
            all.Summary);
        Assert.Equal(40m, all.PayTotals["آجل"]);

        snapshot.PayFilter = "نقدي";
        var cash = SoldProductsFilterEngine.Compute(snapshot, _ => 0);
        Assert.Equal(2, cash.Count);
        Assert.Equal(77m, cash.NetTotal);
    }

    // A ledger row shows the sale's number without the payment suffix, the type in its
    // display wording with the service, a 12-hour time and the balance after it.
    [Fact]
    public void LedgerRowFromATransaction()
    {
        var row = CustomerMovementViewModel.FromTransaction(new CustomerTransaction
        {
            Id = 5, TransactionNumber = "183-خدمات", TransactionType = "بيع خدمات", Amount = 70m,
            TransactionDate = new DateTime(2026, 3, 9, 13, 5, 9), Service = new Service { Name = "زين كاش" },
        }, remainingAfter: 250m);

        Assert.Equal("183", row.InvoiceNumber);
        Assert.Equal("مبيعات خدمات - زين كاش", row.PaymentType);
        Assert.Equal("زين كاش", row.ServiceName);
        Assert.Equal("2026/03/09", row.Date);
        Assert.Equal("01:05:09 م", row.Time);
        Assert.Equal(250m, row.Remaining);
    }
}
