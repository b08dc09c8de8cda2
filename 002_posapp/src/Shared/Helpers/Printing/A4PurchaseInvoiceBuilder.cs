/*
 * Builds the printable A4 pages of a supplier purchase invoice as WPF Grids. CreateInvoicePages
 * looks up the receiving user's name once and turns the purchase lines into numbered ItemRow
 * values. It hands those rows to A4PageFit.Build, which calls BuildPage back once per page slice.
 * BuildPage stacks the header, the first-page-only title, badge and metadata, the slice's item
 * table, the last-page-only total, notes and signatures, and a footer into a fixed 794×1123 grid,
 * which is laid out before it is returned. CreateInvoice is the single-page entry and keeps only
 * the first of those pages.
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
    public static class A4PurchaseInvoiceBuilder
    {
        /// <summary>
        /// Builds every page and returns only the first, so the later pages of a long invoice are
        /// built and then dropped.
        /// </summary>
        public static Grid CreateInvoice(Purchase purchase)
        {
            return CreateInvoicePages(purchase).First();
        }

        public static List<Grid> CreateInvoicePages(Purchase purchase)
        {
            // Resolved once here and captured by the lambda, so every page shares one database
            // lookup instead of one per page; it is null when the user is unknown or the lookup
            // fails.
            var cashier = ResolveCashierName(purchase.UserId);

            // Row numbers are assigned here over the whole list, so they keep counting across page
            // breaks instead of restarting in each slice.
            var items = ConvertItems(purchase.Items);

            // A4PageFit.Build decides how the rows are split and calls BuildPage for each slice,
            // together with the shared purchase and cashier name.
            return A4PageFit.Build(
                items,
                slice => BuildPage(purchase, slice, cashier),
                paymentRowCount: 0);
        }

        // ---------------------------------------------------------------------
        // بناء صفحة واحدة من الفاتورة:
        // الصفحة الأولى: رأس + عنوان + شارة + بيانات وصفية + جدول + تذييل
        // الصفحات التالية: شريط متابعة + جدول + تذييل
        // الصفحة الأخيرة: يُضاف إليها إجمالي + ملاحظات + توقيعات
        // ---------------------------------------------------------------------
        private static Grid BuildPage(Purchase purchase, SmartItemsTable.PageSlice slice, string? cashier)
        {
            // The object returned by PurchasePrecision is held from here until BuildPage returns,
            // so everything built and laid out below happens inside its scope.
            using var precision = InvoiceTheme.PurchasePrecision();

            // 794×1123 is A4 at 96 device-independent pixels per inch; setting FlowDirection on
            // the root makes every child lay out right to left for the Arabic text.
            var outer = new Grid
            {
                Width = 794,
                Height = 1123,
                Background = new SolidColorBrush(InvoiceTheme.Colors.White),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            // The 40-pixel side margins leave 794 − 80 = 714 pixels of content width, which is the
            // availableWidth passed to the item table below.
            var panel = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

            // ترويسة (رقم الصفحة فقط إذا تعدَّى الصفحة واحدة)
            string? pageNumberStr = slice.TotalPages > 1
                ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
                : null;
            // The compact tag joins the PUR prefix, number, date and total with '|' and goes to
            // the header on the first page only; continuation pages pass null.
            string? receiptTag = slice.IsFirstPage
                ? $"PUR:{purchase.PurchaseNumber}|{InvoiceTheme.DateTime(purchase.PurchaseDate)}|{InvoiceTheme.Money(purchase.TotalAmount)}"
                : null;

            panel.Children.Add(InvoiceComponents.Header(
                pageNumberStr: pageNumberStr,
                continued: !slice.IsFirstPage,
                receiptTag: receiptTag));

            // Title, badge, payment rows and supplier rows appear only once, on the first page.
            if (slice.IsFirstPage)
            {
                // عنوان المستند
                panel.Children.Add(InvoiceComponents.DocumentTitle(
                    "فاتورة شِراء",
                    InvoiceComponents.DocColor.Brand,
                    tagline: null));

                // شارة الحالة
                (string Status, InvoiceComponents.DocColor color) = ResolveStatus(purchase);
                // ResolveStatus yields an empty label only when PaymentMethod is null or empty,
                // and in that case no badge is added at all.
                if (!string.IsNullOrEmpty(Status))
                {
                    var badge = InvoiceComponents.StatusBadge(Status, color);
                    // The 8-pixel gap under the badge is applied only when the returned element is
                    // a FrameworkElement.
                    if (badge is FrameworkElement badgeFE)
                        badgeFE.Margin = new Thickness(0, 0, 0, 8);
                    panel.Children.Add(badge);
                }

                // البيانات الوصفية
                if (purchase.PaymentMethod == "متعدد")
                {
                    // For a split payment the method text can list up to three amounts, so it gets
                    // its own PaymentBreakdownRow instead of a fourth cell in the metadata row.
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("رَقم الفاتورة", purchase.PurchaseNumber ?? "—"),
                        ("التَّاريخ", InvoiceTheme.DateTime(purchase.PurchaseDate)),
                        ("المُستلِم", cashier ?? "—")));
                    panel.Children.Add(InvoiceComponents.PaymentBreakdownRow(
                        "طريقة الدَّفع",
                        GetPaymentMethodText(purchase)));
                }
                else
                {
                    // Any single payment method fits as the fourth cell of the same metadata row.
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("رَقم الفاتورة", purchase.PurchaseNumber ?? "—"),
                        ("التَّاريخ", InvoiceTheme.DateTime(purchase.PurchaseDate)),
                        ("المُستلِم", cashier ?? "—"),
                        ("طريقة الدَّفع", GetPaymentMethodText(purchase))));
                }

                // The supplier row appears only when the Supplier navigation is loaded, and it
                // prints that supplier's Balance as the remaining debt.
                if (purchase.Supplier != null)
                {
                    panel.Children.Add(InvoiceComponents.MetadataRow(
                        ("المُورِّد", purchase.Supplier.Name ?? "—"),
                        ("الهاتف", purchase.Supplier.Phone ?? "—"),
                        ("الدين الباقي", InvoiceTheme.Currency(purchase.Supplier.Balance))));
                }
            }

            // ترقيم واضح: بنود الصفحة + الإجمالي، مع عنوان يوضِّح نطاق الصفحة الجارية
            int totalItems = purchase.Items?.Count ?? 0;
            // The range form is used only when this page holds fewer rows than the whole purchase.
            // With 30 items and 18 on this page, the title shows this slice's FromIndex − ToIndex
            // of 30. A single page holding all 30 shows just (30).
            string itemsTitle = totalItems > slice.Items.Count
                ? $"المنتجات ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalItems)})"
                : $"المنتجات ({InvoiceTheme.Int(totalItems)})";
            panel.Children.Add(InvoiceComponents.SectionHeader(itemsTitle, "📦", accentColor: InvoiceComponents.DocColor.Brand));

            // The purchase table turns on the packaging and piece-price columns, which are fed by
            // the PackagingUnits and PiecePrice that ConvertItems fills, and sets WrapNames.
            panel.Children.Add(SmartItemsTable.Build(
                slice.Items,
                new TableConfig
                {
                    HeaderColor = InvoiceComponents.DocColor.Brand,
                    NameLabel = "اسم المنتج",
                    PriceLabel = "السِّعر",
                    TotalLabel = "الإجمالي",
                    ShowPackaging = true,
                    ShowPiecePrice = true,
                    WrapNames = true,
                },
                availableWidth: 714));

            // إجمالي الصفحة الأخيرة + التوقيعات
            if (slice.IsLastPage)
            {
                // If AmountInWords throws for this amount, the total box is still printed, with an
                // empty words line.
                string words = "";
                try { words = InvoiceTheme.AmountInWords(purchase.TotalAmount); }
                catch { }

                panel.Children.Add(InvoiceComponents.TotalBox(
                    purchase.TotalAmount,
                    words,
                    accentColor: InvoiceComponents.DocColor.Brand,
                    primaryLabel: "إجمالي المُورَّد"));

                // Notes are first passed through NotesHelper.StripLegacyServiceTag; if the result
                // is empty or only whitespace, no notes box is added.
                var notes = NotesHelper.StripLegacyServiceTag(purchase.Notes);
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    var notesPanel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
                    notesPanel.Children.Add(InvoiceTheme.TextSingle(
                        "📝 مُلاحظات:",
                        10,
                        FontWeights.Bold,
                        InvoiceTheme.Colors.TextSecondary,
                        TextAlignment.Right));
                    // The note's alignment comes from AutoAlign applied to the note text itself,
                    // while the label above is fixed to Right.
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

                // The three signature boxes close the last page only.
                panel.Children.Add(InvoiceComponents.SignatureRow(new[]
                {
                    "تَوقيع المُسلِّم",
                    "خَتم المحل",
                    "تَوقيع المُورِّد"
                }));
            }

            // The footer goes on every page, after all other content.
            panel.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

            outer.Children.Add(panel);
            // The grid is not placed in any window, so Measure, Arrange and UpdateLayout run here
            // to give its elements computed sizes before the page is handed on.
            outer.Measure(new Size(794, 1123));
            outer.Arrange(new Rect(0, 0, 794, 1123));
            outer.UpdateLayout();

            return outer;
        }

        /// <summary>
        /// A null collection gives an empty list; otherwise each row follows the collection's
        /// enumeration order and is numbered from 1.
        /// </summary>
        private static IReadOnlyList<ItemRow> ConvertItems(ICollection<PurchaseItem>? items)
        {
            if (items == null) return Array.Empty<ItemRow>();

            var list = items.ToList();
            var rows = new List<ItemRow>(list.Count);

            for (int i = 0; i < list.Count; i++)
            {
                var it = list[i];
                // A PackagingUnits value of zero or below is treated as 1, so the piece-price
                // division below never divides by zero.
                int pkg = it.PackagingUnits > 0 ? it.PackagingUnits : 1;
                // For example, a PurchasePrice of 120 with 12 units per pack gives a PiecePrice of
                // 10 and a PackagingNote of "12". With 1 unit, the piece price equals the purchase
                // price and the note is null.
                rows.Add(new ItemRow
                {
                    Index = i + 1,
                    Barcode = it.ProductBarcode ?? "",
                    Name = it.ProductName ?? "",
                    Quantity = it.Quantity,
                    UnitPrice = it.PurchasePrice,
                    Total = it.Total,
                    // عمودا التغليف
                    PackagingUnits = pkg,
                    PiecePrice = pkg > 1 ? it.PurchasePrice / pkg : it.PurchasePrice,
                    PackagingNote = pkg > 1 ? $"{pkg}" : null,
                });
            }
            return rows;
        }

        /// <summary>
        /// Maps the four known payment methods to a badge label and color; any other method shows
        /// its raw text in Neutral, and null becomes an empty label.
        /// </summary>
        private static (string, InvoiceComponents.DocColor) ResolveStatus(Purchase p)
        {
            return p.PaymentMethod switch
            {
                "نقدي" => ("مَدفوع نَقداً ✓", InvoiceComponents.DocColor.Success),
                "آجل" => ("شِراء آجل (دَين)", InvoiceComponents.DocColor.Warning),
                "خدمات" => ("دفع بِخدمة", InvoiceComponents.DocColor.Brand),
                "متعدد" => ("دفع مُتعدِّد", InvoiceComponents.DocColor.Brand),
                _ => (p.PaymentMethod ?? "", InvoiceComponents.DocColor.Neutral),
            };
        }

        private static string GetPaymentMethodText(Purchase p)
        {
            // Each split amount is listed only when it is above zero, and the parts are joined
            // with " + ". For example, cash 100 and credit 50 with no service give "نقدي 100 + آجل
            // 50" in Money format. If all three amounts are zero, the result is an empty string.
            if (p.PaymentMethod == "متعدد")
            {
                var parts = new List<string>();
                if (p.CashAmount > 0) parts.Add($"نقدي {InvoiceTheme.Money(p.CashAmount)}");
                if (p.ServiceAmount > 0)
                {
                    // When Service is not loaded, the generic services label is used instead of
                    // its name.
                    string name = p.Service?.Name ?? "خدمات";
                    parts.Add($"{name} {InvoiceTheme.Money(p.ServiceAmount)}");
                }
                if (p.CreditAmount > 0) parts.Add($"آجل {InvoiceTheme.Money(p.CreditAmount)}");
                return string.Join(" + ", parts);
            }
            // A plain service payment names the service; without a loaded Service, the bare method
            // text is returned, or '—' for null.
            if (p.PaymentMethod == "خدمات" && p.Service != null)
                return $"خدمات: {p.Service.Name}";
            return p.PaymentMethod ?? "—";
        }

        private static string? ResolveCashierName(int userId)
        {
            // Ids of zero or below skip the database entirely.
            if (userId <= 0) return null;
            try
            {
                // A fresh DI scope gives a short-lived AppDbContext that is disposed with the
                // scope, and the read does no tracking. Any exception returns null, so printing
                // goes on with '—' as the receiver.
                using var scope = App.ServiceProvider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
                return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId)?.Username;
            }
            catch
            {
                return null;
            }
        }
    }
}
