/*
 * Derives the statistics page's summary cards from period totals: the caller supplies sales,
 * returns, returns cost and expenses, total cost is summed from the grouped sales rows, and
 * Compute chains four subtractions that each feed the next.
 */
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Screens.Statistics;

/// <summary>
/// بطاقات ملخّص صفحة الإحصائيات، محسوبة من بيانات فترة التقرير.
/// كل البطاقات تعبّر عن الفترة المعروضة في البطاقة المستقلة (من/إلى).
/// </summary>
public readonly record struct StatisticsCards(
    decimal TotalSales,
    decimal TotalCost,
    decimal SalesProfit,
    decimal TotalReturns,
    decimal TotalReturnsCost,
    decimal NetReturns,
    decimal NetProfit,
    decimal TotalExpenses,
    decimal FinalNetProfit);

/// <summary>
/// حساب صافٍ (بلا WPF) لبطاقات الإحصائيات من إجماليات التقرير.
/// معادلات الصندوق:
///   ربح المبيعات = مجموع المبيعات − التكلفة
///   صافي المرتجع = المرتجعات − تكلفة المرتجعات
///   الصافي = ربح المبيعات − صافي المرتجع
///   الربح النهائي = الصافي − المصروفات
/// </summary>
public static class StatisticsCardMath
{
    /// <param name="totalSales">مجموع المبيعات (إجمالي فواتير المبيعات في الفترة).</param>
    /// <param name="products">صفوف حركات المبيع المُجمَّعة في نفس الفترة.</param>
    /// <param name="totalReturns">إجمالي المرتجعات.</param>
    /// <param name="totalReturnsCost">إجمالي تكلفة المرتجعات.</param>
    /// <param name="totalExpenses">إجمالي المصروفات.</param>
    public static StatisticsCards Compute(
        decimal totalSales,
        IEnumerable<ProductSalesStatistics> products,
        decimal totalReturns,
        decimal totalReturnsCost,
        decimal totalExpenses)
    {
        // التكلفة من حركات المبيع المُجمَّعة للفترة (تكلفة الوحدات المباعة فقط).
        decimal totalCost = products.Sum(p => p.TotalCost);
        decimal salesProfit = totalSales - totalCost;
        decimal netReturns = totalReturns - totalReturnsCost;
        // Net returns are subtracted from profit. For example, sales of 1000 with cost 600 give a
        // profit of 400, returns of 150 costing 100 give net returns of 50 and a net profit of
        // 350, and expenses of 80 then leave 270.
        decimal netProfit = salesProfit - netReturns;
        decimal finalNetProfit = netProfit - totalExpenses;
        // The arguments are all decimal, so they must follow the record's positional order
        // exactly, because a swap would still compile.
        return new(totalSales, totalCost, salesProfit, totalReturns,
            totalReturnsCost, netReturns, netProfit, totalExpenses, finalNetProfit);
    }
}
