/*
 * Builds a WPF visual tree for an 80 mm thermal receipt from a Sale, and treats a Return as a sale
 * so both documents share one layout. Build lays out every section top to bottom in one vertical
 * panel and then measures and arranges the tree so it already has a final size. Two database
 * lookups, for the cashier's username and for an oil-change record tied to the sale, each open
 * their own DI scope and context. Errors in these lookups and in the amount-in-words text are
 * swallowed, so a receipt is always produced with those parts left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;
using static pos_app.Shared.Helpers.Printing.Theme.ThermalComponents;

namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>
    /// جمّاع إيصال حراري 80 مم يستخدم ألوان وتنسيقات <see cref="InvoiceTheme"/>
    /// ومكوّنات <see cref="ThermalComponents"/> ليبقى الإيصال متوافقاً مع الطابعة الحرارية ٨٠ مم.
    /// </summary>
    public static class ThermalReceiptBuilder
    {
        // ══════════════════════════════════════════
        // ░░░░ نقاط الدخول ░░░░
        // ══════════════════════════════════════════

        public static Grid CreateReceipt(Sale sale)
            => Build(sale, isReturn: false);

        /// <summary>
        /// The return is copied into a Sale first, so every return receipt passes through the same
        /// Build code with only the titles, colours and the oil-change section differing.
        /// </summary>
        public static Grid CreateReturnReceipt(Return r)
            => Build(ConvertReturnToSale(r), isReturn: true);

        // ══════════════════════════════════════════
        // ░░░░ البناء ░░░░
        // ══════════════════════════════════════════

        private static Grid Build(Sale sale, bool isReturn)
        {
            var root = new Grid
            {
                Width = ThermalComponents.Width,
                Background = new SolidColorBrush(InvoiceTheme.Colors.White),
                // RTL حقيقي لكل الشجرة لضمان نفس اتجاه المعاينة والطباعة الحرارية.
                FlowDirection = FlowDirection.RightToLeft
            };

            var content = new StackPanel
            {
                Margin = ThermalComponents.ContentMargin
            };

            // لون المستند (بيع / مرتجع)
            var accentColor = isReturn ? InvoiceComponents.DocColor.Danger : InvoiceComponents.DocColor.Brand;
            // Both colours currently resolve to the same document colour, chosen only by isReturn.
            var totalColor = isReturn ? InvoiceComponents.DocColor.Danger : InvoiceComponents.DocColor.Brand;

            // الترويسة
            content.Children.Add(Header());
            content.Children.Add(Separator(4, 4));

            // ═══ العنوان الرئيسي + رقم الفاتورة ═══
            content.Children.Add(Title(isReturn ? "إيصال مَرتجع" : "إيصال بيع", accentColor));
            // A null invoice number prints a dash, so the number line is never blank.
            content.Children.Add(InfoLine(
                isReturn ? "المرتجع" : "الفاتورة",
                sale.InvoiceNumber ?? "—",
                FontWeights.Bold,
                false));

            // ═══ التاريخ ═══
            content.Children.Add(InfoLine("التاريخ",
                InvoiceTheme.DateTime(sale.SaleDate), null, false));

            // ═══ الكاشير ═══
            var cashier = ResolveCashierName(sale.UserId);
            // The cashier line appears only when a username was actually found, because the lookup
            // returns null when there is no user id, no matching user or a database error.
            if (!string.IsNullOrEmpty(cashier))
                content.Children.Add(InfoLine("الكاشير", cashier, null, false));

            // ═══ طريقة الدفع ═══
            content.Children.Add(InfoLine("الدفع", GetPaymentMethodText(sale),
                null, sale.PaymentMethod == "متعدد"));

            // ═══ الزبون ═══
            if (!string.IsNullOrWhiteSpace(sale.Customer?.Name) ||
                !string.IsNullOrWhiteSpace(sale.CustomerName))
            {
                // The section is shown when either the linked customer or the free-typed name has
                // text, and the linked customer's fields take precedence over the typed ones.
                content.Children.Add(Separator(4, 2));
                var custName = sale.Customer?.Name ?? sale.CustomerName ?? "";
                content.Children.Add(InfoLine("الزَّبون", custName, FontWeights.SemiBold, false));

                var custPhone = sale.Customer?.Phone ?? sale.CustomerPhone;
                if (!string.IsNullOrWhiteSpace(custPhone))
                    content.Children.Add(InfoLine("الهاتف", custPhone, null, false));

                // The remaining debt is printed only for a linked Customer record, since a typed
                // name has no balance to show.
                if (sale.Customer != null)
                    content.Children.Add(InfoLine("الدين الباقي",
                        InvoiceTheme.Currency(sale.Customer.Balance), null, false));
            }

            // ═══ فاصل + قائمة المنتجات ═══
            content.Children.Add(Separator(6, 2));

            content.Children.Add(InvoiceTheme.TextSingle(
                "المُنتجات", 10,
                FontWeights.Bold,
                InvoiceTheme.Colors.TextSecondary,
                TextAlignment.Center));

            content.Children.Add(Separator(2, 2));

            // Null Items becomes an empty list, so the count and quantity lines then read zero
            // rather than failing.
            var items = sale.Items?.ToList() ?? new List<SaleItem>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Lines are numbered from 1. The packaging units go to ProductLine only when they
                // are above 1, so single-unit items pass null.
                content.Children.Add(ProductLine(
                    i + 1,
                    item.ProductName ?? "—",
                    item.Quantity,
                    item.Price,
                    item.Total,
                    item.PackagingUnits > 1 ? item.PackagingUnits.ToString() : null));
            }

            // ═══ ملخص المنتجات ═══
            content.Children.Add(Separator(4, 2));

            content.Children.Add(InfoLine("عَدد المُنتجات",
                InvoiceTheme.Int(items.Count), null, false));
            // The quantity is summed across all lines, so two lines of 2 and 1.5 give 3.5, which
            // QtySmart then formats.
            content.Children.Add(InfoLine("كَمية المُنتجات",
                InvoiceTheme.QtySmart(items.Sum(i => i.Quantity)), null, false));

            // ═══ الإجمالي ═══
            var finalNote = "";
            // If the amount cannot be turned into words, finalNote stays empty and the total is
            // still printed.
            try
            {
                finalNote = InvoiceTheme.AmountInWords(sale.TotalAmount);
            }
            catch { }

            // A discount of zero or less is passed as null, so the total section receives no
            // discount value in that case.
            content.Children.Add(TotalSection(
                sale.TotalAmount,
                sale.DiscountAmount > 0 ? sale.DiscountAmount : null,
                finalNote,
                totalColor,
                isReturn ? "إجمالي المُسترَدّ" : "الإجمالي"));

            // ═══ تَغيير زَيت (إن وُجد) ═══
            if (!isReturn)
                AddOilChangeIfPresent(content, sale);

            // ═══ ذيل ═══
            content.Children.Add(Footer(null));

            root.Children.Add(content);

            // The tree is never placed in a window, so it is measured with the fixed width and
            // unbounded height and then arranged at its desired height. This gives the grid a real
            // size before it is printed or previewed.
            root.Measure(new Size(ThermalComponents.Width, double.PositiveInfinity));
            root.Arrange(new Rect(0, 0, ThermalComponents.Width, root.DesiredSize.Height));
            root.UpdateLayout();

            return root;
        }

        // ══════════════════════════════════════════
        // ░░░░ زَيت ░░░░
        // ══════════════════════════════════════════

        private static void AddOilChangeIfPresent(StackPanel parent, Sale sale)
        {
            // Any failure here, such as the database or the service provider being unavailable,
            // only drops the oil-change section. Sections already added stay in place.
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();

                // The record is matched on sale.Id and read without tracking. The vehicle is
                // loaded with it so its name can be shown, and only the first match is used.
                var oilChange = db.OilChangeRecords
                    .AsNoTracking()
                    .Include(o => o.Vehicle)
                    .FirstOrDefault(o => o.SaleId == sale.Id);

                if (oilChange == null) return;

                parent.Children.Add(Separator(6, 4));
                parent.Children.Add(InvoiceTheme.TextSingle(
                    "🛢️ تَغيير الزَّيت", 10,
                    FontWeights.Bold,
                    InvoiceTheme.Colors.Warning,
                    TextAlignment.Center));

                parent.Children.Add(Separator(2, 2));

                // The car line is skipped when no vehicle is linked or its name is blank, while
                // the odometer line is always printed.
                if (!string.IsNullOrWhiteSpace(oilChange.Vehicle?.Name))
                    parent.Children.Add(InfoLine("السيارة", oilChange.Vehicle.Name, null, false));

                parent.Children.Add(InfoLine("العدّاد",
                    $"{oilChange.CurrentOdometer} كم", null, false));

                if (oilChange.NextChangeOdometer.HasValue)
                    parent.Children.Add(InfoLine("التغيير القادم",
                        $"{oilChange.NextChangeOdometer.Value} كم", null, false));

                // Only the filters that were changed are listed. Both filters give the two names
                // joined with " + ", and with neither filter changed the line is omitted.
                var extras = new List<string>();
                if (oilChange.ChangedOilFilter) extras.Add("فلتر زيت");
                if (oilChange.ChangedAirFilter) extras.Add("فلتر هواء");

                if (extras.Count > 0)
                    parent.Children.Add(InfoLine("تَم تَغيير", string.Join(" + ", extras), null, false));
            }
            catch { /* لا نمنع الإيصال */ }
        }

        // ══════════════════════════════════════════
        // ░░░░ مساعدات الترويسة/المبالغ ░░░░
        // ══════════════════════════════════════════

        private static string GetPaymentMethodText(Sale sale)
        {
            // For a mixed payment, only the parts above zero are listed, in the order cash,
            // service, credit. A sale with cash and credit but no service amount therefore gives
            // the cash part, then " + ", then the credit part. If all three amounts are zero, the
            // result is an empty string.
            if (sale.PaymentMethod == "متعدد")
            {
                var parts = new List<string>();
                if (sale.CashAmount > 0)
                    parts.Add("نقدي " + InvoiceTheme.Money(sale.CashAmount));
                // The service part is labelled with the linked service's name, or a generic label
                // when no service is attached.
                if (sale.ServiceAmount > 0)
                    parts.Add((sale.Service?.Name ?? "خدمات") + " " + InvoiceTheme.Money(sale.ServiceAmount));
                if (sale.CreditAmount > 0)
                    parts.Add("آجل " + InvoiceTheme.Money(sale.CreditAmount));
                return string.Join(" + ", parts);
            }
            // A service payment names its service only when one is linked, otherwise the method
            // text is printed as stored.
            if (sale.PaymentMethod == "خدمات" && sale.Service != null)
                return "خدمات: " + sale.Service.Name;
            return sale.PaymentMethod ?? "—";
        }

        private static string? ResolveCashierName(int? userId)
        {
            if (!userId.HasValue) return null;
            try
            {
                // A fresh scope gives this lookup its own short-lived context, independent of any
                // context the caller holds. Any exception is swallowed and returns null.
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
                return db.Users.AsNoTracking()
                    .FirstOrDefault(u => u.Id == userId.Value)?.Username;
            }
            catch { return null; }
        }

        /// <summary>
        /// The return's number, date, amounts, payment split, customer and service map one-to-one
        /// onto Sale fields, so Build reads them without knowing the source.
        /// </summary>
        private static Sale ConvertReturnToSale(Return r)
        {
            var sale = new Sale
            {
                Id = r.Id,
                InvoiceNumber = r.ReturnNumber,
                TotalAmount = r.TotalAmount,
                DiscountAmount = r.DiscountAmount,
                PaymentMethod = r.PaymentMethod,
                CashAmount = r.CashAmount,
                CreditAmount = r.CreditAmount,
                ServiceAmount = r.ServiceAmount,
                SaleDate = r.ReturnDate,
                Customer = r.Customer,
                CustomerName = r.CustomerName,
                CustomerPhone = r.CustomerPhone,
                Service = r.Service,
                UserId = r.UserId
            };
            // Each return item becomes a SaleItem carrying barcode, name, quantity, price and
            // packaging, and null Items becomes an empty list.
            sale.Items = r.Items?.Select(ri => new SaleItem
            {
                ProductBarcode = ri.ProductBarcode,
                ProductName = ri.ProductName,
                Quantity = ri.Quantity,
                Price = ri.Price,
                PackagingName = ri.PackagingName,
                PackagingUnits = ri.PackagingUnits
            }).ToList() ?? new List<SaleItem>();
            return sale;
        }
    }
}
