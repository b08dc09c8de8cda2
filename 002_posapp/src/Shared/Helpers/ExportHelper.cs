/*
 * Turns lists of products, sales, customers, suppliers and expenses into comma-separated text or a
 * right-to-left HTML table, and writes the result to a file the user chooses. Every public export
 * takes the same path: it refuses a null or empty list with a warning, asks for a path through
 * GetSaveFilePath, builds the whole file in a StringBuilder, writes it once as UTF-8, and then
 * reports the row count. Text cells pass through EscapeCSV or EscapeHTML before they go into the
 * output. Any exception from the dialog, the formatting or the file write is caught, shown as an
 * error message, and turned into a false result. The two HTML exports also hand the written file
 * to the shell so it opens afterwards.
 */
using Microsoft.Win32;
using pos_app.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// 📤 مساعد تصدير البيانات
    /// </summary>
    public static class ExportHelper
    {
        /// <summary>
        /// 📦 صف منتج في تصدير CSV
        /// </summary>
        internal static string ProductCsvRow(Product product) =>
            $"{EscapeCSV(product.Barcode)},{EscapeCSV(product.Name)},{product.PurchasePrice}," +
            $"{product.SalePrice},{QuantityDisplay.Text(product.Quantity)},{DateHelper.FormatDateTime(product.CreatedAt)}";

        /// <summary>
        /// تصدير قائمة المنتجات إلى CSV
        /// </summary>
        public static bool ExportProductsToCSV(List<Product> products)
        {
            // The null check comes first, so Any() is never called on null. An empty list is
            // treated like null, so a file holding only a header row is never written.
            if (products == null || !products.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            // The save dialog is inside the try as well, so a failure anywhere, including building
            // rows, reports through ShowError and returns false instead of throwing to the caller.
            try
            {
                var filePath = GetSaveFilePath("ملف CSV|*.csv", "Products.csv");
                // A null path means the dialog was cancelled or closed; the method returns false
                // without showing any message.
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                // The order of these headers must match the column order in ProductCsvRow;
                // changing one without the other shifts every column under the wrong heading.
                sb.AppendLine("الباركود,اسم المنتج,سعر الشراء,سعر البيع,الكمية,تاريخ الإضافة");

                foreach (var product in products)
                {
                    // Each product becomes exactly one line from ProductCsvRow. Its prices are
                    // written with their default ToString form, not through the NumberHelper
                    // formatters that the HTML export uses.
                    sb.AppendLine(ProductCsvRow(product));
                }

                // Nothing touches the disk until the whole text is built, and the write replaces
                // any existing file at that path. Encoding.UTF8 writes a byte order mark, which
                // helps readers detect UTF-8 for the Arabic header.
                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                // The reported count is the size of the input list, which equals the number of
                // data rows written.
                DialogHelper.ShowSuccess($"تم تصدير {products.Count} منتج بنجاح", "نجح");
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير قائمة الفواتير إلى CSV
        /// </summary>
        public static bool ExportSalesToCSV(List<Sale> sales)
        {
            if (sales == null || !sales.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف CSV|*.csv", "Sales.csv");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                // Five columns, in the same order as the fields joined in the loop below.
                sb.AppendLine("رقم الفاتورة,التاريخ,الإجمالي,طريقة الدفع,العميل");

                foreach (var sale in sales)
                {
                    // A sale with no Customer, or a customer whose Name is null, is exported as
                    // "-".
                    var customerName = sale.Customer?.Name ?? "-";
                    // Only the text fields are escaped; SaleDate goes through DateHelper, and
                    // TotalAmount is written with its default ToString form.
                    sb.AppendLine($"{EscapeCSV(sale.InvoiceNumber)},{DateHelper.FormatDateTime(sale.SaleDate)},{sale.TotalAmount}," +
                                  $"{EscapeCSV(sale.PaymentMethod)},{EscapeCSV(customerName)}");
                }

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                DialogHelper.ShowSuccess($"تم تصدير {sales.Count} فاتورة بنجاح", "نجح");
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير قائمة العملاء إلى CSV
        /// </summary>
        public static bool ExportCustomersToCSV(List<Customer> customers)
        {
            if (customers == null || !customers.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف CSV|*.csv", "Customers.csv");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                // The customer and supplier exports share this header and row layout; they differ
                // only in the source list, the default file name and the noun in the success
                // message.
                sb.AppendLine("الاسم,رقم الهاتف,الرصيد,تاريخ الإضافة");

                foreach (var customer in customers)
                {
                    // Only null becomes "-". An empty phone string is kept, and EscapeCSV writes
                    // it as an empty cell.
                    var phone = customer.Phone ?? "-";
                    // Balance is written unformatted and unquoted, after the two escaped text
                    // columns.
                    sb.AppendLine($"{EscapeCSV(customer.Name)},{EscapeCSV(phone)},{customer.Balance},{DateHelper.FormatDateTime(customer.CreatedAt)}");
                }

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                DialogHelper.ShowSuccess($"تم تصدير {customers.Count} عميل بنجاح", "نجح");
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير قائمة الموردين إلى CSV
        /// </summary>
        public static bool ExportSuppliersToCSV(List<Supplier> suppliers)
        {
            if (suppliers == null || !suppliers.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف CSV|*.csv", "Suppliers.csv");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                // This uses the same columns as the customer export, so files from both screens
                // can be read with the same layout.
                sb.AppendLine("الاسم,رقم الهاتف,الرصيد,تاريخ الإضافة");

                foreach (var supplier in suppliers)
                {
                    var phone = supplier.Phone ?? "-";
                    sb.AppendLine($"{EscapeCSV(supplier.Name)},{EscapeCSV(phone)},{supplier.Balance},{DateHelper.FormatDateTime(supplier.CreatedAt)}");
                }

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                DialogHelper.ShowSuccess($"تم تصدير {suppliers.Count} مورد بنجاح", "نجح");
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير قائمة المصروفات إلى CSV
        /// </summary>
        public static bool ExportExpensesToCSV(List<Expense> expenses)
        {
            if (expenses == null || !expenses.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف CSV|*.csv", "Expenses.csv");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                sb.AppendLine("رقم المصروف,الوصف,المبلغ,التاريخ");

                foreach (var expense in expenses)
                {
                    // The number and the description are both escaped, because either may contain
                    // a comma, quote or line feed; the amount and the date are not.
                    sb.AppendLine($"{EscapeCSV(expense.ExpenseNumber)},{EscapeCSV(expense.Description)},{expense.Amount}," +
                                  $"{DateHelper.FormatDateTime(expense.ExpenseDate)}");
                }

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                DialogHelper.ShowSuccess($"تم تصدير {expenses.Count} مصروف بنجاح", "نجح");
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير قائمة المنتجات إلى HTML
        /// </summary>
        public static bool ExportProductsToHTML(List<Product> products)
        {
            if (products == null || !products.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف HTML|*.html", "Products.html");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html>");
                // Both dir='rtl' and the CSS direction set right-to-left, so the # column and the
                // Arabic headings appear on the right.
                sb.AppendLine("<html dir='rtl'>");
                sb.AppendLine("<head>");
                // This charset declaration agrees with the Encoding.UTF8 used when the file is
                // written.
                sb.AppendLine("    <meta charset='UTF-8'>");
                sb.AppendLine("    <title>قائمة المنتجات</title>");
                sb.AppendLine("    <style>");
                sb.AppendLine("        body { font-family: Arial, sans-serif; direction: rtl; }");
                sb.AppendLine("        table { border-collapse: collapse; width: 100%; margin-top: 20px; }");
                sb.AppendLine("        th, td { border: 1px solid #ddd; padding: 8px; text-align: right; }");
                sb.AppendLine("        th { background-color: #4CAF50; color: white; }");
                sb.AppendLine("        tr:nth-child(even) { background-color: #f2f2f2; }");
                sb.AppendLine("        h1 { text-align: center; }");
                sb.AppendLine("    </style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("    <h1>قائمة المنتجات</h1>");
                // The export time is the local clock at the moment the report is built, not any
                // product's date.
                sb.AppendLine($"    <p>تاريخ التصدير: {DateHelper.FormatDateTime(DateTime.Now)}</p>");
                sb.AppendLine("    <table>");
                sb.AppendLine("        <thead>");
                sb.AppendLine("            <tr>");
                sb.AppendLine("                <th>#</th>");
                sb.AppendLine("                <th>الباركود</th>");
                sb.AppendLine("                <th>اسم المنتج</th>");
                sb.AppendLine("                <th>سعر الشراء</th>");
                sb.AppendLine("                <th>سعر البيع</th>");
                sb.AppendLine("                <th>الكمية</th>");
                sb.AppendLine("            </tr>");
                sb.AppendLine("        </thead>");
                sb.AppendLine("        <tbody>");

                // The index is a 1-based display counter that is independent of any product id;
                // three products are numbered 1, 2 and 3 in list order.
                int index = 1;
                foreach (var product in products)
                {
                    sb.AppendLine("            <tr>");
                    sb.AppendLine($"                <td>{index}</td>");
                    // Text values pass through EscapeHTML, so a name containing < or & shows
                    // literally instead of being read as markup.
                    sb.AppendLine($"                <td>{EscapeHTML(product.Barcode)}</td>");
                    sb.AppendLine($"                <td>{EscapeHTML(product.Name)}</td>");
                    // The numeric columns use NumberHelper formatting, unlike the CSV export; the
                    // purchase price and the sale price go through different formatters.
                    sb.AppendLine($"                <td>{NumberHelper.FormatPurchasePrice(product.PurchasePrice)}</td>");
                    sb.AppendLine($"                <td>{NumberHelper.FormatCurrencyWithoutSymbol(product.SalePrice)}</td>");
                    sb.AppendLine($"                <td>{NumberHelper.FormatNumber(product.Quantity)}</td>");
                    sb.AppendLine("            </tr>");
                    index++;
                }

                sb.AppendLine("        </tbody>");
                sb.AppendLine("    </table>");
                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                // The success message appears before the file is opened. With UseShellExecute, the
                // path is handed to whatever program the system associates with .html files.
                DialogHelper.ShowSuccess($"تم تصدير {products.Count} منتج بنجاح", "نجح");

                // فتح الملف في المتصفح
                try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch (Exception) { }
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        /// <summary>
        /// تصدير تقرير المبيعات إلى HTML
        /// </summary>
        public static bool ExportSalesReportToHTML(List<Sale> sales)
        {
            if (sales == null || !sales.Any())
            {
                DialogHelper.ShowWarning("لا توجد بيانات للتصدير", "تحذير");
                return false;
            }

            try
            {
                var filePath = GetSaveFilePath("ملف HTML|*.html", "SalesReport.html");
                if (string.IsNullOrEmpty(filePath)) return false;

                var sb = new StringBuilder();
                sb.AppendLine("<!DOCTYPE html>");
                sb.AppendLine("<html dir='rtl'>");
                sb.AppendLine("<head>");
                sb.AppendLine("    <meta charset='UTF-8'>");
                sb.AppendLine("    <title>تقرير المبيعات</title>");
                sb.AppendLine("    <style>");
                sb.AppendLine("        body { font-family: Arial, sans-serif; direction: rtl; }");
                sb.AppendLine("        table { border-collapse: collapse; width: 100%; margin-top: 20px; }");
                sb.AppendLine("        th, td { border: 1px solid #ddd; padding: 8px; text-align: right; }");
                sb.AppendLine("        th { background-color: #2196F3; color: white; }");
                sb.AppendLine("        .summary { background-color: #f9f9f9; padding: 15px; margin: 20px 0; border-radius: 5px; }");
                sb.AppendLine("        .total { font-size: 18px; font-weight: bold; color: #2196F3; }");
                sb.AppendLine("        h1 { text-align: center; }");
                sb.AppendLine("    </style>");
                sb.AppendLine("</head>");
                sb.AppendLine("<body>");
                sb.AppendLine("    <h1>تقرير المبيعات</h1>");
                sb.AppendLine($"    <p>تاريخ التصدير: {DateHelper.FormatDateTime(DateTime.Now)}</p>");

                // The summary covers the whole list and is built before the table. For example,
                // sales of 100 and 250.5 give a total of 350.5 and a count of 2.
                var totalSales = sales.Sum(s => s.TotalAmount);
                var invoiceCount = sales.Count;

                sb.AppendLine("    <div class='summary'>");
                sb.AppendLine($"        <p>عدد الفواتير: <strong>{invoiceCount}</strong></p>");
                // The total and each row amount are formatted with the same fixed symbol argument,
                // so the summary and the table match.
                sb.AppendLine($"        <p class='total'>الإجمالي الكلي: {NumberHelper.FormatCurrency(totalSales, "د.ل")}</p>");
                sb.AppendLine("    </div>");

                sb.AppendLine("    <table>");
                sb.AppendLine("        <thead>");
                sb.AppendLine("            <tr>");
                sb.AppendLine("                <th>#</th>");
                sb.AppendLine("                <th>رقم الفاتورة</th>");
                sb.AppendLine("                <th>التاريخ</th>");
                sb.AppendLine("                <th>الإجمالي</th>");
                sb.AppendLine("                <th>طريقة الدفع</th>");
                sb.AppendLine("                <th>العميل</th>");
                sb.AppendLine("            </tr>");
                sb.AppendLine("        </thead>");
                sb.AppendLine("        <tbody>");

                int index = 1;
                foreach (var sale in sales)
                {
                    sb.AppendLine("            <tr>");
                    sb.AppendLine($"                <td>{index}</td>");
                    sb.AppendLine($"                <td>{EscapeHTML(sale.InvoiceNumber)}</td>");
                    sb.AppendLine($"                <td>{DateHelper.FormatDateTime(sale.SaleDate)}</td>");
                    sb.AppendLine($"                <td>{NumberHelper.FormatCurrency(sale.TotalAmount, "د.ل")}</td>");
                    sb.AppendLine($"                <td>{EscapeHTML(sale.PaymentMethod)}</td>");
                    // The "-" fallback is applied before escaping, mirroring the customer column
                    // of the sales CSV export.
                    sb.AppendLine($"                <td>{EscapeHTML(sale.Customer?.Name ?? "-")}</td>");
                    sb.AppendLine("            </tr>");
                    index++;
                }

                sb.AppendLine("        </tbody>");
                sb.AppendLine("    </table>");
                sb.AppendLine("</body>");
                sb.AppendLine("</html>");

                System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                // The message uses invoiceCount, which was computed earlier from sales.Count, so
                // it matches the number of table rows.
                DialogHelper.ShowSuccess($"تم تصدير تقرير {invoiceCount} فاتورة بنجاح", "نجح");

                // فتح الملف في المتصفح
                try { Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch (Exception) { }
                return true;
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError($"فشل التصدير:\n{ex.Message}", "خطأ");
                return false;
            }
        }

        #region Helper Methods

        /// <summary>
        /// Shows a modal save dialog and returns the chosen path, or null if the user cancels.
        /// DefaultExt is derived from the default name, for example ".csv" from "Products.csv", so
        /// a file name typed without an extension gets one.
        /// </summary>
        private static string GetSaveFilePath(string filter, string defaultFileName)
        {
            var dialog = new SaveFileDialog
            {
                Filter = filter,
                FileName = defaultFileName,
                DefaultExt = System.IO.Path.GetExtension(defaultFileName)
            };

            // ShowDialog returns bool?, so only an explicit true counts as a confirmed choice;
            // both false and null map to null.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Quotes a field only when it contains a comma, a double quote or a line feed, and
        /// otherwise returns it unchanged. Both null and empty input become an empty field.
        /// </summary>
        private static string EscapeCSV(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // إذا كان النص يحتوي على فواصل أو اقتباسات، نحتاج لتحويله
            if (text.Contains(",") || text.Contains("\"") || text.Contains("\n"))
            {
                text = text.Replace("\"", "\"\""); // تضاعف الاقتباسات
                // For example, a"b,c becomes "a""b,c": each quote is doubled first, then the whole
                // value is wrapped in quotes so the comma stays inside one cell.
                return $"\"{text}\"";
            }

            return text;
        }

        /// <summary>
        /// Null and empty input both give an empty string, so callers can pass optional fields
        /// directly.
        /// </summary>
        private static string EscapeHTML(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // The & must be replaced first; replacing it later would turn the entities already
            // produced, such as &lt;, into &amp;lt;. Quotes are also escaped, so the result can
            // sit inside an attribute value as well as in element text.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        #endregion
    }
}
