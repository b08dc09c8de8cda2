/*
 * Builds fixed-width right-to-left WPF grids for thermal receipts: customer and supplier payments
 * or old-debt entries, expense vouchers, purchases and purchase returns. Every public method
 * follows the same path. NewThermalGrid and NewThermalContent create the container, rows are
 * stacked into the StackPanel in print order, and Finalize attaches the panel and runs layout so
 * the grid has its final height. The two party receipts only choose a title, a colour and the
 * party labels, then hand everything to BuildPartyThermal. Each cashier or receiver name comes
 * from ResolveUserName, which reads the users table through a fresh service scope on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceComponents;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// Thermal formatters for party payments, expenses, purchases and purchase returns.
/// </summary>
public static class ThermalReceiptsExtra
{
    /// <summary>
    /// Chooses the old-debt layout when the transaction type matches either the Arabic or the
    /// English spelling; any other type, including null, is treated as a payment. A null customer
    /// still prints, with a dash for the name and no phone line.
    /// </summary>
    public static Grid CustomerPaymentReceipt(CustomerTransaction t, Customer customer, decimal remainingDebt)
    {
        bool isOldDebt = t.TransactionType == "دين قديم" || t.TransactionType == "Old Debt";
        string title = isOldDebt ? "تَسجيل دَين قَديم" : "إيصال سَداد";
        var color = isOldDebt ? DocColor.Success : DocColor.Warning;

        return BuildPartyThermal(
            title: title,
            color: color,
            receiptNum: t.TransactionNumber,
            date: t.TransactionDate,
            amount: t.Amount,
            paymentMethod: t.PaymentMethod ?? "نقدي",
            notes: NotesHelper.StripLegacyServiceTag(t.Notes),
            userId: t.UserId,
            partyKind: "الزَّبون",
            partyName: customer?.Name ?? "—",
            partyPhone: customer?.Phone,
            balanceAfter: remainingDebt,
            isOldDebt: isOldDebt,
            cashPart: t.CashAmount,
            servicePart: t.ServiceAmount);
    }

    /// <summary>
    /// Mirrors CustomerPaymentReceipt for suppliers; only the titles, the Danger colour for
    /// payments and the supplier party label differ.
    /// </summary>
    public static Grid SupplierPaymentReceipt(SupplierTransaction t, Supplier supplier, decimal remainingDebt)
    {
        bool isOldDebt = t.TransactionType == "دين قديم" || t.TransactionType == "Old Debt";
        string title = isOldDebt ? "تَسجيل دَين على مورد" : "إيصال دَفع للمورد";
        var color = isOldDebt ? DocColor.Success : DocColor.Danger;

        return BuildPartyThermal(
            title: title,
            color: color,
            receiptNum: t.TransactionNumber,
            date: t.TransactionDate,
            amount: t.Amount,
            paymentMethod: t.PaymentMethod ?? "نقدي",
            notes: NotesHelper.StripLegacyServiceTag(t.Notes),
            userId: t.UserId,
            partyKind: "المُورِّد",
            partyName: supplier?.Name ?? "—",
            partyPhone: supplier?.Phone,
            balanceAfter: remainingDebt,
            isOldDebt: isOldDebt,
            cashPart: t.CashAmount,
            servicePart: t.ServiceAmount);
    }

    /// <summary>
    /// Shared layout for both party receipts, in this order: header, number, date, optional
    /// cashier, payment method, party block, total with words, remaining balance and optional
    /// notes. cashPart and servicePart are used only when the method is the split-payment marker.
    /// </summary>
    private static Grid BuildPartyThermal(
        string title,
        DocColor color,
        string receiptNum,
        DateTime date,
        decimal amount,
        string paymentMethod,
        string notes,
        int? userId,
        string partyKind,
        string partyName,
        string? partyPhone,
        decimal balanceAfter,
        bool isOldDebt,
        decimal cashPart = 0m,
        decimal servicePart = 0m)
    {
        var grid = NewThermalGrid();
        var content = NewThermalContent();

        content.Children.Add(ThermalComponents.Header());
        content.Children.Add(ThermalComponents.Separator());
        content.Children.Add(ThermalComponents.Title(title, color));

        content.Children.Add(ThermalComponents.InfoLine("الرَّقم", receiptNum, FontWeights.Bold));
        content.Children.Add(ThermalComponents.InfoLine("التاريخ", InvoiceTheme.DateTime(date)));

        // The cashier line is left out when the user id is missing or not positive, when no user
        // is found, or when the lookup fails.
        string? userName = ResolveUserName(userId);
        if (!string.IsNullOrEmpty(userName))
            content.Children.Add(ThermalComponents.InfoLine("الكاشير", userName));

        // A split payment lists its cash and service parts on one line.
        string payValue = paymentMethod;
        // Example: cash 5000 and service 2000 give two parts joined by " + ". A zero part is
        // dropped, and if both parts are zero the method text itself is printed.
        if (paymentMethod == "متعدد")
        {
            var parts = new List<string>();
            if (cashPart > 0) parts.Add($"نَقدي {InvoiceTheme.Money(cashPart)}");
            if (servicePart > 0) parts.Add($"خِدمات {InvoiceTheme.Money(servicePart)}");
            if (parts.Count > 0) payValue = string.Join(" + ", parts);
        }
        // The highlight follows the method string, not whether any parts were found.
        content.Children.Add(ThermalComponents.InfoLine("طريقة الدَّفع", payValue, highlight: paymentMethod == "متعدد"));

        content.Children.Add(ThermalComponents.Separator(thickness: 2));
        content.Children.Add(ThermalComponents.InfoLine(partyKind, partyName, FontWeights.Bold));
        // Whitespace-only phones are skipped, so the null-forgiving operator below only ever sees
        // a real value.
        if (!string.IsNullOrWhiteSpace(partyPhone))
            content.Children.Add(ThermalComponents.InfoLine("الهاتف", partyPhone!));

        content.Children.Add(ThermalComponents.Separator());

        // If conversion to words throws, the receipt still prints, with an empty words line
        // instead of failing.
        string words = "";
        try { words = InvoiceTheme.AmountInWords(amount); } catch { }

        content.Children.Add(ThermalComponents.TotalSection(
            amount,
            amountInWords: words,
            color: color,
            totalLabel: isOldDebt ? "قِيمة الدَّين" : "المُسدَّد"));

        content.Children.Add(ThermalComponents.Separator(thickness: 2));

        // PaymentRemaining.Of picks both the label and the formatted value from the balance the
        // caller passed in; this method never computes the balance itself.
        var pr = PaymentRemaining.Of(balanceAfter);
        content.Children.Add(ThermalComponents.InfoLine(pr.Label, pr.Value, FontWeights.Bold));

        // Both callers already ran the notes through StripLegacyServiceTag, so a note that is
        // blank after stripping prints no notes block.
        if (!string.IsNullOrWhiteSpace(notes))
        {
            content.Children.Add(ThermalComponents.Separator(2, 2));
            content.Children.Add(InvoiceTheme.Text($"📝 {notes}", size: 9, color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Right));
        }

        content.Children.Add(ThermalComponents.Footer());

        // Finalize must come last, because it measures only the rows added by then.
        return Finalize(grid, content);
    }

    /// <summary>
    /// Expense voucher: the same frame as the party receipts, but with no payment-method or balance
    /// lines. The description always prints and falls back to a dash when blank.
    /// </summary>
    public static Grid ExpenseReceipt(Expense expense)
    {
        var grid = NewThermalGrid();
        var content = NewThermalContent();

        content.Children.Add(ThermalComponents.Header());
        content.Children.Add(ThermalComponents.Separator());
        content.Children.Add(ThermalComponents.Title("سَند مَصروف", DocColor.Danger));

        content.Children.Add(ThermalComponents.InfoLine("الرَّقم", expense.ExpenseNumber, FontWeights.Bold));
        content.Children.Add(ThermalComponents.InfoLine("التاريخ", InvoiceTheme.DateTime(expense.ExpenseDate)));

        // Here the resolved user is printed as the person who handed over the money, under the
        // same lookup rules as the cashier line.
        string? userName = ResolveUserName(expense.UserId);
        if (!string.IsNullOrEmpty(userName))
            content.Children.Add(ThermalComponents.InfoLine("المُسلِّم", userName));

        content.Children.Add(ThermalComponents.Separator());

        string words = "";
        try { words = InvoiceTheme.AmountInWords(expense.Amount); } catch { }

        content.Children.Add(ThermalComponents.TotalSection(
            expense.Amount,
            amountInWords: words,
            color: DocColor.Danger,
            totalLabel: "قيمة المَصروف"));

        content.Children.Add(ThermalComponents.Separator(thickness: 2));

        content.Children.Add(InvoiceTheme.TextSingle(
            "📝 البَيان:", size: 10, weight: FontWeights.Bold,
            color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Right));

        content.Children.Add(InvoiceTheme.Text(
            string.IsNullOrWhiteSpace(expense.Description) ? "—" : expense.Description!,
            size: 10,
            color: InvoiceTheme.Colors.TextPrimary,
            alignment: TextAlignment.Right));

        content.Children.Add(ThermalComponents.Footer());

        return Finalize(grid, content);
    }

    /// <summary>
    /// Purchase receipt with a per-item table. The using declaration keeps whatever
    /// PurchasePrecision sets in force until the method returns, so every Money, QtySmart and total
    /// formatted below falls inside it.
    /// </summary>
    public static Grid PurchaseReceipt(Purchase purchase)
    {
        using var _p = InvoiceTheme.PurchasePrecision();
        var grid = NewThermalGrid();
        var content = NewThermalContent();

        content.Children.Add(ThermalComponents.Header());
        content.Children.Add(ThermalComponents.Separator());
        content.Children.Add(ThermalComponents.Title("إيصال شِراء", DocColor.Brand));

        content.Children.Add(ThermalComponents.InfoLine("الرَّقم", purchase.PurchaseNumber, FontWeights.Bold));
        content.Children.Add(ThermalComponents.InfoLine("التاريخ", InvoiceTheme.DateTime(purchase.PurchaseDate)));

        string? userName = ResolveUserName(purchase.UserId);
        if (!string.IsNullOrEmpty(userName))
            content.Children.Add(ThermalComponents.InfoLine("المُستلِم", userName));

        // Unlike the party receipts, a missing method prints a dash here, and a split purchase can
        // also show a third part for credit.
        string payValue = purchase.PaymentMethod ?? "—";
        if (purchase.PaymentMethod == "متعدد")
        {
            var parts = new List<string>();
            if (purchase.CashAmount > 0) parts.Add($"نَقدي {InvoiceTheme.Money(purchase.CashAmount)}");
            if (purchase.ServiceAmount > 0) parts.Add($"خِدمات {InvoiceTheme.Money(purchase.ServiceAmount)}");
            if (purchase.CreditAmount > 0) parts.Add($"آجل {InvoiceTheme.Money(purchase.CreditAmount)}");
            if (parts.Count > 0) payValue = string.Join(" + ", parts);
        }
        content.Children.Add(ThermalComponents.InfoLine("الدَّفع", payValue, highlight: purchase.PaymentMethod == "متعدد"));

        // The supplier block appears only when the Supplier navigation is populated on the passed
        // purchase; its Balance is printed exactly as it stands on that object.
        if (purchase.Supplier != null)
        {
            content.Children.Add(ThermalComponents.Separator(thickness: 2));
            content.Children.Add(ThermalComponents.InfoLine("المُورِّد", purchase.Supplier.Name, FontWeights.Bold));
            if (!string.IsNullOrWhiteSpace(purchase.Supplier.Phone))
                content.Children.Add(ThermalComponents.InfoLine("الهاتف", purchase.Supplier.Phone!));
            content.Children.Add(ThermalComponents.InfoLine("الدين الباقي", InvoiceTheme.Currency(purchase.Supplier.Balance)));
        }

        content.Children.Add(ThermalComponents.Separator(6, 2));

        content.Children.Add(InvoiceTheme.TextSingle(
            "المنتجات", size: 10, weight: FontWeights.Bold,
            color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Center));
        content.Children.Add(ThermalComponents.Separator(2, 3));

        // A null Items collection gives an empty table that still has its header, with the item
        // count reading zero. ToList fixes one list for the index loop and for the later counts.
        var items = (purchase.Items ?? new List<PurchaseItem>()).ToList();
        content.Children.Add(ThermalComponents.PackagedItemsHeader());
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Rows are numbered from 1. The packaging column stays empty for items with 1 unit or
            // fewer, so plain items show no pack count.
            content.Children.Add(ThermalComponents.PackagedItemLine(
                i + 1,
                item.ProductName ?? "—",
                item.PackagingUnits > 1 ? item.PackagingUnits.ToString() : null,
                item.Quantity,
                item.PurchasePrice,
                item.Total));
        }

        content.Children.Add(ThermalComponents.Separator(thickness: 2));

        content.Children.Add(ThermalComponents.InfoLine("عَدد البُنود", InvoiceTheme.Int(items.Count)));
        // The piece total appears only when at least one line has more than one unit. It then sums
        // PurchasedUnits across all lines, unpacked ones included.
        if (items.Any(x => x.PackagingUnits > 1))
            content.Children.Add(ThermalComponents.InfoLine("إجمالي القِطَع", InvoiceTheme.QtySmart(items.Sum(x => x.PurchasedUnits))));

        string words = "";
        try { words = InvoiceTheme.AmountInWords(purchase.TotalAmount); } catch { }
        content.Children.Add(ThermalComponents.TotalSection(
            purchase.TotalAmount,
            amountInWords: words,
            color: DocColor.Brand,
            totalLabel: "الإجمالي"));

        // Notes are stripped here, whereas the party receipts receive them already stripped from
        // their callers.
        string notes = NotesHelper.StripLegacyServiceTag(purchase.Notes);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            content.Children.Add(ThermalComponents.Separator(2, 2));
            content.Children.Add(InvoiceTheme.Text($"📝 {notes}", size: 9, color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Right));
        }

        content.Children.Add(ThermalComponents.Footer());

        return Finalize(grid, content);
    }

    /// <summary>
    /// Purchase return: the same structure and precision scope as PurchaseReceipt, but using the
    /// return price per line. It has no payment-method line and shows only the supplier name,
    /// without phone or balance.
    /// </summary>
    public static Grid PurchaseReturnReceipt(PurchaseReturn ret)
    {
        using var _p = InvoiceTheme.PurchasePrecision();
        var grid = NewThermalGrid();
        var content = NewThermalContent();

        content.Children.Add(ThermalComponents.Header());
        content.Children.Add(ThermalComponents.Separator());
        content.Children.Add(ThermalComponents.Title("مَرتجع شِراء", DocColor.Danger));

        content.Children.Add(ThermalComponents.InfoLine("الرَّقم", ret.ReturnNumber, FontWeights.Bold));
        content.Children.Add(ThermalComponents.InfoLine("التاريخ", InvoiceTheme.DateTime(ret.ReturnDate)));

        string? userName = ResolveUserName(ret.UserId);
        if (!string.IsNullOrEmpty(userName))
            content.Children.Add(ThermalComponents.InfoLine("المُسلِّم", userName));

        if (ret.Supplier != null)
        {
            content.Children.Add(ThermalComponents.Separator(thickness: 2));
            content.Children.Add(ThermalComponents.InfoLine("المُورِّد", ret.Supplier.Name, FontWeights.Bold));
        }

        content.Children.Add(ThermalComponents.Separator(6, 2));

        content.Children.Add(InvoiceTheme.TextSingle(
            "بُنود المَرتجع", size: 10, weight: FontWeights.Bold,
            color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Center));
        content.Children.Add(ThermalComponents.Separator(2, 3));

        var items = (ret.Items ?? new List<PurchaseReturnItem>()).ToList();
        content.Children.Add(ThermalComponents.PackagedItemsHeader());
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            content.Children.Add(ThermalComponents.PackagedItemLine(
                i + 1,
                item.ProductName ?? "—",
                item.PackagingUnits > 1 ? item.PackagingUnits.ToString() : null,
                item.Quantity,
                item.ReturnPrice,
                item.Total));
        }

        content.Children.Add(ThermalComponents.Separator(thickness: 2));

        content.Children.Add(ThermalComponents.InfoLine("عَدد البُنود", InvoiceTheme.Int(items.Count)));
        // Same rule as the purchase piece total, summing ReturnedUnits.
        if (items.Any(x => x.PackagingUnits > 1))
            content.Children.Add(ThermalComponents.InfoLine("إجمالي القِطَع", InvoiceTheme.QtySmart(items.Sum(x => x.ReturnedUnits))));

        string words = "";
        try { words = InvoiceTheme.AmountInWords(ret.TotalAmount); } catch { }
        content.Children.Add(ThermalComponents.TotalSection(
            ret.TotalAmount,
            amountInWords: words,
            color: DocColor.Danger,
            totalLabel: "إجمالي المُسترَدّ"));

        string notes = NotesHelper.StripLegacyServiceTag(ret.Notes);
        if (!string.IsNullOrWhiteSpace(notes))
        {
            content.Children.Add(ThermalComponents.Separator(2, 2));
            content.Children.Add(InvoiceTheme.Text($"📝 {notes}", size: 9, color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Right));
        }

        content.Children.Add(ThermalComponents.Footer());

        return Finalize(grid, content);
    }

    // ---------------- Shared helpers ----------------

    private static Grid NewThermalGrid() => new()
    {
        Width = ThermalComponents.Width,
        Background = new SolidColorBrush(InvoiceTheme.Colors.White),
        FlowDirection = FlowDirection.RightToLeft
    };

    private static StackPanel NewThermalContent() => new()
    {
        Margin = ThermalComponents.ContentMargin
    };

    /// <summary>
    /// Measuring with unlimited height lets the grid size itself to its content. Arranging at that
    /// desired height and then updating the layout gives the grid a computed size without placing
    /// it in a window.
    /// </summary>
    private static Grid Finalize(Grid grid, StackPanel content)
    {
        grid.Children.Add(content);
        grid.Measure(new Size(ThermalComponents.Width, double.PositiveInfinity));
        grid.Arrange(new Rect(0, 0, ThermalComponents.Width, grid.DesiredSize.Height));
        grid.UpdateLayout();
        return grid;
    }

    /// <summary>
    /// Returns null without touching the database when the id is missing or not positive; for
    /// example, 0 skips the lookup. Otherwise it opens a new DI scope, so the context is disposed
    /// along with the scope, reads without tracking, and turns any exception into null.
    /// </summary>
    private static string? ResolveUserName(int? userId)
    {
        if (!userId.HasValue || userId.Value <= 0) return null;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
            return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId.Value)?.Username;
        }
        catch { return null; }
    }
}
