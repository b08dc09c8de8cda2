/*
 * Collects one calendar day's sales, service, return, expense and customer-payment figures from
 * the database into a ReportData, then renders them as a short text message. CollectAsync opens
 * its own scope and context and runs separate no-tracking queries, all bounded by the same day
 * window. It sums the results in memory and derives gross and net profit last, because those
 * depend on every earlier total. Format only reads a ReportData and never touches the database,
 * and BuildForTodayAsync chains the two for today, adding a store name from company settings when
 * that lookup succeeds.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services;

// يبني تقرير يومي شامل (مبيعات + خدمات + مرتجعات + مصروفات + صافي ربح)
public static class DailyReportBuilder
{
    public class ReportData
    {
        public DateTime Date { get; set; }

        public decimal CashSales { get; set; }
        public decimal CreditSales { get; set; }
        public decimal ServiceSales { get; set; }
        /// <summary>
        /// Defaults to an empty array so Format can enumerate it on a day with no service sales.
        /// </summary>
        public (string Name, decimal Total)[] ServiceBreakdown { get; set; } = Array.Empty<(string, decimal)>();

        // المرتجعات: قيمة البيع المُعاد + تكلفتها (لاستخراج صافي الربح)
        public decimal Returns { get; set; }
        public decimal ReturnsCost { get; set; }

        // المصروفات اليومية العامة
        public decimal Expenses { get; set; }

        // السدادات من العملاء كإيصالات منفصلة (تابعة لهذا اليوم)
        public decimal CustomerPayments { get; set; }

        /// <summary>
        /// Summed from each sale's TotalAmount on its own rather than added up from the cash,
        /// credit and service totals.
        /// </summary>
        public decimal TotalRevenue { get; set; }

        // ── أعمدة الربحية (COGS) ─────────────────────────────────────────
        // تكلفة الشراء للأصناف المُباعة.
        public decimal Cogs { get; set; }

        // GrossProfit = TotalRevenue − Cogs
        public decimal GrossProfit { get; set; }

        // NetProfit = GrossProfit − (Returns − ReturnsCost) − Expenses
        public decimal NetProfit { get; set; }
    }

    public static async Task<ReportData> CollectAsync(DateTime date)
    {
        // The scope owns the context and disposes it when the method returns, so the context is
        // never handed to callers.
        using var scope = App.ServiceProvider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Any time of day in date selects the whole day: every query uses the half-open window
        // from midnight up to the next midnight, so a record stamped exactly at the next midnight
        // belongs to the following day.
        var dayStart = date.Date;
        var dayEnd = dayStart.AddDays(1);

        var data = new ReportData { Date = dayStart };

        // Only the needed columns are materialised, and all sums below run in memory over this
        // list, so an empty day gives zeros.
        var sales = await db.Sales.AsNoTracking()
            .Where(s => s.SaleDate >= dayStart && s.SaleDate < dayEnd)
            .Select(s => new
            {
                s.Id,
                s.TotalAmount,
                s.CashAmount,
                s.CreditAmount,
                s.ServiceAmount,
                s.PaymentMethod,
                s.ServiceId,
            })
            .ToListAsync().ConfigureAwait(false);

        // === إجماليات عامة ===
        data.CashSales = sales.Sum(s => s.CashAmount);
        data.CreditSales = sales.Sum(s => s.CreditAmount);
        data.ServiceSales = sales.Sum(s => s.ServiceAmount);
        data.TotalRevenue = sales.Sum(s => s.TotalAmount);

        // === تفصيل حسب الخدمة (لفواتير الخدمات فقط) ===
        var serviceSaleIds = sales
            .Where(s => s.ServiceAmount > 0 && s.ServiceId.HasValue)
            .Select(s => s.ServiceId!.Value)
            .Distinct()
            .ToList();

        // Skips the services query when no sale has both a positive service amount and a service
        // id.
        if (serviceSaleIds.Count > 0)
        {
            var services = await db.Services.AsNoTracking()
                .Where(svc => serviceSaleIds.Contains(svc.Id))
                .ToDictionaryAsync(svc => svc.Id, svc => svc.Name).ConfigureAwait(false);

            // Sales whose service id is not in the lookup are left out of the breakdown but still
            // count in ServiceSales. Grouping is by name, so services sharing a name merge. For
            // example, 30 and 20 under one name and 40 under another give two lines, 50 then 40,
            // ordered by total descending.
            data.ServiceBreakdown = sales
                .Where(s => s.ServiceAmount > 0 && s.ServiceId.HasValue && services.ContainsKey(s.ServiceId.Value))
                .GroupBy(s => services[s.ServiceId!.Value])
                .Select(g => (Name: g.Key, Total: g.Sum(x => x.ServiceAmount)))
                .OrderByDescending(x => x.Total)
                .ToArray();
        }

        // === COGS — تكلفة البضاعة المُباعة ===
        // نحسب التكلفة عبر سعر الشراء المحفوظ في SaleItem (snapshot عند البيع).
        var saleItems = await db.SaleItems.AsNoTracking()
            .Where(si => si.Sale.SaleDate >= dayStart && si.Sale.SaleDate < dayEnd)
            .Select(si => new { si.PurchasePrice, si.Quantity, si.PackagingUnits })
            .ToListAsync().ConfigureAwait(false);

        // Cost comes from the purchase price stored on each sale line, combined by LineCost with
        // quantity and packaging units. The filter goes through the Sale navigation, so it covers
        // the same day as the sales query.
        data.Cogs = saleItems.Sum(si =>
            pos_app.Shared.Helpers.SaleLineMath.LineCost(si.PurchasePrice, si.Quantity, si.PackagingUnits));

        // === المرتجعات (قيمة + تكلفة) ===
        // ReturnsCost: نجمّع تكلفة سطور ReturnItem من سعر الشراء والكمية ووحدات التغليف
        // (snapshot تكلفة وقت الإرجاع).
        var returnTotals = await db.Returns.AsNoTracking()
            .Where(r => r.ReturnDate >= dayStart && r.ReturnDate < dayEnd)
            .Select(r => r.TotalAmount)
            .ToListAsync().ConfigureAwait(false);
        // Selected by ReturnDate, not by the date of the original sale, so returning an earlier
        // sale lowers today's figures.
        data.Returns = returnTotals.Sum();

        var returnItems = await db.ReturnItems.AsNoTracking()
            .Where(ri => ri.Return.ReturnDate >= dayStart && ri.Return.ReturnDate < dayEnd)
            .Select(ri => new { ri.PurchasePrice, ri.Quantity, ri.PackagingUnits })
            .ToListAsync().ConfigureAwait(false);

        data.ReturnsCost = returnItems.Sum(ri =>
            pos_app.Shared.Helpers.SaleLineMath.LineCost(ri.PurchasePrice, ri.Quantity, ri.PackagingUnits));

        // === المصروفات العامة ===
        var expenses = await db.Expenses.AsNoTracking()
            .Where(e => e.ExpenseDate >= dayStart && e.ExpenseDate < dayEnd)
            .Select(e => e.Amount)
            .ToListAsync().ConfigureAwait(false);
        data.Expenses = expenses.Sum();

        // === السدادات من العملاء (إيصالات منفصلة) ===
        var payments = await db.CustomerTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= dayStart && t.TransactionDate < dayEnd
                && (t.TransactionType == "سداد" || t.TransactionType == "سداد نقدي"
                    || t.TransactionType == "سداد خدمات" || t.TransactionType == "سداد متعدد"))
            .Select(t => t.Amount)
            .ToListAsync().ConfigureAwait(false);
        // Only the four payment transaction types named in the filter are counted. Payments are
        // shown in the report but enter neither profit figure.
        data.CustomerPayments = payments.Sum();

        // === الربحية ===
        // GrossProfit = إيرادات المبيعات − تكلفتها (COGS).
        data.GrossProfit = data.TotalRevenue - data.Cogs;

        // NetProfit = الربح الإجمالي − صافي المرتجعات − المصروفات العامة.
        // صافي المرتجع = قيمته − تكلفته (نُخصم فقط الهامش الذي كان محسوباً في الإيراد).
        data.NetProfit = data.GrossProfit
            - (data.Returns - data.ReturnsCost)
            - data.Expenses;

        // Example: revenue 1000, COGS 600, returns 100 costing 70 and expenses 50 give a gross
        // profit of 400 and a net profit of 400 − 30 − 50 = 320.
        return data;
    }

    /// <summary>تنسيق التقرير كنص جاهز للإرسال عبر واتساب أو عرضه.</summary>
    public static string Format(ReportData r, string? storeName = null)
    {
        // Lines are joined with a bare '\n' rather than the platform newline.
        var sb = new StringBuilder();
        // A blank or missing store name falls back to the fixed system header. In that case the
        // closing signature below is skipped, so the system name is not printed twice.
        sb.Append(string.IsNullOrWhiteSpace(storeName) ? "🏪 منظومة المنارة" : $"🏪 {storeName}");
        sb.Append('\n').Append("━━━━━━━━━━━━━━");
        sb.Append('\n').Append("📊 التقرير اليومي");
        sb.Append('\n').Append($"📅 {r.Date:yyyy-MM-dd}");
        sb.Append('\n').Append("━━━━━━━━━━━━━━");

        // المبيعات
        sb.Append('\n').Append($"💵 المبيعات النقدية: {r.CashSales:N2} د.ل");
        sb.Append('\n').Append($"📝 المبيعات الآجلة: {r.CreditSales:N2} د.ل");
        // The service total and its breakdown appear only when ServiceSales is positive. Breakdown
        // lines keep the order CollectAsync produced.
        if (r.ServiceSales > 0)
        {
            sb.Append('\n').Append($"🛠\uFE0F المبيعات بالخدمات: {r.ServiceSales:N2} د.ل");
            foreach (var (name, total) in r.ServiceBreakdown)
                sb.Append('\n').Append($"   ▫ {name}: {total:N2} د.ل");
        }

        // التحصيلات / الخصومات
        if (r.CustomerPayments > 0 || r.Returns > 0 || r.Expenses > 0)
        {
            // The block appears only if at least one of payments, returns or expenses is positive,
            // and each line needs its own value to be positive, so zero or negative values are
            // never printed here.
            sb.Append('\n').Append("━━━━━━━━━━━━━━");
            if (r.CustomerPayments > 0) sb.Append('\n').Append($"✅ السدادات: {r.CustomerPayments:N2} د.ل");
            if (r.Returns > 0) sb.Append('\n').Append($"↩\uFE0F المرتجعات: {r.Returns:N2} د.ل");
            if (r.Expenses > 0) sb.Append('\n').Append($"💸 المصروفات: {r.Expenses:N2} د.ل");
        }

        // الإجماليات
        sb.Append('\n').Append("━━━━━━━━━━━━━━");
        sb.Append('\n').Append($"📈 إجمالي المبيعات: {r.TotalRevenue:N2} د.ل");
        // Always printed, even when the net profit is zero or negative.
        sb.Append('\n').Append($"💎 صافي الربح: {r.NetProfit:N2} د.ل");

        // توقيع
        if (!string.IsNullOrWhiteSpace(storeName))
        {
            sb.Append('\n').Append("━━━━━━━━━━━━━━");
            sb.Append('\n').Append("📱 منظومة المنارة");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses DateTime.Today, so the day is the machine's local date, unless another day is given
    /// (the scheduled report run after midnight reports the day before).
    /// </summary>
    public static async Task<string> BuildForTodayAsync(DateTime? day = null)
    {
        var data = await CollectAsync(day ?? DateTime.Today).ConfigureAwait(false);

        string? storeName = null;
        // Any failure while reading settings is swallowed, so the report is still produced with
        // the default header. Only the first settings row is read.
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var settings = await db.CompanySettings.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(false);
            storeName = settings?.CompanyName;
        }
        catch { /* best effort */ }

        return Format(data, storeName);
    }
}
