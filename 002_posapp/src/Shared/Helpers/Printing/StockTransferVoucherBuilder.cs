/*
 * Turns a stock transfer into a list of fixed-size WPF page grids for printing. CreateVoucherPages
 * looks up the handling user's name once, maps the transfer's items into numbered table rows, and
 * passes those rows to A4PageFit.Build, which calls BuildPage once for each slice of rows.
 * BuildPage picks orange or green styling and wording from the transfer type. It places the title,
 * branch badge and metadata only on the first slice, and the total, notes and signatures only on
 * the last. Each page is measured and arranged before it is returned, so callers receive grids
 * that are already laid out.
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

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// مُنشئ سند تحويل المخزون (وارد/خارج) بنفس تصميم الفواتير.
/// يدعم الترقيم التلقائي (A4PageFit): عندما تتجاوز البنود سعة الصفحة
/// تُطبع صفحات إضافية تتكرر فيها الهيدر، مع ذكر الصفحة
/// الحالية/الإجمالي. العنوان والشارة يتغيران حسب نوع الحركة:
/// - وارد: «سَند تَحويل وَارد» + «استِلام مِن: [الفرع المُقابل]»
/// - خارج: «سَند تَحويل خَارج» + «إخراج إلى: [الفرع المُقابل]»
/// المُوقِّع الموحَّد: المُسلِّم | ختم المحل | المُستلِم.
/// </summary>
public static class StockTransferVoucherBuilder
{
    // ═══════════════════════════════════════════════════════════════
    // API العام
    // ═══════════════════════════════════════════════════════════════
    public static Grid CreateVoucher(StockTransfer transfer) =>
        CreateVoucherPages(transfer).First();

    /// <summary>
    /// The user name is resolved here rather than inside BuildPage, so the database is queried at
    /// most once per voucher however many pages there are.
    /// </summary>
    public static List<Grid> CreateVoucherPages(StockTransfer transfer)
    {
        var userName = ResolveUserName(transfer.UserId);

        // The lambda captures the same transfer and userName for every call, so only the slice
        // differs from page to page.
        var pages = A4PageFit.Build(
            ConvertItems(transfer.Items),
            slice => BuildPage(transfer, slice, userName),
            0);

        return pages;
    }

    // ═══════════════════════════════════════════════════════════════
    // بناء صفحة واحدة (تصميم موحّد)
    // ═══════════════════════════════════════════════════════════════
    private static Grid BuildPage(StockTransfer transfer,
                                  SmartItemsTable.PageSlice slice,
                                  string? userName)
    {
        // The scope comes from a using declaration, so it stays active until BuildPage returns,
        // which covers the measure and arrange at the end.
        using var scope = InvoiceTheme.PurchasePrecision();

        // 794 by 1123 device-independent units is A4 at 96 per inch, and right-to-left flow
        // mirrors the layout so columns and text start from the right.
        var outer = new Grid
        {
            Width = 794,
            Height = 1123,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft
        };

        // The 40-unit side margins leave 794 − 80 = 714 units, the width later passed to
        // SmartItemsTable.Build.
        var stack = new StackPanel
        {
            Margin = new Thickness(40, 28, 40, 28)
        };

        // A single-page voucher shows no page indicator, and the second Header argument is true on
        // every page after the first.
        string? pageIndicator = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        stack.Children.Add(InvoiceComponents.Header(pageIndicator, !slice.IsFirstPage));

        // Only this exact string counts as outbound; null or any other value falls through to the
        // inbound wording and green colour.
        bool isOut = transfer.TransferType == "خروج";
        var docColor = isOut ? InvoiceComponents.DocColor.Warning : InvoiceComponents.DocColor.Success;

        if (slice.IsFirstPage)
        {
            stack.Children.Add(InvoiceComponents.DocumentTitle(
                isOut ? "سَند تَحويل خَارج" : "سَند تَحويل وَارد", docColor));

            var branchBadge = InvoiceComponents.StatusBadge(
                isOut ? $"إخراج إلى: {transfer.BranchName}" : $"استِلام مِن: {transfer.BranchName}",
                docColor);
            // The spacing is applied only when the badge is a FrameworkElement; otherwise the
            // badge is added without it.
            if (branchBadge is FrameworkElement badgeElement)
                badgeElement.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(branchBadge);

            // The user's role label follows the direction, so the same user field is shown as the
            // sender on outbound and the receiver on inbound, with a dash when missing.
            stack.Children.Add(InvoiceComponents.MetadataRow(
                ("رَقم السَّند", transfer.TransferNumber ?? "—"),
                ("التَّاريخ", InvoiceTheme.DateTime(transfer.TransferDate)),
                (isOut ? "المُسلِّم" : "المُستلِم", userName ?? "—"),
                ("نَوع العَملية", isOut ? "خُروج" : "وُرود")));

            // The count covers all transfer items, not just this slice, and is 0 when Items is
            // null.
            stack.Children.Add(InvoiceComponents.MetadataRow(
                ("الفَرع المُقابل", transfer.BranchName ?? "—"),
                ("إجمالي البُنود", InvoiceTheme.Int(transfer.Items?.Count ?? 0)),
                ("القِيمة الكُلِّية", InvoiceTheme.Currency(transfer.TotalAmount))));
        }

        // عنوان قسم البنود
        int totalItemCount = transfer.Items?.Count ?? 0;
        // When the page holds only part of the items, the title shows a range: with 120 items,
        // FromIndex 41 and ToIndex 80 give "(41 − 80 من 120)"; otherwise only the total count
        // appears.
        string sectionTitle = totalItemCount > slice.Items.Count
            ? $"بُنود التَّحويل ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(totalItemCount)})"
            : $"بُنود التَّحويل ({InvoiceTheme.Int(totalItemCount)})";
        stack.Children.Add(InvoiceComponents.SectionHeader(sectionTitle, "📦", docColor));

        // الجدول
        stack.Children.Add(SmartItemsTable.Build(
            slice.Items,
            new TableConfig
            {
                HeaderColor = docColor,
                PriceLabel = "سعر الوَحدة",
                TotalLabel = "القِيمة"
            },
            714));

        // المجاميع + الملاحظات + التوقيعات (آخر صفحة فقط)
        if (slice.IsLastPage)
        {
            // Two auto-width columns keep the label and amount sized to their text; under
            // right-to-left flow column 0, the label, sits rightmost.
            var totalLine = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var totalGrid = new Grid();
            totalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            totalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelBlock = InvoiceTheme.TextSingle(
                "القِيمة الإجمالية:",
                14,
                FontWeights.Bold,
                InvoiceTheme.Colors.TextSecondary,
                TextAlignment.Right);
            Grid.SetColumn(labelBlock, 0);
            totalGrid.Children.Add(labelBlock);

            // The amount uses the warning colour for outbound and the success colour for inbound,
            // matching the border drawn below.
            var amountBlock = InvoiceTheme.TextSingle(
                InvoiceTheme.Currency(transfer.TotalAmount),
                23,
                FontWeights.Bold,
                isOut ? InvoiceTheme.Colors.Warning : InvoiceTheme.Colors.Success,
                InvoiceTheme.AutoAlign(InvoiceTheme.Currency(transfer.TotalAmount)));
            // Under right-to-left flow the left margin is mirrored to the visual right, which puts
            // the 12-unit gap between the amount and its label.
            amountBlock.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(amountBlock, 1);
            totalGrid.Children.Add(amountBlock);

            totalLine.Children.Add(totalGrid);

            // Only the top and bottom edges are drawn, each 2 units thick.
            var totalLineBorder = new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                BorderBrush = new SolidColorBrush(
                    isOut ? InvoiceTheme.Colors.Warning : InvoiceTheme.Colors.Success),
                BorderThickness = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 8, 0, 8),
                Child = totalLine
            };

            stack.Children.Add(totalLineBorder);

            // Null, empty or whitespace-only notes skip the block entirely, and the null-forgiving
            // operators below depend on this check.
            if (!string.IsNullOrWhiteSpace(transfer.Notes))
            {
                var notesStack = new StackPanel();
                notesStack.Children.Add(InvoiceTheme.TextSingle(
                    "📝 مُلاحظات:",
                    10,
                    FontWeights.Bold,
                    InvoiceTheme.Colors.TextSecondary,
                    TextAlignment.Right));
                notesStack.Children.Add(InvoiceTheme.Text(
                    transfer.Notes!,
                    12,
                    null,
                    InvoiceTheme.Colors.TextPrimary,
                    InvoiceTheme.AutoAlign(transfer.Notes!)));

                stack.Children.Add(new Border
                {
                    Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                    BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = notesStack
                });
            }

            // A single-page voucher is both first and last page, so it carries the header block
            // and the signatures together.
            stack.Children.Add(InvoiceComponents.SignatureRow(
                "تَوقيع المُسلِّم",
                "خَتم المحل",
                "تَوقيع المُستلِم"));
        }

        // تذييل
        stack.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

        // Measuring, arranging and updating at full page size gives the returned grid its final
        // layout without placing it in a visible window first.
        outer.Children.Add(stack);
        outer.Measure(new Size(794, 1123));
        outer.Arrange(new Rect(0, 0, 794, 1123));
        outer.UpdateLayout();

        return outer;
    }

    // ═══════════════════════════════════════════════════════════════
    // خرائط
    // ═══════════════════════════════════════════════════════════════
    private static IReadOnlyList<ItemRow> ConvertItems(System.Collections.Generic.ICollection<StockTransferItem>? items)
    {
        // Null items yield an empty row list rather than an exception.
        if (items == null) return Array.Empty<ItemRow>();
        // The copy allows indexed access; Index is the 1-based position in enumeration order, so
        // row numbers continue across pages instead of restarting.
        var list = items.ToList();
        var rows = new List<ItemRow>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            var it = list[i];
            // The total is price times quantity, so a price of 2.50 and a quantity of 4 give
            // 10.00, and a packaging note is set only when PackagingUnits exceeds 1.
            rows.Add(new ItemRow
            {
                Index = i + 1,
                Barcode = it.ProductBarcode ?? "",
                Name = it.ProductName ?? "",
                Quantity = it.Quantity,
                UnitPrice = it.Price,
                Total = it.Price * (decimal)it.Quantity,
                PackagingNote = it.PackagingUnits > 1 ? it.PackagingUnits.ToString() : null
            });
        }
        return rows;
    }

    // ═══════════════════════════════════════════════════════════════
    // محلل أسماء المستخدمين
    // ═══════════════════════════════════════════════════════════════
    private static string? ResolveUserName(int? userId)
    {
        // A null or non-positive id returns null without touching the database, and the voucher
        // then shows a dash.
        if (userId == null || userId.Value <= 0) return null;
        try
        {
            // A fresh scope gives a context that is disposed right after this read, and any
            // failure in the lookup returns null so the voucher still prints.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
            var user = db.Users
                .AsNoTracking()
                .FirstOrDefault(u => u.Id == userId.Value);
            return user?.Username;
        }
        catch
        {
            return null;
        }
    }
}
