// Inventory and statistics: the rules the stock list, pack prices, the damaged goods report and the
// accountant's screen rest on, run without WPF. Services work on a temporary SQLite file whose
// schema comes from the program's own AppDbContext model.
using Microsoft.EntityFrameworkCore;
using pos_app.Data;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Statistics;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using Xunit;

namespace pos_app.Tests;

public sealed class InventoryStatsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pos-inv-" + Guid.NewGuid().ToString("N"));
    private readonly DbContextOptions<AppDbContext> _options;

    public InventoryStatsTests()
    {
        SQLitePCL.Batteries_V2.Init();
        Directory.CreateDirectory(_dir);
        _options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite("Data Source=" + Path.Combine(_dir, "pos.db") + ";Pooling=False")
            .Options;
        using var db = new SchemaContext(_options);
        db.Database.EnsureCreated();
    }

    /// <summary>The program's model, with SQL Server-only column types dropped so SQLite can create it.</summary>
    private sealed class SchemaContext(DbContextOptions<AppDbContext> options) : AppDbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
                if (property.GetColumnType()?.Contains("MAX", StringComparison.OrdinalIgnoreCase) == true)
                    property.SetColumnType(null);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    // J1: the status column of the stock list. A proven seller at or under its minimum is a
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

    // J5: a piece cost typed for a carton of 6 gives back the round carton price it came from,
    // not the piece times six.
    [Fact]
    public void Pack_cost_from_a_rounded_piece_cost_recovers_the_round_pack_price()
    {
        Assert.Equal(5m, PackCost.FromPiece(0.833m, 6));
        // A piece cost already past three decimals is an exported figure: multiplied, not rounded.
        Assert.Equal(4.938m, PackCost.FromPiece(1.2345m, 4));
        Assert.Equal(0.5m, PackCost.Piece(6m, 12));
    }

    // J12: the damaged goods report lists each document of the period with its line count, its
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

    // J16: the accountant's cards chain sales, cost, returns and expenses.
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

#if PERIOD_CHART
    // J16: the period chart averages complete days only and marks its best and worst bars.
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
#endif
}
