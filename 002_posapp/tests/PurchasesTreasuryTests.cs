using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// The rules the purchase save and purchase-return save run before the payment dialog:
/// the document date (PurchaseDateRule) and the purchase-price outlier check
/// (PurchasePriceSanityRule). No WPF.
/// </summary>
public sealed class PurchasesTreasuryTests
{
    private static readonly DateTime Now = new(2026, 3, 15, 14, 30, 0);

    [Fact]
    public void Purchase_date_today_is_stamped_by_the_service_and_a_future_day_is_refused()
    {
        var today = Now.Date;
        Assert.False(PurchaseDateRule.IsFuture(today, Now));
        Assert.False(PurchaseDateRule.IsBackDated(today, Now));
        Assert.Null(PurchaseDateRule.ForService(today, Now));

        var tomorrow = Now.Date.AddDays(1);
        Assert.True(PurchaseDateRule.IsFuture(tomorrow, Now));
        Assert.NotEqual(PurchaseDateRule.FutureMessage, PurchaseDateRule.PurchaseReturn.FutureMessage);
    }

    [Fact]
    public void Back_dated_purchase_keeps_its_day_at_the_current_time_of_day()
    {
        var picked = new DateTime(2026, 3, 10);          // the calendar gives midnight
        Assert.True(PurchaseDateRule.IsBackDated(picked, Now));
        Assert.Equal(new DateTime(2026, 3, 10, 14, 30, 0), PurchaseDateRule.ForService(picked, Now));
    }

    [Fact]
    public void Back_date_confirmation_warns_of_a_closed_shift_only_before_the_last_close()
    {
        var picked = new DateTime(2026, 3, 10);
        var closedAfter = new DateTime(2026, 3, 12, 23, 0, 0);
        var closedBefore = new DateTime(2026, 3, 9, 23, 0, 0);

        Assert.Contains("⚠", PurchaseDateRule.ConfirmMessage(picked, Now, closedAfter));
        Assert.DoesNotContain("⚠", PurchaseDateRule.ConfirmMessage(picked, Now, closedBefore));
        Assert.DoesNotContain("⚠", PurchaseDateRule.ConfirmMessage(picked, Now, null));
        Assert.Contains(PurchaseDateRule.PurchaseReturn.Noun,
            PurchaseDateRule.ConfirmMessage(picked, Now, null, PurchaseDateRule.PurchaseReturn));
    }

    [Fact]
    public void Price_far_from_the_last_purchase_is_flagged_and_listed()
    {
        // An extra zero (2.5 → 25) and a box price typed per piece (24 → 2) are flagged.
        var high = PurchasePriceSanityRule.Check("حليب", 25m, 2.5m);
        var low = PurchasePriceSanityRule.Check("عصير", 2m, 24m);
        Assert.NotNull(high);
        Assert.NotNull(low);
        Assert.Equal(2.5m, high!.Old);

        // An ordinary price move, or no earlier price, is not.
        Assert.Null(PurchasePriceSanityRule.Check("حليب", 3m, 2.5m));
        Assert.Null(PurchasePriceSanityRule.Check("حليب", 3m, 0m));

        var message = PurchasePriceSanityRule.Message(new List<PurchasePriceSanityRule.Flag> { high, low! }, false);
        Assert.Contains("حليب", message);
        Assert.Contains("عصير", message);
    }

    [Fact]
    public void Ai_draft_line_takes_a_suggestion_unless_that_product_is_confirmed_on_another_line()
    {
        // No confirmation and no supplier-code memory, so the phonetic suggestion links the line.
        var d = DraftLineLinkResolver.Resolve(false, null, null, null, null, 0, 0, 42, "غير مؤكّد");
        Assert.Equal(42, d.ProductId);
        Assert.Equal(DraftLinkSource.Suggestion, d.Source);
        Assert.False(d.IsScanned);

        // The clerk confirmed product 42 on another line: the suggestion yields, the line stays unlinked.
        var yielded = DraftLineLinkResolver.YieldToConfirmed(d, new HashSet<int> { 42 });
        Assert.Null(yielded.ProductId);
        Assert.Equal(DraftLineLinkResolver.ReasonYielded, yielded.Reason);

        // A supplier-code memory wins over the suggestion.
        var remembered = DraftLineLinkResolver.Resolve(false, null, null, null, null, 7, 3, 42, null);
        Assert.Equal(7, remembered.ProductId);
        Assert.Equal(DraftLinkSource.SupplierCode, remembered.Source);
    }

    [Fact]
    public void Delete_confirmed_before_the_cash_share_of_a_split_payment_changed_no_longer_matches()
    {
        // A split sale of 100 with 40 in cash, then 70 in cash: the delete takes other cash out of the drawer.
        DeletedDocumentSnapshot Sale(decimal cash) => new()
        {
            Kind = "Sale", Id = 7, Number = "S-7", Total = 100m, PaymentMethod = "متعدد", Cash = cash,
        };
        Assert.NotEqual(DocumentDeleteRules.DrawerDelta(Sale(40m)), DocumentDeleteRules.DrawerDelta(Sale(70m)));
        Assert.NotEqual(DocumentDeleteRules.Signature(Sale(40m), null), DocumentDeleteRules.Signature(Sale(70m), null));

        // A customer settlement whose cash part or method changes, for the delete and for the edit.
        DeletedDocumentSnapshot Entry(string method, decimal cashPart) => new()
        {
            Kind = "CustomerEntry", Id = 8, Number = "E-8",
            Ledger = { new SnapshotLedgerRow { Id = 3, Type = "سداد متعدد", Amount = 50m, PaymentMethod = method, CashAmount = cashPart } },
        };
        Assert.NotEqual(DocumentDeleteRules.Signature(Entry("متعدد", 20m), null), DocumentDeleteRules.Signature(Entry("متعدد", 30m), null));
        Assert.NotEqual(DocumentDeleteRules.Signature(Entry("متعدد", 20m), null), DocumentDeleteRules.Signature(Entry("نقدي", 20m), null));
        Assert.NotEqual(DocumentEditPlanner.StateSignature(Entry("متعدد", 20m)), DocumentEditPlanner.StateSignature(Entry("نقدي", 20m)));
    }
}
