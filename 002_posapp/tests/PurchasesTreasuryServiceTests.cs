// Purchases, purchase returns, suppliers, expenses and the treasury through the program's own
// services on a temporary SQLite file made by TestDatabase.
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Treasury;
using pos_app.Shared.Drafts;
using pos_app.Shared.Services;
using Xunit;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Screens.PurchaseReturns.ViewModels;

namespace pos_app.Tests;

public sealed class PurchasesTreasuryServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-purch-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;
    private readonly User _before = App.CurrentUser;

    public PurchasesTreasuryServiceTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        App.CurrentUser = _before;
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private AppDbContext NewContext() => new(_options);

    /// <summary>A cashier (logged in for the test), a supplier and one product with 5 pieces in stock.</summary>
    private async Task<(User User, Supplier Supplier, Product Product)> SeedAsync()
    {
        using var db = NewContext();
        var user = new User { Username = "buyer", Password = "x", IsActive = true, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        var supplier = new Supplier { Name = "مورد الشاي", Phone = "0912345678", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        var product = new Product
        {
            Barcode = "6200", Name = "شاي", Quantity = 5, PurchasePrice = 0.9m, SalePrice = 2m,
            IsActive = true, CreatedAt = DateTime.Now.AddDays(-30), UpdatedAt = DateTime.Now,
        };
        db.AddRange(user, supplier, product);
        await db.SaveChangesAsync();
        App.CurrentUser = user;
        return (user, supplier, product);
    }

    private static PurchaseInvoiceItemViewModel BoxLine(Product p, decimal boxes, decimal boxPrice, decimal boxSalePrice = 0m) => new()
    {
        ProductId = p.Id, Barcode = p.Barcode, ProductName = p.Name,
        PackagingName = "كرتونة", PackagingUnits = 12, Quantity = boxes, UnitPrice = boxPrice, SalePrice = boxSalePrice,
    };

    // A saved purchase adds its pieces to stock, puts the piece cost on the card, and writes the
    // supplier ledger: the credit part raises the balance, the cash part is recorded apart.
    [Fact]
    public async Task Saved_purchase_adds_its_pieces_to_stock_and_its_credit_to_the_supplier()
    {
        var (_, supplier, product) = await SeedAsync();
        using (var ctx = NewContext())
        {
            var purchases = new PurchaseService(ctx, new ProductService(ctx));
            var number = await purchases.GenerateInvoiceNumberAsync();
            var (ok, message, saved) = await purchases.CreatePurchaseAsync(
                new[] { BoxLine(product, 3, 12m) }, number, supplier.Id, 36m, "متعدد",
                cashAmount: 16m, creditAmount: 20m);
            Assert.True(ok, message);
            Assert.Equal(number, saved!.PurchaseNumber);
        }

        using var read = NewContext();
        var card = await read.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id);
        Assert.Equal(5 + 36, card.Quantity);
        Assert.Equal(1m, card.PurchasePrice);           // 12 a box of 12
        Assert.Equal(20m, await new SupplierService(read).GetSupplierBalanceAsync(supplier.Id));
        var ledger = await read.SupplierTransactions.AsNoTracking().Where(t => t.SupplierId == supplier.Id)
            .OrderBy(t => t.Amount).Select(t => new { t.TransactionType, t.Amount }).ToListAsync();
        Assert.Equal(new[] { ("شراء نقدي", 16m), ("شراء آجل", 20m) }, ledger.Select(t => (t.TransactionType, t.Amount)));
        var line = await read.PurchaseItems.AsNoTracking().SingleAsync();
        Assert.Equal(36d, line.PurchasedUnits);
    }

    // Editing a saved credit purchase down from 3 boxes to 2 takes the 12 pieces back out of
    // stock and the difference off the supplier; a save against an outdated opening is refused.
    [Fact]
    public async Task Edited_purchase_moves_stock_and_supplier_balance_by_the_difference()
    {
        var (_, supplier, product) = await SeedAsync();
        int id;
        DateTime openedAt;
        using (var ctx = NewContext())
        {
            var purchases = new PurchaseService(ctx, new ProductService(ctx));
            var (ok, message, saved) = await purchases.CreatePurchaseAsync(
                new[] { BoxLine(product, 3, 12m) }, await purchases.GenerateInvoiceNumberAsync(), supplier.Id, 36m, "آجل",
                creditAmount: 36m);
            Assert.True(ok, message);
            (id, openedAt) = (saved!.Id, saved.UpdatedAt);
        }

        using (var ctx = NewContext())
        {
            var purchases = new PurchaseService(ctx, new ProductService(ctx));
            var edited = new[] { BoxLine(product, 2, 12m, 24m) };   // the screen shows the card's sale price
            var (ok, error, plan) = await purchases.PreviewPurchaseEditAsync(id, edited, null);
            Assert.True(ok, error);
            Assert.True(plan!.HasChanges);
            Assert.False((await purchases.UpdatePurchaseAsync(id, edited, null, openedAt.AddMinutes(-1), plan.ChangesSignature)).success);
            var (saved, message, _) = await purchases.UpdatePurchaseAsync(id, edited, null, openedAt, plan.ChangesSignature);
            Assert.True(saved, message);
        }

        using var read = NewContext();
        Assert.Equal(5 + 24, (await read.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id)).Quantity);
        Assert.Equal(24m, (await read.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplier.Id)).Balance);
        Assert.Equal(24m, (await read.Purchases.AsNoTracking().SingleAsync(p => p.Id == id)).TotalAmount);
    }

    // A purchase return takes its pieces out of stock and its credit part off what the shop owes.
    [Fact]
    public async Task Purchase_return_takes_its_pieces_out_of_stock_and_lowers_the_supplier_balance()
    {
        var (_, supplier, product) = await SeedAsync();
        using (var db = NewContext())
        {
            var s = await db.Suppliers.SingleAsync(x => x.Id == supplier.Id);
            s.Balance = 50m;
            var p = await db.Products.SingleAsync(x => x.Id == product.Id);
            p.Quantity = 30;
            await db.SaveChangesAsync();
        }

        using (var ctx = NewContext())
        {
            var returns = new PurchaseReturnService(ctx, new ProductService(ctx));
            var line = new PurchaseReturnInvoiceItemViewModel
            {
                ProductId = product.Id, Barcode = product.Barcode, ProductName = product.Name,
                PackagingName = "كرتونة", PackagingUnits = 12, Quantity = 2, UnitPrice = 10m,
            };
            var (ok, message, saved) = await returns.CreatePurchaseReturnAsync(
                new[] { line }, await returns.GenerateReturnNumberAsync(), supplier.Id, 20m, "آجل", creditAmount: 20m);
            Assert.True(ok, message);
            Assert.Equal(20m, saved!.TotalAmount);
        }

        using var read = NewContext();
        Assert.Equal(30 - 24, (await read.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id)).Quantity);
        Assert.Equal(30m, (await read.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplier.Id)).Balance);
        var row = await read.SupplierTransactions.AsNoTracking().SingleAsync(t => t.SupplierId == supplier.Id);
        Assert.Equal(("مرتجع آجل", 20m), (row.TransactionType, row.Amount));
        Assert.Equal(24d, (await read.PurchaseReturnItems.AsNoTracking().SingleAsync()).ReturnedUnits);
    }

    // A supplier is added and found, a second one of the same name is refused, an edit is
    // kept, and a bulk delete removes only the supplier with no movement.
    [Fact]
    public async Task Suppliers_are_added_edited_and_only_those_without_movements_deleted()
    {
        using var ctx = NewContext();
        var service = new SupplierService(ctx);
        Assert.True((await service.AddSupplierAsync(new Supplier { Name = "الوفاء", Phone = "0911111111" })).success);
        Assert.True((await service.AddSupplierAsync(new Supplier { Name = "النور", Phone = "0922222222" })).success);
        Assert.False((await service.AddSupplierAsync(new Supplier { Name = "الوفاء", Phone = "0933333333" })).success);

        var all = await service.GetAllSuppliersAsync();
        var wafa = all.Single(s => s.Name == "الوفاء");
        var nour = all.Single(s => s.Name == "النور");
        Assert.Equal(new[] { wafa.Id }, (await service.SearchSuppliersAsync("وفاء")).Select(s => s.Id));

        var edit = await service.GetSupplierByIdAsync(nour.Id);
        edit!.Phone = "0944444444";
        Assert.True((await service.UpdateSupplierAsync(edit)).success);
        Assert.True((await service.AddOldDebtAsync(wafa.Id, 10m, "رصيد سابق")).success);

        Assert.Equal((1, 1), await service.DeleteSuppliersAsync(new[] { wafa.Id, nour.Id }));
        using var read = NewContext();
        Assert.Equal(new[] { "الوفاء" }, await read.Suppliers.AsNoTracking().Select(s => s.Name).ToListAsync());
    }

    // An old debt raises the supplier's balance and a payment lowers it; each is a numbered
    // ledger row, and a split payment is written as a cash row and a services row.
    [Fact]
    public async Task Old_debt_and_payments_move_the_supplier_balance_through_numbered_ledger_rows()
    {
        var (_, supplier, _) = await SeedAsync();
        int serviceId;
        using (var db = NewContext())
        {
            var svc = new Service { Name = "محفظة", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Add(svc);
            await db.SaveChangesAsync();
            serviceId = svc.Id;
        }

        using var ctx = NewContext();
        var service = new SupplierService(ctx);
        Assert.True((await service.AddOldDebtAsync(supplier.Id, 500m, "دين سابق")).success);
        Assert.True((await service.AddPaymentAsync(supplier.Id, 120m, "دفعة")).success);
        Assert.True((await service.AddPaymentAsync(supplier.Id, 100m, "مقسّم", "متعدد", serviceId, 60m, 40m)).success);
        // A split whose parts do not make the amount is refused and changes nothing.
        Assert.False((await service.AddPaymentAsync(supplier.Id, 100m, null, "متعدد", serviceId, 60m, 30m)).success);

        Assert.Equal(280m, await service.GetSupplierBalanceAsync(supplier.Id));
        var rows = await service.GetSupplierTransactionsAsync(supplier.Id);
        Assert.Equal(4, rows.Count);
        Assert.Equal(rows.Count, rows.Select(r => r.TransactionNumber).Distinct().Count());
        Assert.Equal(new[] { 40m }, rows.Where(r => r.TransactionType == "سداد خدمات").Select(r => r.Amount));
        var (balance, moves) = await service.GetLedgerAsync(supplier.Id);
        Assert.Equal(280m, balance);
        Assert.Equal(4, moves.Count);
    }

    // The banking tab lists what went out through a service account: the service part of a
    // split purchase and of a split supplier payment, under the service's name; cash parts stay out.
    [Fact]
    public async Task Banking_lists_the_service_parts_of_a_split_purchase_and_a_split_payment()
    {
        var (_, supplier, product) = await SeedAsync();
        int walletId;
        using (var db = NewContext())
        {
            var wallet = new Service { Name = "محفظة", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Add(wallet);
            await db.SaveChangesAsync();
            walletId = wallet.Id;
        }
        string number;
        using (var ctx = NewContext())
        {
            var purchases = new PurchaseService(ctx, new ProductService(ctx));
            number = await purchases.GenerateInvoiceNumberAsync();
            Assert.True((await purchases.CreatePurchaseAsync(new[] { BoxLine(product, 3, 12m) }, number, supplier.Id, 36m, "متعدد",
                walletId, cashAmount: 16m, serviceAmount: 20m)).Success);
            Assert.True((await new SupplierService(ctx).AddPaymentAsync(supplier.Id, 100m, null, "متعدد", walletId, 60m, 40m)).success);
        }

        using var read = NewContext();
        var moves = await new pos_app.Shared.Services.Banking.BankingServicesService(read)
            .GetMovementsAsync(DateTime.Today, DateTime.Today.AddDays(1));
        Assert.Equal(new[] { (number, 20m), ("سداد مورد", 40m) },
            moves.OrderBy(m => m.Out).Select(m => (m.Kind == "مشتريات" ? m.DocNumber : m.Kind, m.Out)));
        Assert.All(moves, m => Assert.Equal(("محفظة", 0m), (m.ServiceName, m.In)));
    }

    // The supplier's ledger tab, read the way the screen reads it: each movement shows the balance
    // right after it, counted back from the current balance, and the opening balance comes out zero.
    [Fact]
    public async Task Supplier_ledger_shows_the_running_balance_after_each_movement()
    {
        var (_, supplier, product) = await SeedAsync();
        using (var ctx = NewContext())
        {
            var suppliers = new SupplierService(ctx);
            Assert.True((await suppliers.AddOldDebtAsync(supplier.Id, 500m, null)).success);
            var purchases = new PurchaseService(ctx, new ProductService(ctx));
            Assert.True((await purchases.CreatePurchaseAsync(new[] { BoxLine(product, 3, 12m) },
                await purchases.GenerateInvoiceNumberAsync(), supplier.Id, 36m, "آجل", creditAmount: 36m)).Success);
            Assert.True((await suppliers.AddPaymentAsync(supplier.Id, 120m, null)).success);
        }

        using var read = NewContext();
        var service = new SupplierService(read);
        var transactions = await service.GetSupplierTransactionsAsync(supplier.Id);
        var (rows, opening) = pos_app.Screens.Suppliers.SuppliersScreenViewModel.AnchorMovements(
            transactions, await service.GetSupplierBalanceAsync(supplier.Id));
        Assert.Equal(0m, opening);
        Assert.Equal(new[] { 416m, 536m, 500m }, rows.Select(r => r.Remaining));
        var timeline = pos_app.Screens.Suppliers.SuppliersScreenViewModel.BuildTimeline(rows, opening,
            new List<Purchase>(), new List<PurchaseReturn>(), new List<Purchase>(), new List<PurchaseReturn>());
        Assert.Equal(new[] { 416m, 536m, 500m }, timeline.Select(m => m.RunningBalance));
    }

    // E1-E2: an expense is added for the logged-in cashier and listed; a future date is refused; a
    // deleted expense leaves the list.
    [Fact]
    public async Task Expense_is_added_listed_and_deleted_and_a_future_one_refused()
    {
        var (user, _, _) = await SeedAsync();
        using var ctx = NewContext();
        var service = new ExpenseService(ctx);
        var added = await service.AddExpenseAsync(40m, "كهرباء");
        Assert.True(added.Success, added.Message);
        Assert.False((await service.AddExpenseAsync(10m, "غداً", DateTime.Today.AddDays(2))).Success);

        var listed = await service.SearchExpensesWithDateFilterAsync("كهرب", DateTime.Today, DateTime.Today);
        var expense = Assert.Single(listed);
        Assert.Equal((40m, user.Id), (expense.Amount, expense.UserId));
        Assert.Equal(40m, await service.GetTotalExpensesAmountAsync(DateTime.Today, DateTime.Today));

        Assert.True((await service.DeleteExpenseAsync(expense.Id)).Success);
        Assert.Empty(await service.GetAllExpensesAsync());
    }

    // E5: the poster records each due month of a recurring expense once (last month's missed one
    // too) and stamps the month; running it again posts nothing.
    [Fact]
    public async Task Due_recurring_expense_is_posted_once_per_month_and_stamped()
    {
        var now = DateTime.Now;
        int id;
        using (var db = NewContext())
        {
            var rent = new RecurringExpense
            {
                Name = "إيجار", Amount = 300m, DayOfMonth = 1, PostHour = 0, IsActive = true,
                CreatedAt = now.AddMonths(-3), UpdatedAt = now.AddMonths(-3),
            };
            db.RecurringExpenses.Add(rent);
            await db.SaveChangesAsync();
            id = rent.Id;
        }

        using (var ctx = NewContext())
        {
            var first = await new RecurringExpenseService(ctx).PostDueAsync(now);
            Assert.Empty(first.Errors);
            Assert.Equal(2, first.Posted.Count);
        }
        using (var ctx = NewContext())
            Assert.Empty((await new RecurringExpenseService(ctx).PostDueAsync(now)).Posted);

        using var read = NewContext();
        var periods = await read.Expenses.AsNoTracking().Where(e => e.RecurringExpenseId == id)
            .Select(e => e.RecurringPeriod).OrderBy(p => p).ToListAsync();
        Assert.Equal(new[] { now.AddMonths(-1).ToString("yyyy-MM"), now.ToString("yyyy-MM") }, periods);
        Assert.Equal(now.ToString("yyyy-MM"), (await read.RecurringExpenses.AsNoTracking().SingleAsync(r => r.Id == id)).LastPostedPeriod);
    }

    // E4: a recurring expense saved from the manager's dialog is listed; "pay now" records this
    // month once, the poster then leaves that month alone, and the rule can be deleted.
    [Fact]
    public async Task Recurring_expense_paid_now_is_recorded_once_and_the_rule_deleted()
    {
        var now = DateTime.Now;
        var period = now.ToString("yyyy-MM");
        using var ctx = NewContext();
        var service = new RecurringExpenseService(ctx);
        var (saved, message, id) = await service.SaveAsync(new RecurringExpense { Name = "إنترنت", Amount = 45m, DayOfMonth = 28, PostHour = 9 });
        Assert.True(saved, message);
        Assert.Equal(new[] { "إنترنت" }, (await service.GetAllAsync()).Select(r => r.Name));

        Assert.True((await service.PayNowAsync(id, period, now)).Success);
        Assert.False((await service.PayNowAsync(id, period, now)).Success);
        var afterDue = await service.PostDueAsync(new DateTime(now.Year, now.Month, 28, 10, 0, 0));
        Assert.Empty(afterDue.Posted.Concat(afterDue.Errors));
        Assert.Equal(45m, (await ctx.Expenses.AsNoTracking().SingleAsync(e => e.RecurringExpenseId == id)).Amount);

        Assert.True((await service.DeleteAsync(id)).Success);
        Assert.Empty(await service.GetAllAsync());
    }

    // The shift summary counts the cashier's cash sale and cash expense since the last close;
    // closing stores the expected and counted cash and starts a new, empty shift.
    [Fact]
    public async Task Shift_summary_counts_the_cashiers_cash_and_closing_starts_an_empty_shift()
    {
        var (user, _, _) = await SeedAsync();
        var at = DateTime.Now.AddMinutes(-30);
        using (var db = NewContext())
        {
            db.Sales.Add(new Sale
            {
                InvoiceNumber = "S-1", SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
                TotalAmount = 100m, CashAmount = 100m, UserId = user.Id,
            });
            db.Sales.Add(new Sale
            {
                InvoiceNumber = "S-2", SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
                TotalAmount = 70m, CashAmount = 70m, UserId = null,       // another drawer
            });
            db.Expenses.Add(new Expense
            {
                Amount = 30m, Description = "نقل", ExpenseDate = at, PaymentMethod = "نقدي", UserId = user.Id,
                CreatedAt = at, UpdatedAt = at,
            });
            await db.SaveChangesAsync();
        }

        using var ctx = NewContext();
        var treasury = new TreasuryService(ctx, new DataServicesTests.Factory(_options));
        var summary = await treasury.GetSessionSummaryAsync(user.Id);
        Assert.Equal((100m, 30m), (summary.TotalCashSales, summary.TotalExpenses));
        summary.DrawerFloat = 20m;
        Assert.Equal(90m, summary.ExpectedAmount);

        var (ok, message) = await treasury.CloseSessionAsync(user.Id, 85m, "عجز", DateTime.Now, 20m, null);
        Assert.True(ok, message);
        var session = Assert.Single(await treasury.GetSessionsByUserAsync(user.Id));
        Assert.Equal((90m, 85m, -5m), (session.ExpectedAmount, session.ActualAmount, session.Difference));

        var next = await treasury.GetSessionSummaryAsync(user.Id);
        Assert.Equal(0m, next.TotalCashSales + next.TotalExpenses);
        // A second close against the close the first screen saw is refused.
        Assert.False((await treasury.CloseSessionAsync(user.Id, 0m, "", DateTime.Now, 0m, null)).Item1);
    }
    // A closed shift in the history can have its counted cash corrected (the difference follows),
    // and opening it recounts the period: a sale saved late into it shows as a late change.
    [Fact]
    public async Task Closed_shift_is_corrected_and_its_recount_shows_a_sale_saved_late()
    {
        var (user, _, _) = await SeedAsync();
        var at = DateTime.Now.AddHours(-2);
        Sale CashSale(string number, decimal amount) => new()
        {
            InvoiceNumber = number, SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
            TotalAmount = amount, CashAmount = amount, UserId = user.Id,
        };
        using (var db = NewContext())
        {
            db.Sales.Add(CashSale("S-1", 100m));
            await db.SaveChangesAsync();
        }
        using var ctx = NewContext();
        var treasury = new TreasuryService(ctx, new DataServicesTests.Factory(_options));
        Assert.True((await treasury.CloseSessionAsync(user.Id, 100m, "", DateTime.Now.AddHours(-1), 0m, null)).Item1);
        var id = Assert.Single(await treasury.GetSessionsByUserAsync(user.Id)).Id;

        Assert.True((await treasury.UpdateSessionAsync(id, 90m, "عدّ ثانٍ")).Success);
        using (var db = NewContext())
        {
            var s = await db.CashRegisterSessions.AsNoTracking().SingleAsync(x => x.Id == id);
            Assert.Equal((90m, -10m, "عدّ ثانٍ"), (s.ActualAmount, s.Difference, s.Notes));
            db.Sales.Add(CashSale("S-2", 25m));
            await db.SaveChangesAsync();
        }
        var closed = await treasury.GetClosedSessionSummaryAsync(id);
        Assert.Equal(125m, closed.Summary.TotalCashSales);
        Assert.Equal(25m, closed.LateChange);
    }

    // The purchase screen's draft for a supplier comes back whole after a save; a delayed save
    // that is cleared (the invoice was saved) before it fires does not bring the draft back.
    [Fact]
    public async Task Purchase_draft_comes_back_and_a_cleared_delayed_save_stays_gone()
    {
        var key = "purchases-test-" + Guid.NewGuid().ToString("N");
        DraftDocument Bill(double boxes) => new()
        {
            SupplierId = 7, SupplierName = "مورد الشاي",
            Lines = { new DraftLine { Barcode = "6200", Name = "شاي", Quantity = boxes, PurchasePrice = 12m, PackagingUnits = 12, ProductId = 1 } },
        };
        try
        {
            DraftStore.SaveNow(key, new ScreenDraft { Documents = { Bill(3) } });
            var back = DraftStore.Load<ScreenDraft>(key);
            var line = Assert.Single(Assert.Single(back!.Documents).Lines);
            Assert.Equal((3d, 12m, 12), (line.Quantity, line.PurchasePrice, line.PackagingUnits));

            DraftStore.ScheduleSave(key, new ScreenDraft { Documents = { Bill(5) } });
            DraftStore.Clear(key);
            await Task.Delay(1500);
            Assert.False(DraftStore.Exists(key));
        }
        finally { DraftStore.Clear(key); }
    }

    // The cash count's denominations are kept in their file filtered (positive, at most 1000,
    // each once); a damaged file falls back to the default notes.
    [Fact]
    public void Cash_count_denominations_are_saved_filtered_and_a_damaged_file_gives_the_defaults()
    {
        var file = Path.Combine(_dir, "cash-denominations.json");
        var before = CashDenominationsStore.PathOverride;
        CashDenominationsStore.PathOverride = file;
        try
        {
            CashDenominationsStore.Save(new[] { 50m, 50m, 0m, 1500m, 0.25m });
            Assert.Equal(new[] { 50m, 0.25m }, CashDenominationsStore.Load());
            File.WriteAllText(file, "[50, 2");
            Assert.Equal(CashDenominationsStore.Defaults, CashDenominationsStore.Load());
        }
        finally { CashDenominationsStore.PathOverride = before; }
    }

    // A denomination typed as the word for half or quarter is read as such; the word for four
    // holds the letters of quarter and is refused, not taken as a quarter dinar.
    [Fact]
    public void Cash_count_denomination_words_half_and_quarter_are_read_and_four_is_refused()
    {
        Assert.Equal(0.5m, CashDenominationsStore.Parse("نصف دينار", out _));
        Assert.Equal(0.25m, CashDenominationsStore.Parse("ربع", out _));
        Assert.Null(CashDenominationsStore.Parse("أربعة", out var error));
        Assert.NotEqual("", error);
    }
}
