/*
 * One category's products in the chosen period, ordered the way the category table is ordered,
 * each with the stock it has now (looked up by barcode before the dialog opens).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.Statistics.Dialogs
{
    public partial class CategoryProductsDialog : BaseResponsiveDialog
    {
        public CategoryProductsDialog(
            CategorySalesStatistics category,
            IReadOnlyList<ProductSalesStatistics> products,
            int sortMode,
            DateTime? from,
            DateTime? to,
            Dictionary<string, double> stocks)
        {
            InitializeComponent();
            Title = category.CategoryName;
            PeriodText.Text = $"{from:yyyy/MM/dd} — {to:yyyy/MM/dd}";
            // Lines without a category belong to the category whose id is -1, as in the screen.
            var lines = products.Where(p => p.CategoryId.GetValueOrDefault(-1) == category.CategoryId);
            lines = sortMode switch
            {
                1 => lines.OrderByDescending(p => p.ProfitPercentage),
                2 => lines.OrderByDescending(p => p.QuantitySold),
                3 => lines.OrderByDescending(p => p.TotalCost),
                4 => lines.OrderByDescending(p => p.TotalSales - p.TotalDiscountShare),
                _ => lines.OrderByDescending(p => p.TotalProfit),
            };
            ProductsGrid.ItemsSource = lines
                .Select(p => new CategoryProductLine(p,
                    !string.IsNullOrWhiteSpace(p.Barcode) && stocks.TryGetValue(p.Barcode, out var s) ? s : p.CurrentStock))
                .ToList();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>A product line of the dialog with its stock now.</summary>
    public sealed record CategoryProductLine(ProductSalesStatistics Line, double StockNow)
    {
        public string ProductName => Line.ProductName;
        public string Barcode => Line.Barcode;
        public double QuantitySold => Line.QuantitySold;
        public decimal NetSales => Line.TotalSales - Line.TotalDiscountShare;
        public decimal TotalCost => Line.TotalCost;
        public decimal TotalProfit => Line.TotalProfit;
        public double ProfitPercentage => Line.ProfitPercentage;
    }
}
