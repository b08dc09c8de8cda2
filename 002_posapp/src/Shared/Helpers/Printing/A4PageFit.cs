/*
 * Splits an A4 document's item rows into pages that fit. SmartItemsTable.Paginate slices the rows
 * by count (fewer on the first page when it carries payment rows); each slice is laid out by the
 * builder's page callback. A page whose content runs past the A4 height (long wrapped names, a
 * tall header) makes the slicing reserve more rows and start over, so no page is cut at the
 * bottom. Pages come back laid out at A4 size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

public static class A4PageFit
{
    /// <summary>Most extra rows taken off each page before the pages are accepted as they are.</summary>
    private const int MaxExtraReserve = 20;

    public static List<Grid> Build(IReadOnlyList<ItemRow> items, System.Func<SmartItemsTable.PageSlice, Grid> buildPage,
        int paymentRowCount = 0)
    {
        List<Grid> pages = new();
        for (int extra = 0; extra <= MaxExtraReserve; extra += 2)
        {
            pages = new List<Grid>();
            bool fits = true;
            foreach (var slice in SmartItemsTable.Paginate(items, paymentRowCount + extra))
            {
                var page = buildPage(slice);
                page.Measure(new Size(InvoiceTheme.A4.Width, double.PositiveInfinity));
                if (page.DesiredSize.Height > InvoiceTheme.A4.Height + 0.5) fits = false;
                pages.Add(page);
            }
            // A single row that does not fit alone cannot be helped by more reserve.
            if (fits || items.Count <= 1) break;
        }
        foreach (var page in pages)
        {
            page.Measure(new Size(InvoiceTheme.A4.Width, InvoiceTheme.A4.Height));
            page.Arrange(new Rect(0, 0, InvoiceTheme.A4.Width, InvoiceTheme.A4.Height));
        }
        return pages;
    }
}
