// Purchases, purchase returns, suppliers, expenses and the treasury through the program's own
// services on a temporary SQLite file, made the way DataServicesTests makes it. Each block compiles
// once its service is in the program's build (switches in pos_app.Tests.csproj).
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services;
using Xunit;
#if PURCHASE_SERVICE
using pos_app.Screens.Purchases.ViewModels;
#endif
#if PURCHASE_RETURN_SERVICE
using pos_app.Screens.PurchaseReturns.ViewModels;
#endif

namespace pos_app.Tests;

public sealed class PurchasesTreasuryServiceTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-purch-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;
    private readonly User _before = App.CurrentUser;

    public PurchasesTreasuryServiceTests()
    {
        SQLitePCL.Batteries_V2.Init();
        Directory.CreateDirectory(_dir);
        var cs = "Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False";
        _options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(cs).Options;
        var upgrade = typeof(AppDbContext).Assembly.GetType("pos_app.Data.Upgrade.DatabaseUpgradeService");
        if (upgrade != null)
        {
            var up = Activator.CreateInstance(upgrade, cs, false)!;
            upgrade.GetMethod("UpgradeDatabase")!.Invoke(up, null);
            return;
        }
        using var db = new DataServicesTests.SchemaContext(_options);
        db.Database.EnsureCreated();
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

#if PURCHASE_SERVICE
    private static PurchaseInvoiceItemViewModel BoxLine(Product p, decimal boxes, decimal boxPrice) => new()
    {
        ProductId = p.Id, Barcode = p.Barcode, ProductName = p.Name,
        PackagingName = "كرتونة", PackagingUnits = 12, Quantity = boxes, UnitPrice = boxPrice,
    };

    // P3: a saved purchase adds its pieces to stock, puts the piece cost on the card, and writes the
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
#endif

#if PURCHASE_RETURN_SERVICE
    // R2: a purchase return takes its pieces out of stock and its credit part off what the shop owes.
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
#endif

#if SUPPLIER_SERVICE
    // S1-S4: a supplier is added and found, a second one of the same name is refused, an edit is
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

    // S6-S7: an old debt raises the supplier's balance and a payment lowers it; each is a numbered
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
#endif

#if EXPENSE_SERVICE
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
#endif

#if TREASURY_SERVICE
    // T2-T3: the shift summary counts the cashier's cash sale and cash expense since the last close;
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
#endif
}
