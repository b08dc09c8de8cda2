// Data services over EF Core on a temporary SQLite file, its schema made the way the program makes it
// (DatabaseUpgradeService). The services are the program's, constructed as DI would construct them.
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

/// <summary>
/// xUnit makes a new instance of this class for each test and calls Dispose after it, so each test
/// gets its own directory and database file and shares nothing with the others.
/// </summary>
public sealed class DataServicesTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits with no hyphens, so tests running in parallel never
    /// land on the same folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-data-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public DataServicesTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open, or a folder that is already
        // gone, does not fail the test. Any other exception still propagates.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Tests seed through one context and read through a fresh one, so what they assert comes from
    /// the file and not from the change tracker of the context that wrote it.
    /// </summary>
    private AppDbContext NewContext() => new(_options);

    /// <summary>
    /// InvoiceTotalsService takes a factory rather than a context. This one hands out a new context
    /// over the same options on each CreateDbContext call.
    /// </summary>
    internal sealed class Factory(DbContextOptions<AppDbContext> options) : IDbContextFactory<AppDbContext>
    {
        public AppDbContext CreateDbContext() => new(options);
    }

    /// <summary>
    /// Products start active, so queries that skip inactive products still see them unless a test
    /// clears IsActive.
    /// </summary>
    private static Product NewProduct(string barcode, string name, double quantity, decimal purchase, decimal sale) => new()
    {
        Barcode = barcode, Name = name, Quantity = quantity, PurchasePrice = purchase, SalePrice = sale,
        IsActive = true, CreatedAt = DateTime.Now.AddDays(-60), UpdatedAt = DateTime.Now,
    };

    /// <summary>
    /// Every test sale is paid in cash in full: both TotalAmount and CashAmount are the sum of the
    /// items' Total values.
    /// </summary>
    private static Sale NewSale(string number, DateTime at, params SaleItem[] items) => new()
    {
        InvoiceNumber = number, SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
        TotalAmount = items.Sum(i => i.Total), CashAmount = items.Sum(i => i.Total), Items = items.ToList(),
    };

    /// <summary>
    /// The line copies the product's Id and purchase price at call time. The product must already
    /// be saved, or ProductId would still be the unset key.
    /// </summary>
    private static SaleItem Line(Product p, double quantity, decimal price, decimal discountShare = 0m) => new()
    {
        ProductId = p.Id, ProductBarcode = p.Barcode, ProductName = p.Name, Quantity = quantity,
        Price = price, PurchasePrice = p.PurchasePrice, DiscountShare = discountShare, PackagingUnits = 1,
        CreatedAt = DateTime.Now,
    };

    [Fact]
    public async Task Sales_net_total_takes_returns_off_the_sales_in_the_range()
    {
        using (var db = NewContext())
        {
            var p = NewProduct("100", "شاي", 50, 4m, 6m);
            db.Products.Add(p);
            await db.SaveChangesAsync();
            db.Sales.Add(NewSale("S-1", new DateTime(2026, 3, 1, 10, 0, 0), Line(p, 10, 6m)));
            db.Sales.Add(NewSale("S-2", new DateTime(2026, 3, 2, 23, 30, 0), Line(p, 5, 6m)));
            // S-3 falls the day after the range. If it were counted, the result would be 84
            // instead of 78.
            db.Sales.Add(NewSale("S-3", new DateTime(2026, 3, 3, 9, 0, 0), Line(p, 1, 6m)));
            // The return is dated inside the range and has no items. Only its TotalAmount of 12 is
            // expected to come off the sales.
            db.Returns.Add(new Return
            {
                ReturnNumber = "R-1", ReturnDate = new DateTime(2026, 3, 2, 12, 0, 0), CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now, PaymentMethod = "نقدي", TotalAmount = 12m, CashAmount = 12m,
            });
            await db.SaveChangesAsync();
        }

        var totals = new InvoiceTotalsService(new Factory(_options));
        // 1 and 2 March (the whole second day): 60 + 30 in sales, 12 back.
        Assert.Equal(78m, await totals.GetSalesNetTotalAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 2, 8, 0, 0), null));
    }

    [Fact]
    public async Task Pulse_counts_profit_and_sale_days_per_product_and_ranks_the_steady_seller_first()
    {
        // The dates are relative to today so that every sale falls inside the 90-day window asked
        // for at 121.
        var today = DateTime.Today;
        int steadyId, onceId;
        using (var db = NewContext())
        {
            var steady = NewProduct("200", "سكر", 100, 2m, 3m);
            var once = NewProduct("300", "أرز", 100, 5m, 9m);
            db.Products.AddRange(steady, once);
            await db.SaveChangesAsync();
            // The Ids are read only after SaveChangesAsync, which is when the database assigns
            // them.
            steadyId = steady.Id;
            onceId = once.Id;
            // The steady seller sells 4 a day for 8 days (profit 1 each); the other once, 10 units.
            for (var d = 1; d <= 8; d++)
                db.Sales.Add(NewSale("S-" + d, today.AddDays(-d).AddHours(12), Line(steady, 4, 3m)));
            // A discount share of 0.5 is set on this line only. The steady seller's lines keep the
            // default of 0.
            db.Sales.Add(NewSale("S-9", today.AddDays(-3).AddHours(15), Line(once, 10, 9m, discountShare: 0.5m)));
            await db.SaveChangesAsync();
        }

        using var ctx = NewContext();
        var service = new ProductPulseService(ctx);
        var pulse = await service.GetPulseAsync(90);

        // The eight sales fall on eight different dates, so SaleDays is 8. Profit is (3 − 2) × 4 ×
        // 8 = 32, and units are 4 × 8 = 32.
        Assert.Equal(8, pulse[steadyId].SaleDays);
        Assert.Equal(32m, pulse[steadyId].Profit);
        Assert.Equal(32d, pulse[steadyId].Units);
        // (9 − 5 − 0.5) × 10
        Assert.Equal(35m, pulse[onceId].ProfitAll);
        Assert.Equal(1, pulse[onceId].SaleDays);

        // The ranks are worked out from the pulse just read. The steady seller is expected to rank
        // first, and the single-day product is expected not to appear at all.
        var ranks = await service.GetProfitRanksAsync(pulse);
        Assert.Equal(1, ranks[steadyId]);
        // One sale day is too few to be ranked.
        Assert.False(ranks.ContainsKey(onceId));
    }

    [Fact]
    public async Task Purchase_autosave_keeps_the_lines_worth_keeping_and_replaces_the_suppliers_previous_one()
    {
        int supplierId;
        using (var db = NewContext())
        {
            var supplier = new Supplier { Name = "مورد", IsActive = true, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Suppliers.Add(supplier);
            await db.SaveChangesAsync();
            supplierId = supplier.Id;
        }

        // This first autosave for the supplier exists only to be replaced by the next one.
        using (var db = NewContext())
            await new AiPurchaseDraftService(db).SaveAutoDraftAsync(supplierId, "أول",
                new List<AutoDraftLine> { new() { ProductName = "قديم", Quantity = 1, PackPrice = 1 } });

        int draftId;
        // The returned Id is kept so the test can check that the draft read back is this second
        // save and not the first.
        using (var db = NewContext())
            draftId = await new AiPurchaseDraftService(db).SaveAutoDraftAsync(supplierId, "ثانٍ", new List<AutoDraftLine>
            {
                new() { ProductName = "سكر", Quantity = 2, PackPrice = 10, PackagingUnits = 12 },
                new() { ProductName = "  ", Quantity = 5, PackPrice = 3 },   // neither linked nor named: dropped
                new() { ProductId = 7, ProductName = "أرز", Quantity = 1, PackPrice = 5 },
            });

        using var check = NewContext();
        var service = new AiPurchaseDraftService(check);
        var draft = await service.GetAutoDraftAsync(supplierId);
        Assert.NotNull(draft);
        Assert.Equal(draftId, draft!.Id);
        // Paper total is 2 × 10 + 1 × 5 = 25. The blank-named line adds nothing, and
        // PackagingUnits 12 does not multiply the sugar line.
        Assert.Equal(25m, draft.PaperTotal);
        var lines = await service.GetDraftLinesAsync(draftId);
        // The sugar and rice lines remain; the whitespace-only, unlinked line was dropped.
        Assert.Equal(2, lines.Count);
        // A line linked to a product comes back confirmed to it; a named line only as a suggestion.
        Assert.True(lines.Single(l => l.SuggestedProductId == 7).IsConfirmed);
        Assert.False(lines.Single(l => l.SuggestedProductId != 7).IsConfirmed);
        // Exactly one draft row is left for the supplier, so the second autosave replaced the
        // first instead of adding beside it.
        Assert.Single(check.AiPurchaseDrafts.Where(d => d.SupplierId == supplierId));
    }
    [Fact]
    public async Task Customer_ledger_gives_opening_and_closing_balances_of_a_period_from_the_current_balance()
    {
        int customerId;
        using (var db = NewContext())
        {
            // The stored Balance of 130 is the current balance. The ledger works backward from it
            // through the transactions.
            var c = new Customer { Name = "زبون", Balance = 130m, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Customers.Add(c);
            await db.SaveChangesAsync();
            customerId = c.Id;
            // This local helper only adds rows to the context; they are all written together by
            // the save at 195.
            void Tx(string number, string type, decimal amount, DateTime when) => db.CustomerTransactions.Add(new CustomerTransaction
            {
                TransactionNumber = number, CustomerId = c.Id, TransactionType = type, Amount = amount,
                TransactionDate = when, CreatedAt = when,
            });
            Tx("T-1", "دين قديم", 100m, new DateTime(2026, 2, 20));   // before the period
            Tx("T-2", "بيع آجل", 80m, new DateTime(2026, 3, 1, 9, 0, 0));
            Tx("T-3", "سداد نقدي", 30m, new DateTime(2026, 3, 31, 23, 0, 0)); // last day counts inside
            Tx("T-4", "بيع آجل", 50m, new DateTime(2026, 4, 2));     // after the period
            Tx("T-5", "ملاحظة", 999m, new DateTime(2026, 3, 5));      // no effect
            // This payment of 70 is dated after the period. Walking back from the current balance,
            // it is added back to reach the end of March.
            Tx("T-6", "سداد", 70m, new DateTime(2026, 4, 3));
            await db.SaveChangesAsync();
        }

        using var read = NewContext();
        var customer = await read.Customers.SingleAsync(x => x.Id == customerId);
        var moves = await read.CustomerTransactions.Where(t => t.CustomerId == customerId)
            .Select(t => new { t.TransactionDate, t.TransactionType, t.Amount }).ToListAsync();
        // Each stored move becomes a signed effect according to its type, so the balance walk
        // never reads the raw Amount of the note-type row.
        var ledger = moves.Select(m => new LedgerMove(m.TransactionDate, LedgerRules.CustomerEffect(m.TransactionType, m.Amount)));
        // The end date is midnight of 31 March, yet T-3 at 23:00 that day is counted inside. The
        // February debt changes neither balance, because both balances are derived from the
        // current balance and the later moves.
        var march = LedgerRules.PeriodBalances(customer.Balance, ledger, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        // 130 now; April added 50 and took 70 → 150 at the end of March; March added 80 and took 30 → 100 before it.
        Assert.Equal(new LedgerPeriodBalances(100m, 150m), march);
    }

    [Fact]
    public async Task Purchase_numbers_continue_the_months_highest_and_skip_one_already_taken()
    {
        using (var db = NewContext())
        {
            var s = new Supplier { Name = "مورد", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            // The purchases below set UserId, so a saved user row is created for them to point at.
            var u = new User { Username = "buyer", Password = "x", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Suppliers.Add(s);
            db.Users.Add(u);
            await db.SaveChangesAsync();
            // Only two of these numbers carry the March purchase prefix. The others are from
            // another month or another kind, or are entered by hand, and should not raise the
            // sequence.
            foreach (var n in new[] { "P-202603-00001", "P-202603-00007", "P-202602-00042", "PR-202603-00009", "يدوي-5" })
                db.Purchases.Add(new Purchase
                {
                    PurchaseNumber = n, SupplierId = s.Id, PurchaseDate = new DateTime(2026, 3, 1),
                    CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now, UserId = u.Id,
                });
            await db.SaveChangesAsync();
        }

        using var read = NewContext();
        var prefix = DocumentNumberRule.MonthPrefix(DocumentNumberRule.PurchaseKind, new DateTime(2026, 3, 18));
        var numbers = await read.Purchases.Select(p => p.PurchaseNumber).ToListAsync();
        // 00001 and 00007 match the prefix, so the highest is 7. February's 42 and the "PR-" 9 are
        // ignored.
        var highest = DocumentNumberRule.HighestSequence(prefix, numbers);
        Assert.Equal(7, highest);
        // 00008 is held by another machine's unsaved draft: the next free one is 00009.
        var next = DocumentNumberRule.NextFree(prefix, highest, n => n == "P-202603-00008" || numbers.Contains(n));
        Assert.Equal("P-202603-00009", next);
        Assert.True(DocumentNumberRule.IsSystemNumber(next, DocumentNumberRule.PurchaseKind));
        // "PR-202603-00009" starts with "P" but is not recognised as a system purchase number.
        Assert.False(DocumentNumberRule.IsSystemNumber("PR-202603-00009", DocumentNumberRule.PurchaseKind));
    }

    [Fact]
    public async Task Damage_numbers_follow_the_months_last_and_never_reuse_a_deleted_one()
    {
        // The prefix uses the current month, because GenerateDamageNumberAsync is expected to
        // number documents for the present date.
        var prefix = $"DG-{DateTime.Now:yyyyMM}-";
        using (var db = NewContext())
        {
            db.DamagedGoods.Add(new DamagedGoods { DamageNumber = prefix + "00003", DamageDate = DateTime.Now, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now });
            // This old 1990 number holds the larger sequence, 90, but it is in another month and
            // must not push the next number past 00004.
            db.DamagedGoods.Add(new DamagedGoods { DamageNumber = "DG-199001-00090", DamageDate = DateTime.Now, CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now });
            await db.SaveChangesAsync();
        }
        using (var db = NewContext())
            Assert.Equal(prefix + "00004", await new DamagedGoodsService(db).GenerateDamageNumberAsync());

        // A new context is used, so the archive row is read from the file by the next
        // GenerateDamageNumberAsync call.
        using (var db = NewContext())
        {
            // 00005 was deleted for good: it stays in the archive and is not handed out again.
            db.DeletedDocuments.Add(new DeletedDocument
            {
                DocumentType = "Damage", DocumentId = 5, DocumentNumber = prefix + "00005", DocumentDate = DateTime.Now,
                SnapshotJson = "{}", DeletionKey = "k-5", DeletedAt = DateTime.Now,
            });
            await db.SaveChangesAsync();
        }
        // With live 00003 and archived 00005, the expected next number is 00006. Archived numbers
        // count along with live ones.
        using (var db = NewContext())
            Assert.Equal(prefix + "00006", await new DamagedGoodsService(db).GenerateDamageNumberAsync());
    }
    [Fact]
    public void A_damaged_settings_file_is_read_from_its_copy_and_put_back_whole()
    {
        // The settings file sits in the test's own folder, so Dispose removes it with everything
        // else.
        var file = Path.Combine(_dir, "appsettings.json");
        File.WriteAllText(file, "{ \"Inventory\": { \"PriceRounding");   // cut off mid-write
        File.WriteAllText(file + ".bak", "{ \"Inventory\": { \"PriceRoundingValue\": 0.5 } }");
        // The override is static and shared across tests, so it is saved here and restored in
        // finally even when an assertion fails.
        var before = SettingsService.SettingsFilePathOverride;
        SettingsService.SettingsFilePathOverride = file;
        try
        {
            // The main file cannot be parsed, so the 0.5 must have come from the .bak copy.
            Assert.Equal(0.5m, SettingsService.LoadFromFile().Inventory.PriceRoundingValue);
            // The main file was replaced by the copy in one rename; no temporary file is left.
            Assert.Equal(File.ReadAllText(file + ".bak"), File.ReadAllText(file));
            Assert.False(File.Exists(file + ".tmp"));
        }
        finally { SettingsService.SettingsFilePathOverride = before; }
    }
    [Fact]
    public async Task Stock_by_barcode_reads_active_products_only()
    {
        using (var db = NewContext())
        {
            db.Products.Add(NewProduct("A1", "أرز", 12.5, 1m, 2m));
            var gone = NewProduct("B2", "سكر", 40, 1m, 2m);
            gone.IsActive = false;
            db.Products.Add(gone);
            await db.SaveChangesAsync();
        }
        using var read = NewContext();
        // A1 is active, B2 is inactive, C3 does not exist and " " is blank. Only A1 is expected
        // back, with its fractional quantity kept as a double.
        var stock = await new ProductService(read).GetStockByBarcodesAsync(new[] { "A1", "B2", "C3", " " });
        Assert.Equal(new Dictionary<string, double> { ["A1"] = 12.5 }, stock);
    }

    [Fact]
    public async Task A_pack_price_off_the_piece_proportion_makes_the_product_fixed_priced_and_a_missing_piece_pack_is_added()
    {
        int productId;
        using (var db = NewContext())
        {
            // A piece price of 2 makes the 12-unit box at 24 exactly in proportion at the start.
            var p = NewProduct("P1", "علبة", 100, 1m, 2m);
            db.Products.Add(p);
            await db.SaveChangesAsync();
            productId = p.Id;
            // Only the 12-unit box exists so far, with no one-unit pack.
            db.ProductPackagings.Add(new ProductPackaging { ProductId = p.Id, Name = "كرتونة", UnitsCount = 12, SalePrice = 24m });
            await db.SaveChangesAsync();
        }

        using (var db = NewContext())
        {
            // The piece pack does not exist yet: it is added with the new piece price; 12 × 2.5 ≠ 24.
            var (kind, fixedNow, piece) = await PackSaleWriter.ApplyAsync(db, productId, 1, 2.5m, DateTime.Now);
            await db.SaveChangesAsync();
            // The result reports the piece pack kind, that the product is now fixed-priced, and
            // the new piece price of 2.5.
            Assert.Equal(("Piece", true, 2.5m), (kind, fixedNow, piece));
        }
        using (var db = NewContext())
        {
            // The box back in proportion (12 × 2.5 = 30): no fixed price any more.
            var (kind, fixedNow, piece) = await PackSaleWriter.ApplyAsync(db, productId, 12, 30m, DateTime.Now);
            await db.SaveChangesAsync();
            Assert.Equal(("Box", false, 2.5m), (kind, fixedNow, piece));
            // A 6-unit sale at 14 is expected to throw. The check at 330 shows it left no 6-unit
            // pack behind.
            await Assert.ThrowsAsync<InvalidOperationException>(() => PackSaleWriter.ApplyAsync(db, productId, 6, 14m, DateTime.Now));
        }
        using var read = NewContext();
        var packs = await read.ProductPackagings.Where(x => x.ProductId == productId).OrderBy(x => x.UnitsCount)
            .Select(x => new { x.UnitsCount, x.SalePrice }).ToListAsync();
        // At the end there are two packs: the piece pack added at 2.5 and the box updated to 30.
        Assert.Equal(new[] { (1, 2.5m), (12, 30m) }, packs.Select(x => (x.UnitsCount, x.SalePrice)));
    }
}
