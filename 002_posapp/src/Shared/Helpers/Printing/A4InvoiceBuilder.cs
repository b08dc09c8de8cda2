/*
 * Turns a Sale, or a Return copied into a Sale, into a list of fixed-size WPF Grid pages for
 * printing or preview. The sale's items become numbered rows, which go to A4PageFit.Build along
 * with a callback, BuildPage, that lays out one slice of them. The first page carries the title,
 * status, metadata and customer card. Every page carries its slice of the items table and a
 * footer. The last page carries the total, the oil-change box and the signature lines. Cashier
 * names and oil-change records are read through short-lived database scopes from
 * App.ServiceProvider, and any failure there simply leaves that value or section out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

/// توليد فواتير A4 — نفس ثيم الحراري (InvoiceComponents) بحجم 210 مم، صفحات متعددة
/// عند تَجاوز سِعة الصفحة الأولى، وأعمدة مَضغوطة بنسب الصفحة.
public static class A4InvoiceBuilder
{
    /// فاتورة بيع (صفحة واحدة أو أكثر).
    public static Grid CreateInvoice(Sale sale)
    {
        // Builds every page and keeps only the first, so callers get one Grid even when the
        // invoice runs over several pages.
        var pages = CreateInvoicePages(sale);
        return pages.First();
    }

    /// كل صفحات فاتورة البيع (Grid لكل صفحة) — للطباعة والمعاينة.
    public static List<Grid> CreateInvoicePages(Sale sale) => BuildPages(sale, isReturn: false);

    /// فاتورة مَرتجع (صفحة واحدة أو أكثر).
    public static Grid CreateReturnInvoice(Return returnRecord)
    {
        var pages = CreateReturnInvoicePages(returnRecord);
        return pages.First();
    }

    /// <summary>
    /// Return invoices reuse the sale layout: the return is copied into a temporary Sale and
    /// flagged, so titles, colours and labels switch to the return wording.
    /// </summary>
    public static List<Grid> CreateReturnInvoicePages(Return returnRecord)
        => BuildPages(ConvertReturnToSale(returnRecord), isReturn: true);

    /// بناء الصفحات لكائن Sale واحد (يُستخدم من الفاتورة أو المعاينة).
    private static List<Grid> BuildPages(Sale sale, bool isReturn)
    {
        // The cashier name is looked up once here and captured by the page callback, so a
        // multi-page invoice costs one query rather than one per page.
        var cashierName = ResolveCashierName(sale.UserId);
        // The split-payment method passes 2 as paymentRowCount because its first page adds a
        // separate payment breakdown row below the metadata row; other methods add no such row.
        return A4PageFit.Build(
            ConvertItems(sale.Items),
            slice => BuildPage(sale, slice, isReturn, cashierName),
            paymentRowCount: sale.PaymentMethod == "متعدد" ? 2 : 0);
    }

    /// بناء صفحة واحدة (Header + البيانات + الجدول + الإجمالي + التذييل). الصفحة الأولى
    /// تحوي ترويسة الفاتورة/العميل، والأخيرة تحوي الإجمالي/التوقيعات/نبذة زيت التغيير.
    private static Grid BuildPage(Sale sale, SmartItemsTable.PageSlice slice, bool isReturn, string cashierName)
    {
        // 794 x 1123 is A4 (210 x 297 mm) in WPF device-independent units at 96 per inch; the same
        // size is reused for Measure and Arrange below.
        var grid = new Grid
        {
            Width = 794, Height = 1123,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };
        // With 40 on each side, the content width is 794 − 80 = 714, which is the width later
        // passed to SmartItemsTable.Build.
        var root = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };

        // Returns use the danger colour for both accents, while sales use brand for section
        // headers and warning for the total box.
        var color = isReturn ? InvoiceComponents.DocColor.Danger : InvoiceComponents.DocColor.Brand;
        var refColor = isReturn ? InvoiceComponents.DocColor.Danger : InvoiceComponents.DocColor.Warning;

        // رأس الصفحة مع رقم الصفحة، والـ QR في الصفحة الأولى فقط.
        var pageLabel = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        // Only the first page gets a QR code, holding the invoice number, date and total joined by
        // pipes after an INV: prefix; later pages get a compact header instead.
        var qrPayload = slice.IsFirstPage
            ? $"INV:{sale.InvoiceNumber}|{InvoiceTheme.DateTime(sale.SaleDate)}|{InvoiceTheme.Money(sale.TotalAmount)}"
            : null;
        root.Children.Add(InvoiceComponents.Header(pageLabel, compact: !slice.IsFirstPage, qrPayload: qrPayload));

        if (slice.IsFirstPage)
        {
            // عُنوان المستند + شِارة الحالة.
            var docTitle = isReturn ? "فاتورة مَرتجع" : "فاتورة بيع";
            root.Children.Add(InvoiceComponents.DocumentTitle(docTitle, color));

            // A null or empty status text, which ResolveStatus produces for a null payment method,
            // skips the badge entirely.
            var (statusText, statusColor) = ResolveStatus(sale, isReturn);
            if (!string.IsNullOrEmpty(statusText))
            {
                var badge = InvoiceComponents.StatusBadge(statusText, statusColor);
                if (badge is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 0, 8);
                root.Children.Add(badge);
            }

            // Split payments show three metadata cells and put their breakdown on its own row; any
            // other method fits as a fourth cell in the same row.
            if (sale.PaymentMethod == "متعدد")
            {
                root.Children.Add(InvoiceComponents.MetadataRow(new[]
                {
                    (isReturn ? "رَقم المرتجع" : "رَقم الفاتورة", sale.InvoiceNumber ?? "—"),
                    ("التَّاريخ", InvoiceTheme.DateTime(sale.SaleDate)),
                    ("الكاشير", cashierName ?? "—")
                }));
                root.Children.Add(InvoiceComponents.PaymentBreakdownRow("طريقة الدَّفع", GetPaymentMethodText(sale)));
            }
            else
            {
                root.Children.Add(InvoiceComponents.MetadataRow(new[]
                {
                    (isReturn ? "رَقم المرتجع" : "رَقم الفاتورة", sale.InvoiceNumber ?? "—"),
                    ("التَّاريخ", InvoiceTheme.DateTime(sale.SaleDate)),
                    ("الكاشير", cashierName ?? "—"),
                    ("طريقة الدَّفع", GetPaymentMethodText(sale))
                }));
            }

            // بيانات العميل إن وُجد (عميل مُسجَّل أو اسم زَبون في الفاتورة).
            if (sale.Customer != null || !string.IsNullOrWhiteSpace(sale.CustomerName))
            {
                // Shown when there is either a registered customer or just a typed name on the
                // invoice; a phone number alone does not trigger the card.
                root.Children.Add(BuildCustomerInfo(sale));
            }
        }

        // قسم المنتجات + الأعمدة المضغوطة.
        var total = sale.Items?.Count ?? 0;
        // When the items do not all fit on this page, the title shows this slice's FromIndex and
        // ToIndex against the full count. For example, 30 items with 5 on this slice gives 30 > 5
        // and the range form; a single page shows only the count.
        var sectionTitle = total > slice.Items.Count
            ? $"المنتجات ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(total)})"
            : $"المنتجات ({InvoiceTheme.Int(total)})";
        root.Children.Add(InvoiceComponents.SectionHeader(sectionTitle, "📦", color));
        var table = new TableConfig { HeaderColor = color, ZebraRows = true };
        // A4PackColumns.Apply adjusts the table configuration before the slice is drawn at the 714
        // content width.
        root.Children.Add(SmartItemsTable.Build(slice.Items, A4PackColumns.Apply(table), 714));

        if (slice.IsLastPage)
        {
            // صندوق الإجمالي مع المبلغ كتابةً.
            string words = "";
            // If spelling the amount in words fails, the text stays empty instead of aborting the
            // whole page.
            try { words = InvoiceTheme.AmountInWords(sale.TotalAmount); } catch { }
            // The discount line appears only for a positive discount, and tax is never passed.
            root.Children.Add(InvoiceComponents.TotalBox(
                total: sale.TotalAmount,
                amountInWords: words,
                discount: sale.DiscountAmount > 0 ? sale.DiscountAmount : null,
                tax: null,
                color: refColor,
                totalLabel: isReturn ? "إجمالي المُسترَدّ" : "الإجمالي"));

            // نبذة زيت التغيير (للفواتير العادية) — تظهر في الصفحة الأخيرة.
            if (!isReturn)
                AddOilChangeSection(root, sale);

            // Returns get two signature boxes, the receiver and the shop stamp; sales get three,
            // adding the customer's signature.
            if (isReturn)
                root.Children.Add(InvoiceComponents.SignatureRow("تَوقيع المُستلِم", "خَتم المحل"));
            else
                root.Children.Add(InvoiceComponents.SignatureRow("تَوقيع المُسلِّم", "خَتم المحل", "تَوقيع الزبون"));
        }

        root.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));
        grid.Children.Add(root);

        // Measuring and arranging at the fixed page size forces layout now, so the grid has real
        // sizes while it sits outside any window.
        grid.Measure(new System.Windows.Size(794, 1123));
        grid.Arrange(new Rect(0, 0, 794, 1123));
        grid.UpdateLayout();
        return grid;
    }

    /// عَرض بيانات العميل في بطاقة المستند (لا في قسم البائع).
    private static UIElement BuildCustomerInfo(Sale sale)
    {
        // The registered customer's fields win, then the name and phone typed on the invoice, then
        // a dash.
        string name = sale.Customer?.Name ?? sale.CustomerName ?? "—";
        string phone = sale.Customer?.Phone ?? sale.CustomerPhone ?? "—";
        // The remaining debt is shown only for a registered customer, giving a three-cell row
        // instead of two.
        string? balance = null;
        if (sale.Customer != null)
            balance = InvoiceTheme.Currency(sale.Customer.Balance);

        var items = balance != null
            ? new[] { ("اسم الزَّبون", name), ("الهاتف", phone), ("الدين الباقي", balance) }
            : new[] { ("اسم الزَّبون", name), ("الهاتف", phone) };

        return InvoiceComponents.MetadataRow(items);
    }

    /// نَبذة زيت التغيير داخل فواتير البيع — تُحمَّل من قاعدة البيانات.
    private static void AddOilChangeSection(StackPanel parent, Sale sale)
    {
        try
        {
            // Each call opens its own scope, so the DbContext is disposed when the method ends;
            // the query is read-only through AsNoTracking.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Takes the first oil-change record tied to this sale's Id and loads its vehicle for
            // the name; no record means no header and no box.
            var record = db.OilChangeRecords.AsNoTracking()
                .Include(o => o.Vehicle)
                .FirstOrDefault(o => o.SaleId == sale.Id);
            if (record == null) return;

            // Unit suffix appended to every odometer and distance value below.
            var odo = "كم";
            parent.Children.Add(InvoiceComponents.SectionHeader("بيانات تَغيير الزَّيت", "🛢️", InvoiceComponents.DocColor.Warning));

            // A 3-column by 2-row grid with equal star-sized columns and auto-height rows, filled
            // cell by cell by AddOilField.
            var grid = new Grid();
            for (int i = 0; i < 3; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddOilField(grid, 0, 0, "السيارة", record.Vehicle?.Name ?? "—");
            AddOilField(grid, 0, 1, "العَدّاد الحالي", $"{record.CurrentOdometer} {odo}");
            AddOilField(grid, 0, 2, "التَّغيير القادم", record.NextChangeOdometer.HasValue ? $"{record.NextChangeOdometer.Value} {odo}" : "—");

            // Lists only the filters that were changed; when both were changed, the two labels are
            // joined with " + ", and when neither was, a dash is shown.
            var filters = new List<string>();
            if (record.ChangedOilFilter) filters.Add("فلتر زيت");
            if (record.ChangedAirFilter) filters.Add("فلتر هواء");
            AddOilField(grid, 1, 0, "ما تَم تَغييره", filters.Count > 0 ? string.Join(" + ", filters) : "—");
            AddOilField(grid, 1, 1, "المسافة المسموحة", record.OilChangeInterval.HasValue ? $"{record.OilChangeInterval.Value} {odo}" : "—");
            AddOilField(grid, 1, 2, "تاريخ الخدمة", InvoiceTheme.Date(record.CreatedAt));

            var wrapper = new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.WarningBg),
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.Warning),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };
            parent.Children.Add(wrapper);
        }
        catch { /* لا نَعرض القسم إذا فشل التحميل */ }
    }

    /// <summary>
    /// Places a small centred label above a larger bold value in the given row and column of the
    /// oil-change grid.
    /// </summary>
    private static void AddOilField(Grid grid, int row, int col, string label, string value)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };
        panel.Children.Add(InvoiceTheme.TextSingle(label, 9, System.Windows.FontWeights.SemiBold, InvoiceTheme.Colors.Warning, TextAlignment.Center));
        // An empty value is shown as a dash so the cell keeps its height.
        var v = string.IsNullOrEmpty(value) ? "—" : value;
        panel.Children.Add(InvoiceTheme.TextSingle(v, 12, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center));
        Grid.SetRow(panel, row);
        Grid.SetColumn(panel, col);
        grid.Children.Add(panel);
    }

    /// يحوّل SaleItems إلى ItemRows بترقيم تَسلسلي يبدأ من 1.
    private static IReadOnlyList<ItemRow> ConvertItems(System.Collections.Generic.ICollection<SaleItem>? items)
    {
        // A sale without items yields no rows, and the table is then built from an empty slice.
        if (items == null) return Array.Empty<ItemRow>();
        // Copied to a list so the collection can be read by position and numbered in its own
        // order.
        var list = items.ToList();
        var rows = new List<ItemRow>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            var it = list[i];
            // Packaging is kept only when there are more than 1 units per pack: 12 units gives
            // note "12" and 12 units, while 0 or 1 gives no note and 1 unit. PiecePrice still
            // receives the raw unit count.
            rows.Add(new ItemRow
            {
                Index = i + 1,
                Barcode = it.ProductBarcode ?? "",
                Name = it.ProductName ?? "",
                Quantity = it.Quantity,
                UnitPrice = it.Price,
                Total = it.Total,
                PackagingNote = it.PackagingUnits > 1 ? it.PackagingUnits.ToString() : null,
                PackagingUnits = it.PackagingUnits > 1 ? it.PackagingUnits : 1,
                PiecePrice = A4PackColumns.Piece(it.Price, it.PackagingUnits)
            });
        }
        return rows;
    }

    /// حالة الفاتورة + لونها.
    private static (string text, InvoiceComponents.DocColor color) ResolveStatus(Sale sale, bool isReturn)
    {
        // Returns always get the return badge, whatever their payment method.
        if (isReturn) return ("فاتورة مَرتجع", InvoiceComponents.DocColor.Danger);
        // Unknown methods show their raw value in a neutral colour; a null method gives empty
        // text, which BuildPage skips.
        return sale.PaymentMethod switch
        {
            "نقدي" => ("مَدفوع نَقداً ✓", InvoiceComponents.DocColor.Success),
            "آجل" => ("بيع آجل (دَين)", InvoiceComponents.DocColor.Warning),
            "خدمات" => ("دفع بِخدمة", InvoiceComponents.DocColor.Brand),
            "متعدد" => ("دفع مُتعدِّد", InvoiceComponents.DocColor.Brand),
            _ => (sale.PaymentMethod ?? "", InvoiceComponents.DocColor.Neutral)
        };
    }

    private static string GetPaymentMethodText(Sale sale)
    {
        // Only positive amounts are listed, so cash 50 plus credit 30 gives two parts joined by "
        // + ". If every amount is zero, the result is an empty string.
        if (sale.PaymentMethod == "متعدد")
        {
            var parts = new List<string>();
            if (sale.CashAmount > 0) parts.Add("نقدي " + InvoiceTheme.Money(sale.CashAmount));
            if (sale.ServiceAmount > 0)
            {
                var svcName = sale.Service?.Name ?? "خدمات";
                parts.Add(svcName + " " + InvoiceTheme.Money(sale.ServiceAmount));
            }
            if (sale.CreditAmount > 0) parts.Add("آجل " + InvoiceTheme.Money(sale.CreditAmount));
            return string.Join(" + ", parts);
        }
        // A service payment names its service when one is loaded; otherwise it falls through to
        // the raw method text.
        if (sale.PaymentMethod == "خدمات" && sale.Service != null)
            return "خدمات: " + sale.Service.Name;
        return sale.PaymentMethod ?? "—";
    }

    /// <summary>
    /// A null id returns null without querying, and an unknown user or a database error also
    /// returns null, which BuildPage shows as a dash.
    /// </summary>
    private static string? ResolveCashierName(int? userId)
    {
        if (userId == null) return null;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId.Value)?.Username;
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps return fields onto sale fields so BuildPage can stay unchanged: ReturnNumber fills
    /// InvoiceNumber and ReturnDate fills SaleDate. Id carries the return's id, but the oil-change
    /// lookup that keys on Sale.Id is never run for returns. Items are copied field by field, and
    /// null items become an empty list.
    /// </summary>
    private static Sale ConvertReturnToSale(Return r) => new()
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
        UserId = r.UserId,
        Items = r.Items?.Select(ri => new SaleItem
        {
            ProductBarcode = ri.ProductBarcode,
            ProductName = ri.ProductName,
            Quantity = ri.Quantity,
            Price = ri.Price,
            PurchasePrice = ri.PurchasePrice,
            PackagingName = ri.PackagingName,
            PackagingUnits = ri.PackagingUnits
        }).ToList() ?? new List<SaleItem>()
    };
}
