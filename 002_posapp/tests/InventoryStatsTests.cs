// Inventory and statistics: one test per job whose service runs without the screens (product card,
// stock list actions, transfer, damaged goods, expiry, shortages, categories, last-purchase filter,
// Excel import, stocktake, accountant's figures) and the rules they rest on. Services work on a
// temporary SQLite file whose schema comes from the program's own AppDbContext model; their reads of
// App go through the WPF stand-ins (DesktopStandIn.cs).
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Statistics;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.ProductImport;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public sealed class InventoryStatsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-inv-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public InventoryStatsTests()
    {
        _options = TestDatabase.In(_dir);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static Product NewProduct(string barcode, string name, double quantity, decimal purchase, decimal sale) => new()
    {
        Barcode = barcode, Name = name, Quantity = quantity, PurchasePrice = purchase, SalePrice = sale,
        IsActive = true, CreatedAt = DateTime.Now.AddDays(-60), UpdatedAt = DateTime.Now,
    };

    private async Task<int> AddAsync(Product product)
    {
        using var db = new AppDbContext(_options);
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return product.Id;
    }

    private async Task<int> OpenAuditAsync()
    {
        using var db = new AppDbContext(_options);
        var audit = new InventoryAudit { AuditName = "جرد", AuditDate = DateTime.Now, Status = "مفتوح", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        db.InventoryAudits.Add(audit);
        await db.SaveChangesAsync();
        return audit.Id;
    }

    private double StockOf(int productId)
    {
        using var db = new AppDbContext(_options);
        return db.Products.AsNoTracking().Single(p => p.Id == productId).Quantity;
    }

    // The status column of the stock list. A proven seller at or under its minimum is a
    // shortage; with plenty on the shelf it is active.
    [Fact]
    public void Stock_status_of_a_proven_seller_turns_to_shortage_at_its_minimum()
    {
        var today = new DateTime(2026, 6, 15);
        var facts = new StatusFacts
        {
            ProfitYear = 500m, DailyProfit = 2, SaleDaysYear = 120, LastSale = today.AddDays(-1),
            MinimumQuantity = 4, CreatedAt = today.AddYears(-1), SalePrice = 6m, PurchasePrice = 4m,
            ProfitRecent = 40m, SaleDaysRecent = 5, ProfitAll = 900m, SaleDaysAll = 200,
            FirstSaleAll = today.AddYears(-1),
        };

        Assert.Equal(ProductStatusRule.StatusShortage, ProductStatusRule.Resolve(facts with { Quantity = 4 }, today));
        Assert.Equal(ProductStatusRule.StatusActive, ProductStatusRule.Resolve(facts with { Quantity = 50 }, today));
    }

    // A piece cost typed for a carton of 6 gives back the round carton price it came from,
    // not the piece times six.
    [Fact]
    public void Pack_cost_from_a_rounded_piece_cost_recovers_the_round_pack_price()
    {
        Assert.Equal(5m, PackCost.FromPiece(0.833m, 6));
        // A piece cost already past three decimals is an exported figure: multiplied, not rounded.
        Assert.Equal(4.938m, PackCost.FromPiece(1.2345m, 4));
        Assert.Equal(0.5m, PackCost.Piece(6m, 12));
    }

    // The damaged goods report lists each document of the period with its line count, its
    // units (packs counted in pieces) and the names of what was damaged.
    [Fact]
    public async Task Damaged_goods_report_counts_lines_and_units_of_the_period()
    {
        using (var db = new AppDbContext(_options))
        {
            var at = new DateTime(2026, 4, 10, 11, 0, 0);
            var dg = new DamagedGoods
            {
                DamageNumber = "DG-202604-00001", DamageDate = at, CreatedAt = at, UpdatedAt = at,
                Notes = "كسر", TotalAmount = 27m,
            };
            dg.Items.Add(new DamagedGoodsItem { ProductBarcode = "111", ProductName = "حليب", Quantity = 2, Price = 3m, PackagingUnits = 1, CreatedAt = at });
            dg.Items.Add(new DamagedGoodsItem { ProductBarcode = "222", ProductName = "عصير", Quantity = 1, Price = 21m, PackagingUnits = 6, CreatedAt = at });
            db.DamagedGoods.Add(dg);
            var outside = new DamagedGoods
            {
                DamageNumber = "DG-202603-00001", DamageDate = at.AddMonths(-1), CreatedAt = at, UpdatedAt = at,
            };
            db.DamagedGoods.Add(outside);
            await db.SaveChangesAsync();
        }

        using var ctx = new AppDbContext(_options);
        var rows = await new DamagedGoodsService(ctx).GetDisplayModelsAsync(new DateTime(2026, 4, 1), new DateTime(2026, 4, 30));

        var row = Assert.Single(rows);
        Assert.Equal("DG-202604-00001", row.DamageNumber);
        Assert.Equal(2, row.ItemsCount);
        Assert.Equal(8, row.TotalUnits);
        Assert.Equal(27m, row.TotalAmount);
        Assert.Contains("حليب", row.ProductNames);
        Assert.Equal(new[] { "111", "222" }, row.ItemBarcodes.OrderBy(b => b));
    }

    // The accountant's cards chain sales, cost, returns and expenses.
    [Fact]
    public void Accounting_cards_take_returns_net_of_their_cost_and_then_expenses()
    {
        var products = new[]
        {
            new ProductSalesStatistics { TotalCost = 300m },
            new ProductSalesStatistics { TotalCost = 100m },
        };
        var cards = StatisticsCardMath.Compute(1000m, products, 50m, 30m, 120m);

        Assert.Equal(400m, cards.TotalCost);
        Assert.Equal(600m, cards.SalesProfit);
        Assert.Equal(20m, cards.NetReturns);
        Assert.Equal(580m, cards.NetProfit);
        Assert.Equal(460m, cards.FinalNetProfit);
    }

    // A product added from the card gets its piece pack; a carton with its own barcode
    // and a second barcode are then found by their codes, and neither code can start another product.
    [Fact]
    public async Task Product_added_with_a_carton_and_a_second_barcode_is_found_by_every_code()
    {
        using var db = new AppDbContext(_options);
        var service = new ProductService(db);
        var added = await service.AddProductAsync(new Product { Barcode = "6281001", Name = "شاي", PurchasePrice = 1.5m, SalePrice = 2m, Quantity = 24 });
        Assert.True(added.Success, added.Message);
        var id = (await service.ResolveBarcodeAsync("6281001")).Product.Id;

        // The card's typed pack: the list starts with the piece at the product's price.
        var saved = await service.SaveProductPackagingsAsync(id, new List<ProductPackaging>
        {
            new() { Name = "قطعة", UnitsCount = 1, SalePrice = 2m, IsActive = true, ShowInPurchases = true },
            new() { Name = "كرتونة", UnitsCount = 12, SalePrice = 22m, Barcode = "6281002", IsActive = true, ShowInPurchases = true },
        }, 2m);
        Assert.True(saved.success, saved.message);
        Assert.Equal(new[] { (1, 2m), (12, 22m) }, (await service.GetProductPackagingsAsync(id)).Select(k => (k.UnitsCount, k.SalePrice)));
        var variant = await service.AddVariantToGroupAsync(id, "6281003", "كبير");
        Assert.True(variant.Success, variant.Message);

        var carton = await service.ResolveBarcodeAsync("6281002");
        Assert.True(carton.IsPackaging);
        Assert.Equal((id, 12), (carton.Product.Id, carton.Packaging.UnitsCount));
        Assert.Equal(id, (await service.ResolveBarcodeAsync("6281003")).Product.Id);
        // Each sale scan of the variant adds one to its sold count, and a return scan takes one off.
        var (_, scanned) = await service.GetProductByVariantBarcodeAsync("6281003");
        foreach (var step in new[] { 1, 1, -1 }) await service.UpdateVariantSoldQuantityAsync(scanned.Id, step);
        Assert.Equal(1, (await db.ProductVariants.AsNoTracking().SingleAsync(v => v.Id == scanned.Id)).SoldQuantity);
        Assert.False((await service.AddProductAsync(new Product { Barcode = "6281002", Name = "آخر", PurchasePrice = 1m, SalePrice = 2m })).Success);
        Assert.False((await service.AddProductAsync(new Product { Barcode = "6281003", Name = "آخر", PurchasePrice = 1m, SalePrice = 2m })).Success);
    }

    // Deleting a product from the list frees its barcode; the card, adding that barcode
    // again, finds the deleted product by it and may add a new one under it.
    [Fact]
    public async Task Deleted_product_frees_its_barcode_and_is_found_by_it_for_the_card()
    {
        var id = await AddAsync(NewProduct("1700", "زبدة", 5, 1m, 2m));
        using var ctx = new AppDbContext(_options);
        var service = new ProductService(ctx);
        Assert.True((await service.DeleteProductAsync(id)).success);

        Assert.Null(await service.GetProductByBarcodeAsync("1700"));
        Assert.Equal(id, (await service.GetDeletedProductByOriginalBarcodeAsync("1700"))?.Id);
        var again = await service.AddProductAsync(new Product { Barcode = "1700", Name = "زبدة", PurchasePrice = 1m, SalePrice = 2m });
        Assert.True(again.Success, again.Message);
    }

    // Stock adjust: the count typed on the card is refused when the stock moved since the
    // card opened, and written once the user confirms; the untouched fields stay.
    [Fact]
    public async Task Stock_typed_on_the_card_after_a_sale_moved_it_asks_first_and_is_written_when_forced()
    {
        var id = await AddAsync(NewProduct("700", "قهوة", 24, 10m, 14m));
        using var db = new AppDbContext(_options);
        var service = new ProductService(db);
        var seen = await db.Products.AsNoTracking().SingleAsync(p => p.Id == id);
        using (var other = new AppDbContext(_options))
        {
            other.Products.Single(p => p.Id == id).Quantity = 20;   // a sale elsewhere
            await other.SaveChangesAsync();
        }

        ProductEdit Edit(ProductField force) => new()
        {
            ProductId = id, Seen = seen, Force = force,
            Fields = ProductField.Quantity | ProductField.Name,
            Values = new Product { Quantity = 30, Name = "قهوة تركية" },
        };
        var asked = await service.UpdateProductFieldsAsync(Edit(ProductField.None));
        Assert.False(asked.Success);
        Assert.Equal(ProductField.Quantity, Assert.Single(asked.Conflicts).Field);
        Assert.Equal(20, StockOf(id));

        var forced = await service.UpdateProductFieldsAsync(Edit(ProductField.Quantity));
        Assert.True(forced.Success, forced.Message);
        using var read = new AppDbContext(_options);
        var p = read.Products.AsNoTracking().Single(x => x.Id == id);
        Assert.Equal((30d, "قهوة تركية", 14m), (p.Quantity, p.Name, p.SalePrice));
    }

    // The row actions on a selection: a new profit margin prices what has a cost and counts
    // what it skipped, and the chosen products move to a category together.
    [Fact]
    public async Task Selected_products_take_a_profit_margin_and_a_category_together()
    {
        var priced = await AddAsync(NewProduct("1500", "معكرونة", 5, 4m, 4.5m));
        var free = await AddAsync(NewProduct("1501", "هدية", 5, 0m, 3m));
        int category;
        using (var db = new AppDbContext(_options))
        {
            var c = new Category { Name = "بقالة", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.Categories.Add(c);
            await db.SaveChangesAsync();
            category = c.Id;
        }

        using var ctx = new AppDbContext(_options);
        var service = new ProductService(ctx);
        var result = await service.ApplyProfitMarginAsync(new[] { priced, free, 9999 }, 25, lockMargin: false);
        Assert.Equal((1, 1, 1, 0), (result.Updated, result.SkippedNoCost, result.Missing, result.Failed));
        var (moved, _) = await service.SetCategoryAsync(new[] { priced, free }, category);
        Assert.Equal(2, moved);

        using var read = new AppDbContext(_options);
        var rows = read.Products.AsNoTracking().OrderBy(p => p.Id).Select(p => new { p.SalePrice, p.CategoryId }).ToList();
        Assert.Equal(new[] { (5m, (int?)category), (3m, (int?)category) }, rows.Select(r => (r.SalePrice, r.CategoryId)));
    }

    // Products put on the quick menu are listed by the place and colour given to them,
    // the unplaced ones after, and one taken off leaves the list.
    [Fact]
    public async Task Quick_menu_lists_its_products_by_their_place_with_their_colour()
    {
        var tea = await AddAsync(NewProduct("1600", "شاي", 5, 1m, 2m));
        var coffee = await AddAsync(NewProduct("1601", "قهوة", 5, 1m, 2m));
        var salt = await AddAsync(NewProduct("1602", "ملح", 5, 1m, 2m));
        using var ctx = new AppDbContext(_options);
        var service = new ProductService(ctx);
        foreach (var id in new[] { tea, coffee, salt })
            Assert.True((await service.UpdateProductQuickMenuStatusAsync(id, true)).success);
        Assert.True((await service.UpdateQuickMenuCustomizationAsync("1602", "#FF8800", 1)).success);
        Assert.True((await service.UpdateProductQuickMenuStatusAsync(coffee, false)).success);

        var quick = await service.GetQuickListAsync();
        Assert.Equal(new[] { "ملح", "شاي" }, quick.Select(p => p.Name));
        Assert.Equal("#FF8800", quick[0].QuickMenuColor);
    }

    // A transfer out takes its packs in pieces off the stock, a transfer in puts them back,
    // each numbered in its own series; a line whose product is gone saves nothing.
    [Fact]
    public async Task Branch_transfer_out_and_in_moves_stock_in_pieces_under_their_own_numbers()
    {
        var id = await AddAsync(NewProduct("800", "عصير", 20, 1m, 1.5m));
        StockTransferItem Line(double qty, int units) => new()
        {
            ProductId = id, ProductBarcode = "800", ProductName = "عصير", Quantity = qty, Price = 6m, SalePrice = 9m,
            PackagingUnits = units, PackagingName = units > 1 ? "علبة" : "قطعة",
        };

        using (var db = new AppDbContext(_options))
        {
            var result = await new StockTransferService(db).CreateTransferAsync(
                new StockTransfer { TransferType = StockTransferService.TypeOut, BranchName = "الفرع 2", Notes = "  " },
                new List<StockTransferItem> { Line(2, 6) });
            Assert.True(result.Success, result.Message);
            Assert.Equal($"TO-{DateTime.Now:yyyyMM}-00001", result.Document.TransferNumber);
            Assert.Equal(12m, result.Document.TotalAmount);
            Assert.Null(result.Document.Notes);
        }
        Assert.Equal(8, StockOf(id));

        using (var db = new AppDbContext(_options))
        {
            var result = await new StockTransferService(db).CreateTransferAsync(
                new StockTransfer { TransferType = StockTransferService.TypeIn, BranchName = "الفرع 2" },
                new List<StockTransferItem> { Line(3, 1) });
            Assert.Equal($"TI-{DateTime.Now:yyyyMM}-00001", result.Document.TransferNumber);
        }
        Assert.Equal(11, StockOf(id));

        using (var db = new AppDbContext(_options))
        {
            db.Products.Single(p => p.Id == id).IsActive = false;
            await db.SaveChangesAsync();
            var refused = await new StockTransferService(db).CreateTransferAsync(
                new StockTransfer { TransferType = StockTransferService.TypeOut, BranchName = "الفرع 2" },
                new List<StockTransferItem> { Line(1, 1) });
            Assert.False(refused.Success);
            Assert.Equal(0, refused.ProblemLine);
            Assert.Equal(2, db.StockTransfers.Count());
        }
    }

    // Recording damaged goods takes them off the stock (packs in pieces) under a damage number.
    [Fact]
    public async Task Damaged_goods_come_off_the_stock_in_pieces_under_a_damage_number()
    {
        var id = await AddAsync(NewProduct("900", "بيض", 60, 0.5m, 0.75m));
        using (var db = new AppDbContext(_options))
        {
            var result = await new DamagedGoodsService(db).CreateAsync(new DamagedGoods { Notes = " كسر " }, new List<DamagedGoodsItem>
            {
                new() { ProductId = id, ProductBarcode = "900", ProductName = "بيض", Quantity = 1, Price = 15m, PackagingUnits = 30 },
                new() { ProductId = id, ProductBarcode = "900", ProductName = "بيض", Quantity = 4, Price = 0.5m, PackagingUnits = 1 },
            });
            Assert.True(result.Success, result.Message);
            Assert.Equal($"DG-{DateTime.Now:yyyyMM}-00001", result.Document.DamageNumber);
            Assert.Equal(("كسر", 17m), (result.Document.Notes, result.Document.TotalAmount));
        }
        Assert.Equal(26, StockOf(id));
    }

    // The shop-wide expiry reminder reaches every product, and the near-expiry list then
    // holds what expires within it or has expired, nearest first.
    [Fact]
    public async Task Reminder_days_pushed_to_all_products_put_the_soon_and_the_expired_on_the_expiry_list()
    {
        Product Expiring(string barcode, int days)
        {
            var p = NewProduct(barcode, "صنف " + barcode, 5, 1m, 2m);
            var at = DateTime.Today.AddDays(days);
            (p.ExpiryYear, p.ExpiryMonth, p.ExpiryDay) = (at.Year, at.Month, at.Day);
            return p;
        }
        await AddAsync(Expiring("soon", 10));
        await AddAsync(Expiring("past", -3));
        await AddAsync(Expiring("far", 200));
        await AddAsync(NewProduct("none", "بلا تاريخ", 5, 1m, 2m));

        using (var db = new AppDbContext(_options))
        {
            var (affected, message) = await new ProductService(db).SetExpiryReminderDaysForAllAsync(30);
            Assert.True(affected == 4, message);
        }

        using var read = new AppDbContext(_options);
        var listed = read.Products.AsNoTracking().ToList().Where(p => p.IsNearExpiry)
            .OrderBy(p => p.DaysToExpiry).Select(p => p.Barcode);
        Assert.Equal(new[] { "past", "soon" }, listed);
    }

    // A product goes on and off the shortage list by toggling; a proven seller under its
    // minimum is offered for the list and registered once.
    [Fact]
    public async Task Shortage_toggle_and_below_minimum_registration()
    {
        var id = await AddAsync(NewProduct("1000", "حليب", 2, 3m, 4m));
        using var db = new AppDbContext(_options);
        var shortages = new ShortageService(db);

        Assert.True(await shortages.ToggleAsync(id, "طلب زبون"));
        Assert.Equal(new[] { id }, await shortages.GetActiveShortageProductIdsAsync());
        Assert.False(await shortages.ToggleAsync(id));
        Assert.Empty(await shortages.GetActiveShortageProductIdsAsync());

        // Registering the below-minimum products: the one at its minimum goes on, the one with
        // stock to spare and the one already listed do not.
        var low = NewProduct("1001", "خبز", 3, 1m, 1.5m);
        low.MinimumQuantity = 3;
        var plenty = NewProduct("1002", "أرز", 30, 1m, 1.5m);
        plenty.MinimumQuantity = 3;
        var lowId = await AddAsync(low);
        var plentyId = await AddAsync(plenty);
        await shortages.AddAsync(id);
        Assert.Equal(new[] { lowId }, await shortages.RegisterBelowMinimumAsync(new[] { lowId, plentyId, id, lowId }));
        Assert.Equal(new[] { id, lowId }, (await shortages.GetActiveShortageProductIdsAsync()).OrderBy(x => x));
    }

    // Categories are added trimmed and in order, a second of the same name is refused, a
    // rename and a new order are kept, deleting one takes its products with it, and a delete that a
    // product's history refuses leaves later saves working.
    [Fact]
    public async Task Categories_add_rename_order_and_delete_with_their_products()
    {
        using var db = new AppDbContext(_options);
        var categories = new CategoryService(db);
        Assert.True((await categories.AddCategoryAsync(" مشروبات ")).Success);
        Assert.True((await categories.AddCategoryAsync("ألبان")).Success);
        Assert.False((await categories.AddCategoryAsync("مشروبات")).Success);
        var all = await categories.GetAllCategoriesAsync();
        Assert.Equal(new[] { ("مشروبات", 1), ("ألبان", 2) }, all.Select(c => (c.Name, c.SortOrder)));
        int drinks = all[0].Id, dairy = all[1].Id;

        Assert.False((await categories.UpdateCategoryAsync(dairy, "مشروبات")).Success);
        Assert.True((await categories.UpdateCategoryAsync(dairy, "ألبان وأجبان")).Success);
        Assert.True((await categories.SaveCategoryOrderAsync(new[] { dairy, drinks })).Success);
        Assert.False((await categories.SaveCategoryOrderAsync(new[] { dairy })).Success);
        Assert.Equal(new[] { "ألبان وأجبان", "مشروبات" }, (await categories.GetAllCategoriesAsync()).Select(c => c.Name));

        var milk = NewProduct("1100", "حليب", 5, 1m, 2m);
        milk.CategoryId = dairy;
        await AddAsync(milk);
        Assert.Equal(1, await categories.GetProductsCountAsync(dairy));
        Assert.True((await categories.DeleteCategoryAsync(dairy)).Success);
        using var read = new AppDbContext(_options);
        Assert.False(read.Products.Any(p => p.Barcode == "1100"));
        Assert.Equal(new[] { "مشروبات" }, read.Categories.Select(c => c.Name));

        // A product with history blocks its category's delete; the refused delete leaves nothing
        // staged, so the next save on the same screen goes through.
        var tea = NewProduct("1101", "شاي", 5, 1m, 2m);
        tea.CategoryId = drinks;
        var teaId = await AddAsync(tea);
        read.ProductHistory.Add(new ProductHistory { ProductId = teaId, ProductBarcode = "1101", ProductName = "شاي", Action = "تعديل", CreatedAt = DateTime.Now });
        await read.SaveChangesAsync();
        Assert.False((await categories.DeleteCategoryAsync(drinks)).Success);
        Assert.True((await categories.AddCategoryAsync("منظفات")).Success);
        Assert.True(read.Products.Any(p => p.Id == teaId));
    }

    // The "last purchase" chip lists the purchase invoices newest first and shows the active
    // products of the ticked ones, in the order they were bought.
    [Fact]
    public async Task Last_purchase_filter_shows_the_active_products_of_the_ticked_invoices()
    {
        var tea = await AddAsync(NewProduct("1200", "شاي", 5, 1m, 2m));
        var sugar = await AddAsync(NewProduct("1201", "سكر", 5, 1m, 2m));
        var gone = NewProduct("1202", "قديم", 5, 1m, 2m);
        gone.IsActive = false;
        var goneId = await AddAsync(gone);
        int older, newer;
        using (var db = new AppDbContext(_options))
        {
            var s = new Supplier { Name = "مورد", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            var u = new User { Username = "buyer", Password = "x", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            db.AddRange(s, u);
            await db.SaveChangesAsync();
            Purchase Bill(string number, DateTime at, params int[] products) => new()
            {
                PurchaseNumber = number, SupplierId = s.Id, UserId = u.Id, PurchaseDate = at, CreatedAt = at, UpdatedAt = at,
                Items = products.Select(p => new PurchaseItem { ProductId = p, ProductBarcode = "x", ProductName = "x", Quantity = 1, CreatedAt = at }).ToList(),
            };
            var a = Bill("P-1", DateTime.Today.AddDays(-5), sugar);
            db.Purchases.Add(a);
            await db.SaveChangesAsync();
            var b = Bill("P-2", DateTime.Today.AddDays(-1), goneId, tea, sugar);
            db.Purchases.Add(b);
            await db.SaveChangesAsync();
            (older, newer) = (a.Id, b.Id);
        }

        using var ctx = new AppDbContext(_options);
        var products = new ProductService(ctx);
        var purchases = new PurchaseService(ctx, products);
        Assert.Equal(new[] { "P-2", "P-1" }, (await purchases.GetPurchaseListAsync()).Select(r => r.PurchaseNumber));
        var ids = await purchases.GetProductIdsInPurchasesAsync(new[] { newer, older, 0 });
        Assert.Equal(new[] { sugar, goneId, tea }, ids);
        Assert.Equal(new[] { tea, sugar }, (await products.GetActiveProductsByIdsAsync(ids)).Select(p => p.Id).OrderBy(i => i));
    }


    // Rows read from the filled template go into the stock with their category and carton;
    // a row whose barcode is already in stock is left out, and an add confirmed on an outdated
    // review is refused with the fresh plan.
    [Fact]
    public async Task Excel_import_adds_the_ready_rows_with_category_and_carton()
    {
        await AddAsync(NewProduct("6281007000011", "ماء", 5, 1m, 1.5m));
        using var wb = new XLWorkbook(new MemoryStream(ProductExcelFile.TemplateBytes(new[] { "ألبان" })));
        var ws = wb.Worksheet(ProductImportRules.ProductsSheetName);
        object[][] rows =
        {
            new object[] { "00123", "حليب كامل", 4.25, 5, 12, 24, "ألبان" },
            new object[] { "6281007000011", "ماء صغير", 1, 1.5, "", "", "" },
        };
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (rows[r][c] is not "") ws.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        var read = ProductExcelFile.Read(ms.ToArray());

        using var db = new AppDbContext(_options);
        var service = new ProductService(db);
        var stale = await service.ImportProductsAsync(read, "products.xlsx", new[] { 2, 3 });
        Assert.False(stale.Success);
        Assert.Equal(new[] { 2 }, stale.ChangedPlan.ReadyLines);

        var result = await service.ImportProductsAsync(read, "products.xlsx", stale.ChangedPlan.ReadyLines);
        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "ألبان" }, result.CreatedCategories);
        using var check = new AppDbContext(_options);
        var milk = check.Products.AsNoTracking().Include(p => p.Category).Single(p => p.Barcode == "00123");
        Assert.Equal(("حليب كامل", 24d, "ألبان"), (milk.Name, milk.Quantity, milk.Category.Name));
        Assert.Equal(new[] { (1, 5m), (12, 60m) },
            check.ProductPackagings.Where(k => k.ProductId == milk.Id).OrderBy(k => k.UnitsCount).AsEnumerable().Select(k => (k.UnitsCount, k.SalePrice)));
    }

    // A count saved from the desktop sets the stock at once; a second count of the same
    // product asks before replacing, and "add" puts the new pieces on top of the first count.
    [Fact]
    public async Task Stocktake_count_sets_the_stock_asks_before_replacing_and_adds_on_request()
    {
        var id = await AddAsync(NewProduct("1300", "زيت", 10, 5m, 7m));
        var auditId = await OpenAuditAsync();

        using var ctx = new AppDbContext(_options);
        var audits = new InventoryAuditService(ctx);
        var first = await audits.SaveCountAsync(auditId, id, 7, null);
        Assert.True(first.Success, first.Message);
        Assert.Equal(7, StockOf(id));

        var again = await audits.SaveCountAsync(auditId, id, 3, null);
        Assert.False(again.Success);
        Assert.True(again.NeedsConfirm);
        Assert.Equal(7, again.OtherQuantity);

        var added = await audits.SaveCountAsync(auditId, id, 3, null, replace: true, seenQuantity: 7, seenName: again.CountedByName, addToExisting: true);
        Assert.True(added.Success, added.Message);
        Assert.Equal((10d, 10d), (added.StoredQuantity, StockOf(id)));
    }

    // Plus on the count card steps from a count typed with the Arabic decimal separator,
    // which saving reads the same way.
    [Fact]
    public void Stocktake_card_steps_a_count_typed_with_the_arabic_decimal_separator()
    {
        var card = new pos_app.Screens.Inventory.Dialogs.ViewModels.StocktakeCountCardViewModel(null) { QuantityText = "2٫5" };
        card.PlusCommand.Execute(null);
        Assert.Equal("3.5", card.QuantityText);
    }

    // What the stocktake did not count is listed as remaining, and "zero the rest" counts
    // it as nothing, so its stock goes to zero and it leaves the list.
    [Fact]
    public async Task Stocktake_remaining_products_are_listed_and_zeroed()
    {
        var counted = await AddAsync(NewProduct("1800", "دقيق", 10, 2m, 3m));
        var missed = await AddAsync(NewProduct("1801", "نشا", 4, 2m, 3m));
        var auditId = await OpenAuditAsync();

        using var ctx = new AppDbContext(_options);
        var audits = new InventoryAuditService(ctx);
        Assert.True((await audits.SaveCountAsync(auditId, counted, 9, null)).Success);
        var remaining = await audits.GetRemainingProductsAsync(auditId);
        Assert.Equal(new[] { (missed, 4d) }, remaining.Select(r => (r.ProductId, r.Quantity)));

        var zeroed = await audits.ZeroProductsAsync(auditId, remaining.Select(r => r.ProductId).ToList());
        Assert.Equal(new[] { missed }, zeroed.ZeroedIds);
        Assert.Equal((9d, 0d), (StockOf(counted), StockOf(missed)));
        Assert.Empty(await audits.GetRemainingProductsAsync(auditId));
    }

    // The product table of the accountant's screen counts packs in pieces, prices sales at
    // the pack price and cost at the piece cost, and takes each line's discount share once.
    [Fact]
    public async Task Product_sales_figures_count_packs_in_pieces_and_the_discount_once()
    {
        var category = new Category { Name = "مشروبات", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        using (var db = new AppDbContext(_options))
        {
            db.Categories.Add(category);
            await db.SaveChangesAsync();
        }
        var juice = NewProduct("1400", "عصير", 100, 1m, 1.5m);
        juice.CategoryId = category.Id;
        await AddAsync(juice);
        using (var db = new AppDbContext(_options))
        {
            var at = new DateTime(2026, 5, 3, 10, 0, 0);
            SaleItem Line(double qty, int units, decimal price, decimal share) => new()
            {
                ProductId = juice.Id, ProductBarcode = "1400", ProductName = "عصير", Quantity = qty, PackagingUnits = units,
                Price = price, PurchasePrice = 1m, DiscountShare = share, CreatedAt = at,
            };
            var lines = new List<SaleItem> { Line(2, 6, 8m, 1m), Line(3, 1, 1.5m, 0m) };
            db.Sales.Add(new Sale
            {
                InvoiceNumber = "S-1", SaleDate = at, CreatedAt = at, UpdatedAt = at, PaymentMethod = "نقدي",
                TotalAmount = 19.5m, CashAmount = 19.5m, Items = lines,
            });
            await db.SaveChangesAsync();
        }

        using var ctx = new AppDbContext(_options);
        var rows = await new SalesService(ctx, new ProductService(ctx)).GetProductSalesStatisticsAsync(new DateTime(2026, 5, 1), new DateTime(2026, 5, 31));

        var row = Assert.Single(rows);
        Assert.Equal(("1400", category.Id), (row.Barcode, row.CategoryId));
        Assert.Equal(15d, row.QuantitySold);
        Assert.Equal(20.5m, row.TotalSales);
        Assert.Equal(15m, row.TotalCost);
        Assert.Equal(1m, row.TotalDiscountShare);
        Assert.Equal(4.5m, row.TotalProfit);
        Assert.Equal((20.5m / 15, 1m), (row.SalePrice, row.PurchasePrice));
    }

    // The period chart averages complete days only and marks its best and worst bars.
    [Fact]
    public void Period_chart_averages_complete_days_and_marks_the_highest_and_lowest_bars()
    {
        var now = new DateTime(2026, 5, 4, 15, 0, 0);
        var cells = new List<SalesHourCell>
        {
            new(new DateTime(2026, 5, 1), 10, 100m, 2, 20m),
            new(new DateTime(2026, 5, 2), 11, 300m, 3, 60m),
            new(new DateTime(2026, 5, 3), 12, 200m, 2, 40m),
            new(new DateTime(2026, 5, 4), 9, 50m, 1, 10m),
        };

        var r = PeriodSalesMath.Build(cells, new DateTime(2026, 5, 1), new DateTime(2026, 5, 4), now, PeriodSalesViewKind.Period);

        Assert.True(r.HasData);
        Assert.Equal(650m, r.Total);
        Assert.True(r.TodayExcluded);
        Assert.Equal(200m, r.DayAverage);
        var byTone = r.Bars.Where(b => b.Tone is PeriodBarTone.Highest or PeriodBarTone.Lowest).ToList();
        Assert.Equal(300m, byTone.Single(b => b.Tone == PeriodBarTone.Highest).Value);
        Assert.Equal(100m, byTone.Single(b => b.Tone == PeriodBarTone.Lowest).Value);
    }
}
