/*
 * Renders the invoice item table as WPF elements and separately splits item lists into numbered
 * pages. Build stacks a header grid from BuildHeader and one grid per item from BuildRow inside a
 * rounded border. Each of these is its own Grid, so the columns line up only because every one
 * calls Layout with the same TableConfig and AddColumns with the same total width. Layout decides
 * which columns exist and their width fractions, LabelOf supplies the header text and
 * ResolveColors the header colours. Paginate only slices the list and numbers the pages; it draws
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing.Theme;

/// <summary>
/// Pure-renderer items table with pagination, built from a list of
/// <see cref="ItemRow"/>.
///
/// Single-page capacity: 26 rows.
/// When paginated: page 1 carries 22 rows, continuation pages 32 rows each.
/// </summary>
public static class SmartItemsTable
{
    /// <summary>
    /// Column structure:
    ///  [#] | الباركود | الاسم | [الشعيش (opt)] | [سعر الحبة (opt)] | الكمية | السعر | الإجمالي
    ///
    /// Optional columns only appear when their <see cref="TableConfig"/> flag is on.
    ///
    /// TableConfig flags control visibility:
    ///  - ShowIndex       → "#"
    ///  - ShowPackaging   → الشعيش (packaging column)
    ///  - ShowPiecePrice  → سعر الحبة (per-piece unit price)
    ///
    /// Headers come from <see cref="TableConfig"/> per-column label fields.
    /// </summary>
    private enum Col { Index, Barcode, Name, Packaging, PiecePrice, Qty, Price, Total }

    /// <summary>
    /// Returns the visible columns in display order with widths as fractions that sum to 1. Showing
    /// either optional column switches on the dense widths so the extra columns fit.
    /// </summary>
    private static List<(Col kind, double width)> Layout(TableConfig cfg)
    {
        // Example without optional columns but with the index: 0.05+0.14+0.41+0.08+0.16+0.16 =
        // 1.00. With both optional columns and the index, the dense widths also sum to 1.00.
        bool densePacked = cfg.ShowPackaging || cfg.ShowPiecePrice;
        var cols = new List<(Col kind, double width)>(8);
        if (cfg.ShowIndex) cols.Add((Col.Index, densePacked ? 0.04 : 0.05));
        cols.Add((Col.Barcode, densePacked ? 0.13 : 0.14));
        cols.Add((Col.Name, densePacked ? 0.34 : 0.41));
        // Packaging right before quantity — reads naturally: "الشعيش: 15"
        if (cfg.ShowPackaging) cols.Add((Col.Packaging, 0.07));
        // Per-piece unit price
        if (cfg.ShowPiecePrice) cols.Add((Col.PiecePrice, 0.10));
        cols.Add((Col.Qty, 0.08));
        cols.Add((Col.Price, densePacked ? 0.12 : 0.16));
        cols.Add((Col.Total, densePacked ? 0.12 : 0.16));

        // Normalising keeps the fractions at a total of 1 when only one optional column is on. For
        // example, packaging alone with the index sums to 0.90, so Name becomes 0.34/0.90 ≈ 0.378
        // of the width.
        double sum = 0;
        foreach (var c in cols) sum += c.width;
        if (sum <= 0) sum = 1;
        var normalized = new List<(Col, double)>(cols.Count);
        foreach (var c in cols) normalized.Add((c.kind, c.width / sum));
        return normalized;
    }

    /// <summary>
    /// Any column not listed, which in practice is only Total, falls through to TotalLabel.
    /// </summary>
    private static string LabelOf(Col kind, TableConfig cfg) => kind switch
    {
        Col.Index => "#",
        Col.Barcode => cfg.BarcodeLabel,
        Col.Name => cfg.NameLabel,
        Col.Packaging => cfg.PackagingLabel,
        Col.PiecePrice => cfg.PiecePriceLabel,
        Col.Qty => cfg.QtyLabel,
        Col.Price => cfg.PriceLabel,
        _ => cfg.TotalLabel,
    };

    /// <summary>
    /// Character caps used only when WrapNames is off; with wrapping on, the full text is shown.
    /// </summary>
    const int MAX_NAME_CHARS = 60;
    const int MAX_BARCODE_CHARS = 18;

    /// <summary>
    /// Returns a single bordered element, with the header first and then the rows in list order.
    /// Zebra striping is based on each row's position in the given list, not on ItemRow.Index.
    /// Because of this it restarts for every list passed in, such as each page slice.
    /// </summary>
    public static UIElement Build(IReadOnlyList<ItemRow> items, TableConfig config, double totalWidth = 0, double? availableWidth = null)
    {
        // Callers give the width as totalWidth or availableWidth; without either the table takes
        // the A4 content width.
        totalWidth = availableWidth ?? (totalWidth > 0 ? totalWidth : InvoiceTheme.EffectiveWidth);
        var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        panel.Children.Add(BuildHeader(config, totalWidth));

        for (int i = 0; i < items.Count; i++)
        {
            // With striping on, the 2nd, 4th, 6th… rows of the list get StripeBg and the others
            // White.
            bool stripe = config.ZebraRows && (i % 2 == 1);
            panel.Children.Add(BuildRow(items[i], stripe, totalWidth, config));
        }

        var wrapper = new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = panel,
            Margin = new Thickness(0, 0, 0, 8),
            FlowDirection = FlowDirection.RightToLeft,
        };
        return wrapper;
    }

    /// <summary>
    /// Builds the header as a standalone row using the same Layout and AddColumns as the item rows,
    /// so its columns match them when given the same config and width.
    /// </summary>
    public static UIElement BuildHeader(TableConfig config, double totalWidth)
    {
        (Color bg, Color fg, Color ringColor) = ResolveColors(config.HeaderColor);

        var grid = new Grid
        {
            Background = new SolidColorBrush(bg),
            FlowDirection = FlowDirection.RightToLeft,
        };
        var layout = Layout(config);
        AddColumns(grid, totalWidth, layout);
        for (int i = 0; i < layout.Count; i++)
        {
            string label = LabelOf(layout[i].kind, config);
            AddHeaderCell(grid, col: i, text: label,
                align: TextAlignment.Center, fg: fg);
        }

        var header = new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
            FlowDirection = FlowDirection.RightToLeft,
        };
        return header;
    }

    /// <summary>
    /// Builds one item row as its own Grid with the shared column layout. The switch fills each
    /// cell according to the column kind, so the cell order always follows Layout.
    /// </summary>
    private static UIElement BuildRow(ItemRow item, bool stripe, double totalWidth, TableConfig cfg)
    {
        var grid = new Grid
        {
            Background = stripe
                ? new SolidColorBrush(InvoiceTheme.Colors.StripeBg)
                : new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft,
        };
        var layout = Layout(cfg);
        AddColumns(grid, totalWidth, layout);

        for (int i = 0; i < layout.Count; i++)
        {
            switch (layout[i].kind)
            {
                case Col.Index:
                {
                    // The number comes from item.Index, not from the row's position, so numbering
                    // continues across page slices.
                    string indexText = InvoiceTheme.Int(item.Index);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        indexText, 11, FontWeights.SemiBold,
                        InvoiceTheme.Colors.TextMuted,
                        InvoiceTheme.AutoAlign(indexText)), 4);
                    break;
                }

                case Col.Barcode:
                {
                    // When WrapNames is set, WPF shows the whole barcode across several lines.
                    // Otherwise it is cut to 18 characters and kept on one line.
                    string raw = cfg.WrapNames
                        ? item.Barcode ?? ""
                        : InvoiceTheme.Truncate(item.Barcode, MAX_BARCODE_CHARS);
                    AddCell(grid, i, InvoiceTheme.Text(
                        raw, 11, color: InvoiceTheme.Colors.TextSecondary,
                        align: InvoiceTheme.AutoAlign(raw), single: !cfg.WrapNames), 4);
                    break;
                }

                case Col.Name:
                {
                    // Without wrapping, the name is cut to 60 characters and then trimmed with an
                    // ellipsis if it still exceeds the column width.
                    string raw2 = cfg.WrapNames
                        ? item.Name ?? ""
                        : InvoiceTheme.Truncate(item.Name, MAX_NAME_CHARS);
                    var nameStack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
                    var nameText = InvoiceTheme.Text(
                        raw2, fontSize: 11, fontWeight: FontWeights.SemiBold,
                        color: InvoiceTheme.Colors.TextPrimary,
                        align: TextAlignment.Center, single: false);
                    if (cfg.WrapNames) nameText.TextWrapping = TextWrapping.Wrap;
                    else nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                    nameStack.Children.Add(nameText);
                    // The packaging note appears under the name only while the packaging column is
                    // hidden, so that information is still printed without being shown twice.
                    if (!cfg.ShowPackaging && !string.IsNullOrEmpty(item.PackagingNote))
                        nameStack.Children.Add(InvoiceTheme.TextSingle(
                            item.PackagingNote, 9, color: InvoiceTheme.Colors.TextMuted,
                            align: TextAlignment.Center));
                    AddCell(grid, i, nameStack, 6);
                    break;
                }

                case Col.Packaging:
                {
                    // Plain piece count
                    string pkg = InvoiceTheme.Int(item.PackagingUnits > 0 ? item.PackagingUnits : 1);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        pkg, 11, color: InvoiceTheme.Colors.TextSecondary,
                        align: TextAlignment.Center), 4);
                    break;
                }

                case Col.PiecePrice:
                {
                    string pp = InvoiceTheme.Money(item.PiecePrice);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        pp, 11, color: InvoiceTheme.Colors.TextSecondary,
                        align: InvoiceTheme.AutoAlign(pp)), 4);
                    break;
                }

                case Col.Qty:
                {
                    string qty = InvoiceTheme.QtySmart(item.Quantity);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        qty, 11, FontWeights.SemiBold,
                        InvoiceTheme.Colors.TextPrimary,
                        InvoiceTheme.AutoAlign(qty)), 4);
                    break;
                }

                case Col.Price:
                {
                    string price = InvoiceTheme.Money(item.UnitPrice);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        price, 11, color: InvoiceTheme.Colors.TextSecondary,
                        align: InvoiceTheme.AutoAlign(price)), 4);
                    break;
                }

                default: // Total
                {
                    string total = InvoiceTheme.Money(item.Total);
                    AddCell(grid, i, InvoiceTheme.TextSingle(
                        total, 11, FontWeights.Bold,
                        InvoiceTheme.Colors.TextPrimary,
                        InvoiceTheme.AutoAlign(total)), 4);
                    break;
                }
            }
        }

        // The thin bottom border separates consecutive rows, and MinHeight keeps short rows at 22
        // units even when the cells are small.
        var rowWrapper = new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            Child = grid,
            MinHeight = 22, // compact for dense layout
        };
        return rowWrapper;
    }

    private static void AddColumns(Grid grid, double totalWidth,
        List<(Col kind, double width)> layout)
    {
        // Two units are subtracted, matching the 1-unit left and right borders of the wrapper in
        // Build. Each column then receives a fixed width of contentWidth × its fraction.
        double contentWidth = totalWidth - 2;
        foreach (var (_, widthPct) in layout)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(contentWidth * widthPct),
            });
    }

    /// <summary>
    /// A label containing '\n' is rendered as multi-line text with a 13-unit line height so that
    /// two-line labels stay compact. Any other label is rendered single-line, and a null label
    /// becomes an empty string.
    /// </summary>
    private static void AddHeaderCell(Grid grid, int col, string text,
        TextAlignment align, Color fg)
    {
        bool wrap = text != null && text.IndexOf('\n') >= 0;
        var tb = wrap
            ? InvoiceTheme.Text(text, 11, FontWeights.Bold,
                fg, align, single: false)
            : InvoiceTheme.TextSingle(text ?? "", 11, FontWeights.Bold,
                fg, align);
        if (wrap)
        {
            tb.LineHeight = 13;
        }

        var border = new Border
        {
            Padding = new Thickness(4, 4, 4, 4),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(col == 0 ? 0 : .5, 0, 0, 0), // RTL: divider before this cell
            Child = tb,
        };
        Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }

    private static void AddCell(Grid grid, int col, UIElement content,
        double padHorizontal = 4)
    {
        // The border stretches to the full row height, so the column dividers run top to bottom
        // even when a neighbouring cell, such as a wrapped name, is taller.
        var border = new Border
        {
            Padding = new Thickness(padHorizontal, 3, padHorizontal, 3),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(col == 0 ? 0 : .5, 0, 0, 0), // RTL: divider before this cell
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = content,
        };
        // Override child valignment inside stretched border
        if (content is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(border, col);
        grid.Children.Add(border);
    }

    /// <summary>Header colour triple — background, foreground, tint ring.</summary>
    private static (Color bg, Color fg, Color ring) ResolveColors(InvoiceComponents.DocColor color)
        => color switch
        {
            InvoiceComponents.DocColor.Brand => (InvoiceTheme.Colors.BrandPrimary, InvoiceTheme.Colors.TextWhite,
                InvoiceTheme.Colors.BrandPrimary),                           // white text
            InvoiceComponents.DocColor.Success => (InvoiceTheme.Colors.Success, InvoiceTheme.Colors.TextWhite,
                InvoiceTheme.Colors.Success),
            InvoiceComponents.DocColor.Danger => (InvoiceTheme.Colors.Danger, InvoiceTheme.Colors.TextWhite,
                InvoiceTheme.Colors.Danger),
            InvoiceComponents.DocColor.Warning => (InvoiceTheme.Colors.Warning, InvoiceTheme.Colors.TextWhite,
                InvoiceTheme.Colors.Warning),
            _ => (InvoiceTheme.Colors.HeaderBg, InvoiceTheme.Colors.TextPrimary,
                InvoiceTheme.Colors.BorderSoft),
        };

    /// <summary>
    /// Page slicing: up to 26 rows (less the reserved slots) fit on a single
    /// page. Otherwise page 1 takes 22 rows (less the reserved slots) and
    /// continuation pages take 32 rows each.
    /// </summary>
    public static IList<PageSlice> Paginate(IReadOnlyList<ItemRow> items, int reserveFirstPageSlots = 0)
    {
        // Produces at least one slice. FromIndex and ToIndex are 1-based inclusive positions in
        // the whole list, except that the empty case reports 0 and 0.
        var slices = new List<PageSlice>();
        if (items.Count == 0)
        {
            // Empty invoice — single page with zero items.
            slices.Add(new PageSlice { Items = items, PageNumber = 1, TotalPages = 1, IsFirstPage = true, IsLastPage = true, FromIndex = 0, ToIndex = 0 });
            return slices;
        }

        // Reserved slots reduce both caps, and Math.Max keeps each cap at least one row even when
        // the reserve exceeds it.
        int firstPageCap = Math.Max(1, 26 - reserveFirstPageSlots);
        int contPageCap  = Math.Max(1, 22 - reserveFirstPageSlots);
        const int footerCap = 32; // rows per continuation page

        // Example with no reserve: 26 items give a single page showing items 1–26.
        if (items.Count <= firstPageCap)
        {
            // Single page carries everything.
            slices.Add(new PageSlice
            {
                Items = items,
                PageNumber = 1,
                TotalPages = 1,
                IsFirstPage = true,
                IsLastPage = true,
                FromIndex = 1,
                ToIndex = items.Count,
            });
            return slices;
        }

        // When the items do not fit on one page, page 1 takes contPageCap rows. Example with 30
        // items and no reserve: page 1 holds 22, remaining = 8, and totalPages = 1 + ceil(8/32) =
        // 2, so page 2 holds items 23–30.
        int remaining = items.Count - contPageCap;       // items that go onto continuation pages
        int totalPages = 1 + (int)Math.Ceiling((double)remaining / footerCap);

        // Page 1
        slices.Add(new PageSlice
        {
            Items = SubList(items, 0, contPageCap),
            PageNumber = 1,
            TotalPages = totalPages,
            IsFirstPage = true,
            IsLastPage = false,
            FromIndex = 1,
            ToIndex = contPageCap,
        });

        int cursor = contPageCap;
        int pageNum = 2;
        // Each continuation page takes up to 32 rows. The page that reaches the end of the list is
        // marked as the last one, so only the final slice has IsLastPage set.
        while (cursor < items.Count)
        {
            int take = Math.Min(footerCap, items.Count - cursor);
            bool isLast = cursor + take >= items.Count;
            slices.Add(new PageSlice
            {
                Items = SubList(items, cursor, take),
                PageNumber = pageNum,
                TotalPages = totalPages,
                IsFirstPage = false,
                IsLastPage = isLast,
                FromIndex = cursor + 1,
                ToIndex = cursor + take,
            });
            cursor += take;
            pageNum++;
        }

        return slices;
    }

    /// <summary>
    /// Copies the range into a new list and clamps the end to the source length, so a count that
    /// runs past the end yields a shorter list.
    /// </summary>
    private static IReadOnlyList<ItemRow> SubList(IReadOnlyList<ItemRow> source, int start, int count)
    {
        var list = new List<ItemRow>(count);
        int end = Math.Min(start + count, source.Count);
        for (int i = start; i < end; i++) list.Add(source[i]);
        return list;
    }

    /// <summary>
    /// Describes one page: its items, its 1-based number out of TotalPages, first and last flags,
    /// and the item positions it covers.
    /// </summary>
    public class PageSlice
    {
        public IReadOnlyList<ItemRow> Items { get; set; } = Array.Empty<ItemRow>();
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
        public bool IsFirstPage { get; set; }
        public bool IsLastPage { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
    }
}
