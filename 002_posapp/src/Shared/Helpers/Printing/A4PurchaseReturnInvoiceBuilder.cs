/*
 * Builds the printable A4 pages of a purchase return, meaning goods sent back to a supplier, as
 * WPF Grids. CreateInvoicePages resolves the delivering user once, converts the return lines into
 * numbered ItemRow values and passes them to A4PageFit.Build. That call invokes BuildPage for each
 * page slice. BuildPage follows the purchase invoice layout in the Danger color: the first-page
 * title, badge and metadata, the slice's table, and on the last page the refunded total, the
 * return reason and signatures, then a footer. Each page is laid out in a fixed 794×1123 grid
 * before it is returned. CreateInvoice keeps only the first page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;


namespace pos_app.Shared.Helpers.Printing
{
    public static class A4PurchaseReturnInvoiceBuilder
    {
        public static Grid CreateInvoice(PurchaseReturn ret)
        {
            // Only the first page built is returned; any continuation pages are dropped.
            return CreateInvoicePages(ret).First();
        }

        public static List<Grid> CreateInvoicePages(PurchaseReturn ret)
        {
            // Looked up once and shared by every page through the lambda; a null result prints as
            // '—' in the metadata.
            var cashier = ResolveCashierName(ret.UserId);

            // Row numbers come from the whole return list here, so they run on across page
            // boundaries.
            var items = ConvertItems(ret.Items);

            return A4PageFit.Build(
                items,
                slice => BuildPage(ret, slice, cashier),
                paymentRowCount: 0);
        }

        // ---------------------------------------------------------------------
        // بناء صفحة واحدة من فاتورة المرتجع:
        // الصفحة الأولى: رأس + عنوان + شارة + بيانات وصفية + جدول + تذييل
        // الصفحات التالية: شريط متابعة + جدول + تذييل
        // الصفحة الأخيرة: يُضاف إليها إجمالي + سبب الإرجاع + توقيعات
        // ---------------------------------------------------------------------
        private static Grid BuildPage(PurchaseReturn ret, SmartItemsTable.PageSlice slice, string? cashier)
        {
            // Held until BuildPage returns, so every element and the final layout below fall
            // inside this scope.
            using var precision = InvoiceTheme.PurchasePrecision();

            // The page is A4 at 96 pixels per inch and lays out right to left for the Arabic text.
            var outer = new Grid
            {
                Width = 794,
                Height = 1123,
                Background = new SolidColorBrush(InvoiceTheme.Colors.White),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            // Side margins of 40 leave 714 pixels of width for the items table.
            var panel = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

            // ترويسة (رقم الصفحة فقط إذا تعدَّى الصفحة واحدة)
            string? pageNumberStr = slice.TotalPages > 1
                ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
                : null;
            // The tag carries the PRR prefix with the return number, date and total, and it is
            // sent on the first page only.
            string? receiptTag = slice.IsFirstPage
                ? $"PRR:{ret.ReturnNumber}|{InvoiceTheme.DateTime(ret.ReturnDate)}|{InvoiceTheme.Money(ret.TotalAmount)}"
                : null;

            panel.Children.Add(InvoiceComponents.Header(
                pageNumberStr: pageNumberStr,
                continued: !slice.IsFirstPage,
                receiptTag: receiptTag));

            if (slice.IsFirstPage)
            {
                // عنوان المستند
                panel.Children.Add(InvoiceComponents.DocumentTitle(
                    "فاتورة مَرتجع شِراء",
                    InvoiceComponents.DocColor.Danger,
                    tagline: null));

                // شارة الحالة
                var badge = ret.PaymentMethod == "متعدد"
                    ? InvoiceComponents.StatusBadge("إعادة بَضاعة — تعويض مُتعدِّد", InvoiceComponents.DocColor.Brand)
                    : InvoiceComponents.StatusBadge("إعادة بَضاعة للمُورِّد", InvoiceComponents.DocColor.Danger);
                // A badge is always added here: Brand-colored for a split refund and Danger
                // otherwise. Its 8-pixel bottom margin applies only when it is a FrameworkElement.
                if (badge is FrameworkElement badgeFE)
                    badgeFE.Margin = new Thickness(0, 0, 0, 8);
                panel.Children.Add(badge);

                // البيانات الوصفية
                if (ret.PaymentMethod == "متعدد")
                {
                    // A split refund moves the method text, which can list cash, service and
                    // credit parts, to a separate PaymentBreakdownRow.
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("رَقم المَرتجع", ret.ReturnNumber ?? "—"),
                        ("التَّاريخ", InvoiceTheme.DateTime(ret.ReturnDate)),
                        ("المُسلِّم", cashier ?? "—")));
                    panel.Children.Add(InvoiceComponents.PaymentBreakdownRow(
                        "طريقة التَّعويض",
                        GetPaymentMethodText(ret)));
                }
                else
                {
                    // Other methods sit as the fourth cell of the same metadata row.
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("رَقم المَرتجع", ret.ReturnNumber ?? "—"),
                        ("التَّاريخ", InvoiceTheme.DateTime(ret.ReturnDate)),
                        ("المُسلِّم", cashier ?? "—"),
                        ("طريقة التَّعويض", GetPaymentMethodText(ret))));
                }

                // Shown only when Supplier is loaded, with its Balance printed as the remaining
                // debt.
                if (ret.Supplier != null)
                {
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("المُورِّد", ret.Supplier.Name ?? "—"),
                        ("الهاتف", ret.Supplier.Phone ?? "—"),
                        ("الدين الباقي", InvoiceTheme.Currency(ret.Supplier.Balance))));
                }
            }

            // ترقيم واضح: بنود الصفحة + الإجمالي، مع عنوان يوضِّح نطاق الصفحة الجارية
            int totalItems = ret.Items?.Count ?? 0;
            // The title shows this page's FromIndex − ToIndex range out of the total only when the
            // page holds fewer rows than the return. For example, 25 items split 20 and 5 give a
            // range title on each page, while 8 items on one page show (8).
            string itemsTitle = totalItems > slice.Items.Count
                ? $"بُنود المَرتجع ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalItems)})"
                : $"بُنود المَرتجع ({InvoiceTheme.Int(totalItems)})";
            panel.Children.Add(InvoiceComponents.SectionHeader(itemsTitle, "📦", accentColor: InvoiceComponents.DocColor.Danger));

            // The column choices come from A4PackColumns.Apply on a config that sets only the
            // header color and the price and total labels.
            panel.Children.Add(SmartItemsTable.Build(
                slice.Items,
                A4PackColumns.Apply(new TableConfig
                {
                    HeaderColor = InvoiceComponents.DocColor.Danger,
                    PriceLabel = "سعر الإرجاع",
                    TotalLabel = "الإجمالي",
                }),
                availableWidth: 714));

            // إجمالي الصفحة الأخيرة + التوقيعات
            if (slice.IsLastPage)
            {
                string words = "";
                // If AmountInWords throws, the words stay empty and the total box is still
                // printed.
                try { words = InvoiceTheme.AmountInWords(ret.TotalAmount); }
                catch { }

                panel.Children.Add(InvoiceComponents.TotalBox(
                    ret.TotalAmount,
                    words,
                    accentColor: InvoiceComponents.DocColor.Danger,
                    primaryLabel: "إجمالي المُسترَدّ"));

                // The notes print under a return-reason label; if StripLegacyServiceTag leaves
                // blank or whitespace-only text, nothing is added.
                var notes = NotesHelper.StripLegacyServiceTag(ret.Notes);
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    var notesPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
                    notesPanel.Children.Add(InvoiceTheme.TextSingle(
                        "📝 سبب الإرجاع:",
                        10,
                        FontWeights.Bold,
                        InvoiceTheme.Colors.TextSecondary,
                        TextAlignment.Right));
                    // The reason text's alignment comes from AutoAlign on the text itself, while
                    // the label above stays right-aligned.
                    notesPanel.Children.Add(InvoiceTheme.Text(
                        notes,
                        12,
                        color: InvoiceTheme.Colors.TextPrimary,
                        textAlignment: InvoiceTheme.AutoAlign(notes)));

                    var notesBorder = new Border
                    {
                        Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                        BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 4, 8, 4),
                        Margin = new Thickness(0, 0, 0, 8),
                        Child = notesPanel,
                    };
                    panel.Children.Add(notesBorder);
                }

                // Signature boxes appear on the last page only.
                panel.Children.Add(InvoiceComponents.SignatureRow(new[]
                {
                    "تَوقيع المُسلِّم",
                    "خَتم المحل",
                    "تَوقيع المُورِّد"
                }));
            }

            panel.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

            outer.Children.Add(panel);
            // The detached grid gets its measure, arrange and layout pass here, so its elements
            // have computed sizes before the page is handed on.
            outer.Measure(new Size(794, 1123));
            outer.Arrange(new Rect(0, 0, 794, 1123));
            outer.UpdateLayout();

            return outer;
        }

        // ---------------------------------------------------------------------
        // تحويل بنود المرتجع إلى صفوف ItemRow لجدول الفاتورة.
        // ---------------------------------------------------------------------
        private static IReadOnlyList<ItemRow> ConvertItems(ICollection<PurchaseReturnItem>? items)
        {
            // A null collection gives an empty list; otherwise there is one row per item in
            // enumeration order, numbered from 1.
            if (items == null) return Array.Empty<ItemRow>();

            var list = items.ToList();
            var rows = new List<ItemRow>(list.Count);

            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                // A PackagingUnits value above 1 fills the note and the pack column; anything else
                // counts as 1 with no note. For example, a ReturnPrice of 60 with 6 units gives
                // the note "6" and PackagingUnits 6, while 0 units give 1 and no note. PiecePrice
                // is taken from A4PackColumns.Piece using the raw unit count.
                rows.Add(new ItemRow
                {
                    Index = i + 1,
                    Barcode = it.ProductBarcode ?? "",
                    Name = it.ProductName ?? "",
                    Quantity = it.Quantity,
                    UnitPrice = it.ReturnPrice,
                    Total = it.Total,
                    PackagingNote = it.PackagingUnits > 1 ? it.PackagingUnits.ToString() : null,
                    // أعمدة التغليف
                    PackagingUnits = it.PackagingUnits > 1 ? it.PackagingUnits : 1,
                    PiecePrice = Theme.A4PackColumns.Piece(it.ReturnPrice, it.PackagingUnits),
                });
            }

            return rows;
        }

        private static string? ResolveCashierName(int userId)
        {
            // Non-positive ids return null without opening a scope.
            if (userId <= 0) return null;
            try
            {
                // The scoped AppDbContext lives only for this read, and AsNoTracking keeps the
                // user entity out of the change tracker. Any failure returns null.
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
                return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId)?.Username;
            }
            catch
            {
                return null;
            }
        }

        private static string GetPaymentMethodText(PurchaseReturn ret)
        {
            // Lists the cash, service and credit parts that are above zero, joined by " + ". For
            // example, a service amount of 200 plus credit 40 gives the service name with 200,
            // then "آجل 40", both in Money format. If all three amounts are zero, the result is an
            // empty string.
            if (ret.PaymentMethod == "متعدد")
            {
                var parts = new List<string>();
                if (ret.CashAmount > 0) parts.Add($"نقدي {InvoiceTheme.Money(ret.CashAmount)}");
                if (ret.ServiceAmount > 0)
                {
                    // Uses the generic services label when Service is not loaded.
                    string name = ret.Service?.Name ?? "خدمات";
                    parts.Add($"{name} {InvoiceTheme.Money(ret.ServiceAmount)}");
                }
                if (ret.CreditAmount > 0) parts.Add($"آجل {InvoiceTheme.Money(ret.CreditAmount)}");
                return string.Join(" + ", parts);
            }
            // A single service refund names the service; otherwise the raw method is returned, or
            // '—' for null.
            if (ret.PaymentMethod == "خدمات" && ret.Service != null)
                return $"خدمات: {ret.Service.Name}";
            return ret.PaymentMethod ?? "—";
        }
    }
}
