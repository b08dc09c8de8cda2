/*
 * Sales, returns, invoices and customers through the program's own services on a temporary SQLite
 * file, made as DataServicesTests makes it. The services are the program's, constructed as DI
 * constructs them; no user is signed in (App.CurrentUser is null), as on a till without logins.
 * The tests of the sales, returns, customer and delete services compile once those services are in
 * the program's build (SALES_SERVICES in pos_app.Tests.csproj); the reminder test once the
 * customers screen is in too (CUSTOMERS_SCREEN).
 */
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Sales;
using pos_app.Shared.Services;
using Xunit;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Screens.Customers;

namespace pos_app.Tests;

public sealed class SalesCustomersDataTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-sales-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public SalesCustomersDataTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private AppDbContext NewContext() => new(_options);

    private async Task<Product> AddProductAsync(string barcode, string name, double quantity, decimal purchase, decimal sale)
    {
        using var db = NewContext();
        var p = new Product
        {
            Barcode = barcode, Name = name, Quantity = quantity, PurchasePrice = purchase, SalePrice = sale,
            IsActive = true, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now,
        };
        db.Products.Add(p);
        await db.SaveChangesAsync();
        return p;
    }

    private async Task<int> AddCustomerAsync(string name, string? phone = "0912345670", decimal balance = 0m)
    {
        using var db = NewContext();
        var c = new Customer { Name = name, Phone = phone, Balance = balance, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        db.Customers.Add(c);
        await db.SaveChangesAsync();
        return c.Id;
    }

    private async Task<double> StockOfAsync(int productId)
    {
        using var db = NewContext();
        return await db.Products.Where(p => p.Id == productId).Select(p => p.Quantity).SingleAsync();
    }

    private async Task<decimal> BalanceOfAsync(int customerId)
    {
        using var db = NewContext();
        return await db.Customers.Where(c => c.Id == customerId).Select(c => c.Balance).SingleAsync();
    }

    // The cashier adds a product to the shortages list and sets how many boxes to order;
    // adding it again while it is still open is refused, so the list holds it once.
    [Fact]
    public async Task Cashier_shortage_is_listed_once_with_its_reorder_boxes()
    {
        var tea = await AddProductAsync("100", "شاي", 2, 4m, 6m);
        using (var db = NewContext())
        {
            var shortages = new ShortageService(db);
            Assert.True(await shortages.AddAsync(tea.Id, "للطلب"));
            Assert.True(await shortages.SetReorderBoxesAsync(tea.Id, 3));
            Assert.False(await shortages.AddAsync(tea.Id));
        }

        using (var db = NewContext())
        {
            var row = Assert.Single(await new ShortageService(db).GetActiveShortagesAsync());
            Assert.Equal(tea.Id, row.ProductId);
            Assert.Equal("للطلب", row.Note);
            Assert.Equal(3, row.Product.ReorderBoxes);
        }
    }

    // Rule: the next change is the odometer plus the interval in the odometer's unit.
    [Fact]
    public void Oil_change_next_odometer_converts_the_interval_to_the_odometer_unit()
    {
        var form = new OilChangeFormViewModel { CurrentOdometer = "50000", OilChangeInterval = "5000" };
        Assert.Equal("55000", form.NextChangeOdometerDisplay);
        form.IsIntervalMiles = true;
        Assert.Equal("58047", form.NextChangeOdometerDisplay);
        form.OilChangeInterval = "";
        Assert.Equal("", form.NextChangeOdometerDisplay);

        // The last record was kept in miles: its interval is taken in miles, not converted again.
        var last = new OilChangeFormViewModel();
        last.SetLastChange(new OilChangeRecord { DistanceUnit = "mi", CurrentOdometer = 30000, OilChangeInterval = 3000 });
        last.CurrentOdometer = "33000";
        Assert.Equal("36000", last.NextChangeOdometerDisplay);
    }

    // A line as the sales screen builds it: the product's barcode, no ProductId.
    private static SaleItem Line(Product p, double quantity, decimal price, int units = 1) => new()
    {
        ProductBarcode = p.Barcode, ProductName = p.Name, Quantity = quantity, Price = price,
        PurchasePrice = p.PurchasePrice, PackagingUnits = units, CreatedAt = DateTime.Now,
    };

    private async Task<SaleResult> SellAsync(IEnumerable<SaleItem> items, string method, int? customerId = null,
        decimal discount = 0m, decimal cash = 0m, decimal credit = 0m, OilChangeInvoicePayload? oil = null)
    {
        using var db = NewContext();
        var sales = new SalesService(db, new ProductService(db));
        return await sales.CreateSaleAsync(items, method, customerId, null, null, discount, cash, credit, 0m, oil, null, false);
    }

    // A cash sale of two boxes of 12 and three pieces takes 27 pieces off the stock and
    // saves the invoice with its lines and total.
    [Fact]
    public async Task Cash_sale_takes_the_pieces_sold_off_the_stock()
    {
        var tea = await AddProductAsync("200", "شاي", 50, 1m, 1.5m);

        var result = await SellAsync(new[] { Line(tea, 2, 15m, units: 12), Line(tea, 3, 1.5m) }, "نقدي", cash: 34.5m);

        Assert.True(result.Success, result.Message);
        Assert.Equal(23, await StockOfAsync(tea.Id));
        using var db = NewContext();
        var sale = await db.Sales.Include(s => s.Items).SingleAsync();
        Assert.Equal(34.5m, sale.TotalAmount);
        Assert.Equal(2, sale.Items.Count);
        Assert.Empty(db.CustomerTransactions);
    }

    // The cost of sales counts every piece sold: two boxes of 12 and three pieces at 1 each
    // cost 27, the same pieces the sale took off the stock.
    [Fact]
    public async Task Cost_of_sales_counts_the_pieces_of_each_box_sold()
    {
        var tea = await AddProductAsync("210", "شاي", 50, 1m, 1.5m);
        var result = await SellAsync(new[] { Line(tea, 2, 15m, units: 12), Line(tea, 3, 1.5m) }, "نقدي", cash: 34.5m);
        Assert.True(result.Success, result.Message);

        using var db = NewContext();
        var sales = new SalesService(db, new ProductService(db));
        Assert.Equal(27m, await sales.GetTotalCostOfSalesAsync(DateTime.Today, DateTime.Today));
    }

    // A sale asking for more pieces than the stock holds is refused and writes nothing.
    [Fact]
    public async Task Sale_beyond_the_stock_is_refused_without_a_trace()
    {
        var tea = await AddProductAsync("201", "شاي", 10, 1m, 1.5m);

        var result = await SellAsync(new[] { Line(tea, 1, 15m, units: 12) }, "نقدي", cash: 15m);

        Assert.False(result.Success);
        Assert.Equal(10, await StockOfAsync(tea.Id));
        using var db = NewContext();
        Assert.Empty(db.Sales);
    }

    // Split payment: of a 100 sale, 40 paid cash and 60 on credit, only the credit part
    // (less nothing: the discount is already out of the total paid) goes on the customer's ledger.
    [Fact]
    public async Task Split_sale_puts_only_its_credit_part_on_the_customer()
    {
        var rice = await AddProductAsync("300", "أرز", 20, 7m, 10m);
        var customer = await AddCustomerAsync("أبو علي", balance: 5m);

        var result = await SellAsync(new[] { Line(rice, 10, 10m) }, "متعدد", customer, cash: 40m, credit: 60m);

        Assert.True(result.Success, result.Message);
        Assert.Equal(65m, await BalanceOfAsync(customer));
        using var db = NewContext();
        var row = await db.CustomerTransactions.SingleAsync();
        Assert.Equal(60m, row.Amount);
        Assert.Equal(result.Sale!.Id, row.SaleId);
        Assert.Equal(result.Sale.InvoiceNumber, row.TransactionNumber);
    }

    // Credit sale: the whole net total (after the invoice discount) becomes the customer's debt.
    [Fact]
    public async Task Credit_sale_charges_the_net_total_to_the_customer()
    {
        var rice = await AddProductAsync("301", "أرز", 20, 7m, 10m);
        var customer = await AddCustomerAsync("أم حسن");

        var result = await SellAsync(new[] { Line(rice, 3, 10m) }, "آجل", customer, discount: 2m, credit: 28m);

        Assert.True(result.Success, result.Message);
        Assert.Equal(28m, await BalanceOfAsync(customer));
        Assert.Equal(17, await StockOfAsync(rice.Id));
    }

    // A prepaid card the cashier reserves (as CardsDialog does) is sold to the invoice; the
    // other card of the denomination stays available, and no goods stock moves.
    [Fact]
    public async Task Card_sale_sells_the_reserved_card_to_the_invoice()
    {
        long held, spare;
        int denominationId;
        using (var db = NewContext())
        {
            var company = new TelecomCompany { NameAr = "زين", NameEn = "Zain", CreatedAt = DateTime.Now };
            db.TelecomCompanies.Add(company);
            await db.SaveChangesAsync();
            var denomination = new CardDenomination { TelecomCompanyId = company.Id, Value = 5m, SalePrice = 5.25m, PurchasePrice = 4.9m };
            db.CardDenominations.Add(denomination);
            await db.SaveChangesAsync();
            var batch = new CardBatch { TelecomCompanyId = company.Id, CardDenominationId = denomination.Id, Name = "B1", TotalCards = 2 };
            db.CardBatches.Add(batch);
            await db.SaveChangesAsync();
            var a = new Card { BatchId = batch.Id, TelecomCompanyId = company.Id, CardDenominationId = denomination.Id, PIN = "1111", Status = CardStatus.Available };
            var b = new Card { BatchId = batch.Id, TelecomCompanyId = company.Id, CardDenominationId = denomination.Id, PIN = "2222", Status = CardStatus.Available };
            db.Cards.AddRange(a, b);
            await db.SaveChangesAsync();
            var reserved = await new CardService(db).ReserveCardAsync(denomination.Id, null);
            (held, spare, denominationId) = (reserved.CardId, b.Id, denomination.Id);
        }
        var line = new SaleItem
        {
            ProductId = null, CardId = held, CardDenominationId = denominationId, ProductBarcode = "CARD", ProductName = "زين 5",
            Quantity = 1, Price = 5.25m, PurchasePrice = 4.9m, PackagingUnits = 1, CreatedAt = DateTime.Now,
        };
        line.CardIdsList.Add(held);

        var result = await SellAsync(new[] { line }, "نقدي", cash: 5.25m);

        Assert.True(result.Success, result.Message);
        Assert.Equal("1111", Assert.Single(result.SoldCards).PIN);
        using var check = NewContext();
        var sold = await check.Cards.SingleAsync(c => c.Id == held);
        Assert.Equal(CardStatus.Sold, sold.Status);
        Assert.Equal(result.Sale!.Id, sold.SaleId);
        Assert.Equal(CardStatus.Available, (await check.Cards.SingleAsync(c => c.Id == spare)).Status);
    }

    // An oil change carried by a sale is stored linked to that sale and its customer.
    [Fact]
    public async Task Oil_change_on_a_sale_is_recorded_against_the_sale()
    {
        var oil = await AddProductAsync("400", "زيت 5W30", 10, 8m, 12m);
        var customer = await AddCustomerAsync("سائق");
        int vehicleId;
        using (var db = NewContext())
        {
            var car = new Vehicle { CustomerId = customer, Name = "كامري", IsActive = true, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Vehicles.Add(car);
            await db.SaveChangesAsync();
            vehicleId = car.Id;
        }

        var result = await SellAsync(new[] { Line(oil, 1, 12m) }, "نقدي", customer, cash: 12m, oil: new OilChangeInvoicePayload
        {
            CustomerId = customer, SelectedVehicleId = vehicleId, CurrentOdometer = 50000, OilChangeInterval = 5000,
            NextChangeOdometer = 55000, ChangedOilFilter = true,
        });

        Assert.True(result.Success, result.Message);
        using var check = NewContext();
        var record = await check.OilChangeRecords.SingleAsync();
        Assert.Equal(result.Sale!.Id, record.SaleId);
        Assert.Equal(customer, record.CustomerId);
        Assert.Equal(vehicleId, record.VehicleId);
        Assert.Equal(55000, record.NextChangeOdometer);
    }

    // A return of one box of 6 puts the six pieces back on the stock at the box's price,
    // and its credit part comes off the customer's debt.
    [Fact]
    public async Task Return_restocks_the_pieces_and_credits_the_customer()
    {
        var sugar = await AddProductAsync("500", "سكر", 10, 2m, 3m);
        var customer = await AddCustomerAsync("جار", balance: 50m);
        int boxId;
        using (var db = NewContext())
        {
            var box = new ProductPackaging { ProductId = sugar.Id, Name = "كرتونة", UnitsCount = 6, SalePrice = 17m };
            db.ProductPackagings.Add(box);
            await db.SaveChangesAsync();
            boxId = box.Id;
        }
        var items = new[]
        {
            new ReturnItem { ProductBarcode = "500", ProductName = "سكر", Quantity = 1, Price = 99m, PackagingId = boxId, PackagingUnits = 6 },
        };

        (bool ok, string message, Return? saved) result;
        using (var db = NewContext())
            result = await new ReturnService(db, new ProductService(db)).CreateReturnAsync(items, "آجل", customer, creditAmount: 17m);

        Assert.True(result.ok, result.message);
        Assert.Equal(16, await StockOfAsync(sugar.Id));
        Assert.Equal(33m, await BalanceOfAsync(customer));
        using var check = NewContext();
        var saved = await check.Returns.Include(r => r.Items).SingleAsync();
        Assert.Equal(17m, saved.TotalAmount);
        Assert.Equal(17m, Assert.Single(saved.Items).Price);
    }

    // A return naming a product the shop does not have is refused whole: no document, no
    // stock, no ledger row.
    [Fact]
    public async Task Return_of_an_unknown_product_writes_nothing()
    {
        var sugar = await AddProductAsync("501", "سكر", 10, 2m, 3m);
        var items = new[]
        {
            new ReturnItem { ProductBarcode = "501", ProductName = "سكر", Quantity = 1, Price = 3m, PackagingUnits = 1 },
            new ReturnItem { ProductBarcode = "no-such", ProductName = "?", Quantity = 1, Price = 3m, PackagingUnits = 1 },
        };

        (bool ok, string message, Return? saved) result;
        using (var db = NewContext())
            result = await new ReturnService(db, new ProductService(db)).CreateReturnAsync(items, "نقدي", cashAmount: 6m);

        Assert.False(result.ok);
        Assert.Equal(10, await StockOfAsync(sugar.Id));
        using var check = NewContext();
        Assert.Empty(check.Returns);
    }

    // On an older database whose ReturnItems lack the packaging columns, the sold-products
    // list of returns adds the columns first, as the other return reads do, and lists the line.
    [Fact]
    public async Task Return_lines_list_reads_an_older_database_without_packaging_columns()
    {
        var sugar = await AddProductAsync("502", "سكر", 10, 2m, 3m);
        using (var db = NewContext())
        {
            var ret = new Return { ReturnNumber = "R-1", ReturnDate = DateTime.Now, PaymentMethod = "نقدي", TotalAmount = 3m, CashAmount = 3m };
            db.Returns.Add(ret);
            await db.SaveChangesAsync();
            foreach (var column in new[] { "PackagingId", "PackagingName", "PackagingUnits" })
                await db.Database.ExecuteSqlRawAsync("ALTER TABLE ReturnItems DROP COLUMN " + column);
            await db.Database.ExecuteSqlRawAsync(
                "INSERT INTO ReturnItems (ReturnId, ProductId, ProductBarcode, ProductName, Quantity, Price, PurchasePrice, CreatedAt, DiscountShare) VALUES ({0}, {1}, '502', 'سكر', 1, 3, 2, {2}, 0)",
                ret.Id, sugar.Id, DateTime.Now);
        }
        // The column check runs once per process; this database is the first it meets.
        typeof(ReturnService).GetField("_packagingColumnsChecked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);

        using (var db = NewContext())
        {
            var line = Assert.Single(await new ReturnService(db, new ProductService(db)).GetReturnItemsDisplayModelsAsync(null, null, null));
            Assert.Equal("سكر", line.ProductName);
        }
    }

    // The sales header total counts the day's sales less returns; a deleted sale leaves the
    // total and is listed among the day's deleted rows.
    [Fact]
    public async Task Invoice_history_total_drops_a_deleted_sale_and_lists_it_as_deleted()
    {
        var tea = await AddProductAsync("600", "شاي", 100, 1m, 2m);
        var first = await SellAsync(new[] { Line(tea, 10, 2m) }, "نقدي", cash: 20m);
        var second = await SellAsync(new[] { Line(tea, 5, 2m) }, "نقدي", cash: 10m);
        using (var db = NewContext())
            await new ReturnService(db, new ProductService(db)).CreateReturnAsync(
                new[] { new ReturnItem { ProductBarcode = "600", ProductName = "شاي", Quantity = 2, PackagingUnits = 1 } }, "نقدي", cashAmount: 4m);
        var totals = new InvoiceTotalsService(new DataServicesTests.Factory(_options));
        var today = DateTime.Today;
        Assert.Equal(26m, await totals.GetSalesNetTotalAsync(today, today, null));

        using (var db = NewContext())
        {
            var deleter = new DocumentDeleteService(db);
            var target = new DeleteTarget(DeleteTargetKind.Sale, second.Sale!.Id);
            var preview = await deleter.PreviewAsync(target);
            Assert.True(preview.Success, preview.Message);
            var done = await deleter.DeleteAsync(target, preview.Plan!.Signature);
            Assert.True(done.Success, done.Message);
        }

        Assert.Equal(16m, await totals.GetSalesNetTotalAsync(today, today, null));
        Assert.Equal(92, await StockOfAsync(tea.Id));
        using var check = NewContext();
        var gone = Assert.Single(await new DocumentDeleteService(check).GetDeletedInRangeAsync(today, today));
        Assert.Equal(second.Sale.InvoiceNumber, gone.Number);
        Assert.NotEqual(first.Sale!.InvoiceNumber, gone.Number);
    }

    // A new customer starts at a zero balance and its name must be free; a bulk delete
    // removes the customer with nothing owed and skips the one with a credit sale.
    [Fact]
    public async Task Customers_are_added_once_by_name_and_deleted_only_when_clear()
    {
        var rice = await AddProductAsync("900", "أرز", 20, 7m, 10m);
        var clear = new Customer { Name = "جديد", Phone = "0912345671", Balance = 500m };
        using (var db = NewContext())
        {
            var customers = new CustomerService(db);
            var added = await customers.AddCustomerAsync(clear);
            Assert.True(added.Success, added.Message);
            Assert.False((await customers.AddCustomerAsync(new Customer { Name = "جديد", Phone = "0912345672" })).Success);
        }
        Assert.Equal(0m, await BalanceOfAsync(clear.Id));
        var owing = await AddCustomerAsync("مدين");
        await SellAsync(new[] { Line(rice, 1, 10m) }, "آجل", owing, credit: 10m);

        using (var db = NewContext())
            Assert.Equal((1, 1), await new CustomerService(db).DeleteCustomersAsync(new[] { clear.Id, owing }));

        using var check = NewContext();
        Assert.Equal(new[] { owing }, await check.Customers.Select(c => c.Id).ToListAsync());
    }

    // The selected customer's ledger lists the credit sale and the payment, each with its
    // document number and amount.
    [Fact]
    public async Task Customer_ledger_lists_the_credit_sale_and_the_payment()
    {
        var rice = await AddProductAsync("901", "أرز", 20, 7m, 10m);
        var customer = await AddCustomerAsync("صاحب دفتر");
        var sale = await SellAsync(new[] { Line(rice, 4, 10m) }, "آجل", customer, credit: 40m);
        using (var db = NewContext())
            await new CustomerService(db).AddPaymentAsync(customer, 15m, "دفعة");

        using var check = NewContext();
        var rows = await new CustomerService(check).GetCustomerTransactionsAsync(customer);
        Assert.Equal(2, rows.Count);
        var credit = Assert.Single(rows, r => r.SaleId == sale.Sale!.Id);
        Assert.Equal(40m, credit.Amount);
        Assert.Equal(sale.Sale.InvoiceNumber, credit.TransactionNumber);
        Assert.Equal(15m, Assert.Single(rows, r => r.SaleId == null).Amount);
    }

    // An old debt raises the balance; a split payment (cash + a service) lowers it once by
    // its amount and writes a row for each part; parts that do not add up are refused.
    [Fact]
    public async Task Old_debt_and_split_payment_move_the_balance()
    {
        var customer = await AddCustomerAsync("زبون قديم");
        int serviceId;
        using (var db = NewContext())
        {
            var service = new Service { Name = "زين كاش", CreatedAt = DateTime.Now };
            db.Services.Add(service);
            await db.SaveChangesAsync();
            serviceId = service.Id;
        }

        using (var db = NewContext())
        {
            var customers = new CustomerService(db);
            var debt = await customers.AddOldDebtAsync(customer, 100m, "رصيد سابق");
            Assert.True(debt.Success, debt.Message);
            var wrong = await customers.AddPaymentAsync(customer, 70m, "", "متعدد", serviceId, cashAmount: 40m, serviceAmount: 20m);
            Assert.False(wrong.Success);
            var paid = await customers.AddPaymentAsync(customer, 70m, "", "متعدد", serviceId, cashAmount: 40m, serviceAmount: 30m);
            Assert.True(paid.Success, paid.Message);
        }

        Assert.Equal(30m, await BalanceOfAsync(customer));
        using var check = NewContext();
        Assert.Equal(3, await check.CustomerTransactions.CountAsync(t => t.CustomerId == customer));
    }

    // The statement's balances are worked back from the current balance and the ledger:
    // the opening balance before the period, its debts and payments, and the closing balance.
    [Fact]
    public async Task Statement_balances_follow_the_ledger()
    {
        var rice = await AddProductAsync("700", "أرز", 20, 7m, 10m);
        var customer = await AddCustomerAsync("صاحب كشف");
        using (var db = NewContext())
            await new CustomerService(db).AddOldDebtAsync(customer, 40m, "قديم");
        await SellAsync(new[] { Line(rice, 5, 10m) }, "آجل", customer, credit: 50m);
        using (var db = NewContext())
            await new CustomerService(db).AddPaymentAsync(customer, 30m, "");

        using var check = NewContext();
        var customers = new CustomerService(check);
        var (current, moves) = await customers.GetLedgerAsync(customer);
        Assert.Equal(60m, current);
        Assert.Equal(new[] { -30m, 40m, 50m }, moves.Select(m => m.Effect).OrderBy(e => e));
    }

    // The reminder goes to the customer as stored now (name, phone, current balance); a
    // customer deleted meanwhile gives no target.
    [Fact]
    public async Task Debt_reminder_targets_the_stored_customer_and_skips_a_deleted_one()
    {
        var rice = await AddProductAsync("800", "أرز", 20, 7m, 10m);
        var owing = await AddCustomerAsync("مدين", "0911234567");
        var gone = await AddCustomerAsync("راحل");
        await SellAsync(new[] { Line(rice, 2, 10m) }, "آجل", owing, credit: 20m);
        using (var db = NewContext())
            Assert.True((await new CustomerService(db).DeleteCustomerAsync(gone)).Success);

        using var check = NewContext();
        var customers = new CustomerService(check);
        var target = await CustomersScreenViewModel.ResolveReminderTargetAsync(customers, owing);
        Assert.Equal((owing, "مدين", "0911234567", 20m), target);
        Assert.Null(await CustomersScreenViewModel.ResolveReminderTargetAsync(customers, gone));
    }
}
