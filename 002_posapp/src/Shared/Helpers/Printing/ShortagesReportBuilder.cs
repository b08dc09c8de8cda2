/*
 * Builds the shortages report as WPF visuals in two forms: fixed-size A4 pages and thermal slips.
 * The rows are first grouped into category blocks by GroupOrdered. With merged set, all rows form
 * one block with no category bar. CreateA4 packs the blocks onto pages using an estimated line
 * budget, and FinalizePages must run on the result before it is rendered. CreateThermalPages lays
 * out one tall slip and measures the laid-out height of every row. If the slip is taller than the
 * limit, it rebuilds the rows and cuts them into height-limited sheets. Ink and Paper are frozen
 * brushes shared by every thermal element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// «قائمة النواقص» المطبوعة: صفحات A4 وملصقات حرارية.
/// </summary>
public static class ShortagesReportBuilder
{
    private const double EdgeSafety = 12;

    // ===== عرض أعمدة جدول الملصق =====

    internal const double ThermalNumberCol = 28;
    /// <summary>
    /// Fixed widths, in device-independent units, for the number, price and quantity columns of the
    /// wide thermal table. With the three separators of width 1, they take 141 of the row, and the
    /// name column gets what is left: on a 260-wide content area that is 119.
    /// </summary>
    internal const double ThermalPriceCol = 56;
    internal const double ThermalBoxesCol = 54;

    // ===== وسوم عناصر الملصق =====

    internal const string TagNumber = "shortage-num";
    /// <summary>
    /// Each kind of thermal text block gets its own tag value. Header cells in the wide and narrow
    /// layouts both use TagHead.
    /// </summary>
    internal const string TagName = "shortage-name";
    internal const string TagTypes = "shortage-types";
    internal const string TagPrice = "shortage-price";
    internal const string TagUnit = "shortage-unit";
    internal const string TagBoxes = "shortage-boxes";
    internal const string TagHead = "shortage-head";

    // عناوين عمودي السعر والكمية في الملصق.
    internal const string HeadPrice = "آخر سعر\nشراء";
    /// <summary>
    /// The embedded newline gives a two-line heading in the wide thermal header.
    /// ThermalTableHeaderNarrow replaces it with a space so the heading stays on one line.
    /// </summary>
    internal const string HeadBoxes = "الكمية\nالمطلوبة";

    /// <summary>
    /// سطر الأنواع تحت اسم الصنف: «التسمية: الأنواع».
    /// </summary>
    internal static string FlavorsLine(string flavors) => $"{FlavorsLabel(flavors)}: {flavors}";

    // «باركودات» حين تكون كل الأجزاء أرقاماً، وإلا «الأنواع».
    private static string FlavorsLabel(string flavors)
    {
        // Null is treated as empty. The text is split on the middle dot, and parts that are blank
        // after trimming are dropped. So "123 · 456" gives two parts, and "123 · red" also gives
        // two.
        var parts = (flavors ?? "").Split('·', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // Empty, null or separator-only input gets the generic types label.
        if (parts.Count == 0) return "الأنواع";
        // char.IsDigit accepts any Unicode decimal digit, so Arabic-Indic digits count too. "123 ·
        // 456" gets the barcodes label, while "123 · red" or "12-3" gets the types label.
        return parts.All(x => x.All(char.IsDigit)) ? "باركودات" : "الأنواع";
    }

    /// <summary>
    /// اسم التصنيف إن كانت كل الصفوف من تصنيف واحد معروف، وإلا null.
    /// </summary>
    internal static string HeadingCategory(IList<ShortageReportRow> rows)
    {
        // Trimming before Distinct means null, empty and blank names all become the same empty
        // entry, and "Drinks" and " Drinks" count as one category.
        var cats = rows.Select(r => (r.CategoryName ?? string.Empty).Trim()).Distinct().ToList();
        // No rows gives zero distinct names and more than one category gives several; both return
        // null, so no heading is shown.
        if (cats.Count != 1) return null;
        var c = cats[0];
        // The rejected literal is the same placeholder GroupOrdered uses for uncategorised rows,
        // so a list that is wholly uncategorised shows no category heading.
        return c.Length == 0 || c == "بدون تصنيف" ? null : c;
    }

    // ===== ورقة A4 =====

    private class CategoryBlock
    {
        /// <summary>
        /// An empty CategoryName means the block prints no category bar. Only the merged block from
        /// GroupOrdered has one.
        /// </summary>
        public string CategoryName = "";
        public System.Collections.Generic.List<ShortageReportRow> Rows = new();
    }

    /// <summary>
    /// صفحات A4: ترويسة + عنوان «قائمة النواقص» + جدول #/الصنف/آخر سعر شراء/الكمية المطلوبة،
    /// مع شريط لكل تصنيف وتذييل مرقّم لكل صفحة.
    /// </summary>
    public static System.Collections.Generic.List<Grid> CreateA4(
        System.Collections.Generic.IList<ShortageReportRow> rows, bool merged = false)
    {
        // سطور الصنف التقريبية = سطر الاسم + سطر/سطرا الأنواع (لحساب الارتفاع فوق الصفحة)
        int RowUnits(ShortageReportRow p)
        {
            // These are estimated text lines at about 55 characters per line. For example, a
            // 120-character name needs ceil(120/55) = 3 lines, and a 100-character flavors text
            // needs ceil(109/62) = 2, so the row costs 5 units.
            int nameLines = Math.Max(1, (int)Math.Ceiling((p.ProductName?.Length ?? 0) / 55.0));
            // The 9 added characters cover the label and colon that FlavorsLine prepends, since
            // the types label plus ": " is 9 characters. The flavors line is set smaller, so it
            // fits 62 per line.
            int flav = string.IsNullOrWhiteSpace(p.Flavors) ? 0 : Math.Max(1, (int)Math.Ceiling((p.Flavors.Length + 9) / 62.0));
            // Every row costs at least 2 units. A short name with no flavors is therefore counted
            // as 2, which matches the row's minimum height plus its padding.
            return Math.Max(nameLines + flav, 2);
        }

        // When not merged, blank names are grouped under a placeholder category. Categories are
        // ordered by their summed DailyRate, highest first, then by name. Within a category, rows
        // are ordered by DailyRate descending, then Quantity ascending, then name. For example,
        // rates 3+2 = 5 put that category before one totalling 4.
        var blocks = GroupOrdered(rows, merged);
        // This counts the rows already placed on earlier pages. It is passed to BuildA4Page only
        // in merged mode, so numbering carries on across pages there.
        int startNumber = 0;
        // Rows of the current category already placed on earlier pages, used by a page that
        // opens with a continuation bar.
        int contStart = 0;
        string heading = merged ? HeadingCategory(rows) : null;

        var pages = new System.Collections.Generic.List<Grid>();
        var items = new System.Collections.Generic.List<object>(); // صنف أو عنوان تصنيف
        // The budget is in RowUnits lines. Page 1 gets 33 because it also carries the full header,
        // the title and the metadata row; later pages get 39.
        int budget = 33, used = 0;

        foreach (var block in blocks)
        {
            // لا يُترك عنوان التصنيف وحيداً آخر الصفحة: يُرحل مع أول ثلاثة أصناف
            int catCost = 2;
            int inBlock = 0;
            // The cost to start a category is its 2-unit bar plus its first three rows. If that
            // does not fit, the page is flushed before the bar, so a bar never ends a page with
            // fewer than three of its rows after it.
            int neededWithCat = catCost + block.Rows.Take(3).Sum(RowUnits);
            // The used > 0 guard means an empty page always takes the block, so a block too large
            // for any budget cannot cause an endless loop of empty pages.
            if (used > 0 && used + neededWithCat > budget)
            {
                // Page numbers are 1-based, and the count of pages already built gives the next
                // one.
                pages.Add(BuildA4Page(items, pages.Count + 1, merged ? startNumber : contStart, rows.Count, heading));
                // Only ShortageReportRow items are counted; category header strings do not add to
                // the numbering.
                startNumber += items.Count(x => x is ShortageReportRow);
                // Every flush resets both the item list and the unit counter, and switches to the
                // larger budget for pages after the first.
                items = new System.Collections.Generic.List<object>(); used = 0; budget = 39; contStart = 0;
            }
            if (!string.IsNullOrEmpty(block.CategoryName))
            {
                // The bar costs the same 2 units that catCost reserved above.
                items.Add(block.CategoryName); used += 2;
            }

            foreach (var p in block.Rows)
            {
                int need = RowUnits(p);
                // A single row that does not fit starts a new page. Unlike the bar check, there is
                // no used > 0 guard, so a row larger than the budget still forces a flush, even
                // onto a page that already has only the bar.
                if (used + need > budget)
                {
                    pages.Add(BuildA4Page(items, pages.Count + 1, merged ? startNumber : contStart, rows.Count, heading));
                    startNumber += items.Count(x => x is ShortageReportRow);
                    items = new System.Collections.Generic.List<object>(); used = 0; budget = 39;
                    contStart = inBlock;
                    if (!string.IsNullOrEmpty(block.CategoryName))
                    {
                        // The new page opens with the same category name plus a continuation
                        // suffix, and this also costs 2 units. The page's start number carries
                        // the category's numbering on after this bar.
                        items.Add(block.CategoryName + " (تكملة)"); used += 2;
                    }
                }
                items.Add(p); used += need; inBlock++;
            }
        }
        // This adds the last, partly filled page. A run that ended with a flush has an empty item
        // list here, so no blank page is added.
        if (items.Count > 0) pages.Add(BuildA4Page(items, pages.Count + 1, merged ? startNumber : contStart, rows.Count, heading));
        // Empty input, or a merged list with no rows, still yields one page that shows a zero
        // count.
        if (pages.Count == 0) pages.Add(BuildA4Page(new System.Collections.Generic.List<object>(), 1, 0, 0, heading));

        // تذييل بترقيم الصفحات
        for (int i = 0; i < pages.Count; i++)
        {
            // Footers are added only after every page exists, because each footer needs the final
            // page count. They are appended to the StackPanel that BuildA4Page stores in Tag.
            if (pages[i].Tag is StackPanel pageStack)
                pageStack.Children.Add(InvoiceComponents.PageFooter(i + 1, pages.Count, null));
        }

        return pages;
    }

    private static Grid BuildA4Page(
        System.Collections.Generic.List<object> items,
        int pageNumber,
        int startNumber,
        int totalRows,
        string heading = null)
    {
        // 794 × 1123 is A4 (210 × 297 mm) at 96 device-independent units per inch.
        var page = new Grid
        {
            Width = 794,
            Height = 1123,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft,
        };

        // The side margins of 40 leave 714 units of width, the value BuildTable uses for its
        // columns.
        var stack = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };
        // Only page 1 gets the full header, title and metadata. Later pages get the compact
        // header, which carries the report name as its text.
        bool fullHeader = pageNumber == 1;

        // ترويسة موحدة مع الفواتير:
        stack.Children.Add(InvoiceComponents.Header(fullHeader ? null : "قائمة النواقص", !fullHeader));
        if (fullHeader)
        {
            // With a merged single-category list, the metadata row also shows the category;
            // otherwise it shows only the date and the total item count.
            stack.Children.Add(InvoiceComponents.DocumentTitle("قائمة النواقص", InvoiceComponents.DocColor.Danger));
            stack.Children.Add(heading == null
                ? InvoiceComponents.MetadataRow(("التاريخ", InvoiceTheme.DateTime(DateTime.Now)),
                    ("عدد الأصناف", InvoiceTheme.Int(totalRows)))
                : InvoiceComponents.MetadataRow(("التصنيف", heading),
                    ("التاريخ", InvoiceTheme.DateTime(DateTime.Now)),
                    ("عدد الأصناف", InvoiceTheme.Int(totalRows))));
        }

        // startNumber is the count the first numbered row continues from: 0 gives 1.
        stack.Children.Add(BuildTable(items, startNumber));

        page.Children.Add(stack);
        // The StackPanel is stored in Tag so that CreateA4 can append the footer after all pages
        // are built.
        page.Tag = stack;
        return page;
    }

    /// <summary>يقيس ويرتّب كل صفحة بأبعاد A4.</summary>
    public static void FinalizePages(System.Collections.Generic.IEnumerable<Grid> pages)
    {
        foreach (var page in pages)
        {
            // The pages are never placed in a window, so layout is run by hand at the A4 size.
            // Without it the elements have no size when they are printed or rendered.
            page.Measure(new Size(794, 1123));
            page.Arrange(new Rect(0, 0, 794, 1123));
            page.UpdateLayout();
        }
    }

    private static UIElement BuildTable(System.Collections.Generic.List<object> items, int startNumber)
    {
        // This is the page width minus both 40-unit margins. The header grid and every row grid
        // get the same column widths, so their cells line up.
        double totalWidth = 714;

        var container = new StackPanel();

        var headerGrid = new Grid { Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary) };
        AddCols(headerGrid, totalWidth);
        AddCell(headerGrid, 0, InvoiceTheme.TextSingle("#", 11, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
        AddCell(headerGrid, 1, InvoiceTheme.TextSingle("الصنف", 11, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
        AddCell(headerGrid, 2, InvoiceTheme.TextSingle("آخر سعر شراء", 11, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
        AddCell(headerGrid, 3, InvoiceTheme.TextSingle("الكمية المطلوبة", 11, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
        container.Children.Add(new Border { Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary), Child = headerGrid });

        // The counter starts from startNumber, so in merged mode page 2 continues from the last
        // number on page 1.
        int rowNum = startNumber;
        foreach (var item in items)
        {
            if (item is string catHeader)
            {
                // Every category bar after the first item restarts the row numbers at 1 and the
                // zebra striping with them; a bar that opens the page continues from startNumber.
                if (container.Children.Count > 1) rowNum = 0;
                container.Children.Add(new Border
                {
                    Background = new SolidColorBrush(InvoiceTheme.Colors.StripeBg),
                    BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new Thickness(0, 0.5, 0, 0.5),
                    Padding = new Thickness(4, 3, 4, 3),
                    Child = InvoiceTheme.TextSingle(catHeader, 14, FontWeights.Bold, InvoiceTheme.Colors.BrandPrimary, TextAlignment.Center)
                });
                continue;
            }
            // items holds only category strings and ShortageReportRow objects, so after the string
            // check the cast always succeeds.
            var p = (ShortageReportRow)item;
            rowNum++;

            // Even numbers get the stripe background, so row 1 is white, row 2 is striped, and so
            // on.
            var rowGrid = new Grid { Background = new SolidColorBrush(rowNum % 2 == 0 ? InvoiceTheme.Colors.StripeBg : InvoiceTheme.Colors.White) };
            AddCols(rowGrid, totalWidth);

            AddCell(rowGrid, 0, InvoiceTheme.TextSingle(InvoiceTheme.Int(rowNum), 11, FontWeights.SemiBold, InvoiceTheme.Colors.TextMuted, TextAlignment.Center));

            // اسم الصنف + أنواعه
            var nameStack = new StackPanel();
            nameStack.Children.Add(InvoiceTheme.Text(p.ProductName, 11, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false));
            if (!string.IsNullOrWhiteSpace(p.Flavors))
                nameStack.Children.Add(InvoiceTheme.Text($"{FlavorsLine(p.Flavors)}", 9, null, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center, false));
            AddCell(rowGrid, 1, nameStack);

            // آخر سعر شراء + وحدته تحته
            var priceStack = new StackPanel();
            priceStack.Children.Add(InvoiceTheme.TextSingle(p.LastPriceText, 11, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center));
            // The unit line appears under the price only when the unit text is non-empty.
            if (p.LastPriceUnitText.Length > 0)
                priceStack.Children.Add(InvoiceTheme.TextSingle(p.LastPriceUnitText, 9, null, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            AddCell(rowGrid, 2, priceStack);

            // The quantity is larger and bolder than the other cells, making it the most visible
            // value in the row.
            AddCell(rowGrid, 3, InvoiceTheme.TextSingle(p.ReorderBoxesText, 13, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center));

            container.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                MinHeight = 21,
                Child = rowGrid
            });
        }

        return new Border
        {
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = container,
            Margin = new Thickness(0, 0, 0, 8)
        };
    }

    private static void AddCols(Grid grid, double width)
    {
        // The fractions add up to 1, which splits 714 into about 42.8, 428.4, 128.5 and 114.2 for
        // the number, name, price and quantity columns.
        foreach (var fraction in new[] { 0.06, 0.6, 0.18, 0.16 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width * fraction) });
    }

    // خلية جدول A4 بفاصل أيمن رفيع عدا العمود الأول
    private static void AddCell(Grid grid, int col, UIElement content)
    {
        // Every cell except the one in column 0 gets a 0.5 side border, which draws one thin line
        // between neighbouring cells and none at the table's outer edge.
        var cell = new Border
        {
            Padding = new Thickness(4, 2, 4, 2),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(col == 0 ? 0 : 0.5, 0, 0, 0),
            Child = content
        };
        // Centering is applied to the content, not to the cell border, so the border still fills
        // the cell's height while the text sits in the middle.
        if (content is FrameworkElement fe)
            fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }

    // ===== الملصق الحراري =====

    private static readonly System.Windows.Media.SolidColorBrush Ink =
        Frozen(System.Windows.Media.Colors.Black);
    /// <summary>
    /// Ink and Paper are the only colours on the slip, black and white; they are created once and
    /// shared by every thermal element.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush Paper =
        Frozen(System.Windows.Media.Colors.White);

    /// <summary>تجمّد الفرشاة — تُستعمل مرّات عدة، فالتجميد يسمح بمشاركتها عبر الخيوط.</summary>
    private static SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>عرض المحتوى بين الهامشين الجانبيين.</summary>
    internal static double ThermalInner => ThermalPaper.Width - 2 * ThermalSideMargin;

    /// <summary>الهامش الجانبي للملصق: 20 للورق العريض، وهامش الورق الضيّق غير ذلك.</summary>
    private static double ThermalSideMargin =>
        !ThermalPaper.IsNarrow ? 20.0 : ThermalPaper.MarginHorizontal;

    /// <summary>ملصق واحد بلا تقسيم على أوراق.</summary>
    public static Grid CreateThermal(System.Collections.Generic.IList<ShortageReportRow> rows, bool merged = false)
        => CreateThermalPages(rows, merged, 0)[0];

    /// <summary>
    /// ملصقات حرارية بترويسة متكرّرة لكل ورقة؛ تُقسم الصفوف على أوراق لا يتجاوز ارتفاعها maxHeight،
    /// ولا يُترك شريط التصنيف وحيداً آخر الورقة.
    /// </summary>
    public static System.Collections.Generic.List<Grid> CreateThermalPages(
        System.Collections.Generic.IList<ShortageReportRow> rows, bool merged, double maxHeight)
    {
        // All thermal sheets have the same fixed width; their height comes from the content.
        double w = ThermalPaper.Width;
        // A category heading appears only for a merged list whose rows all share one named
        // category.
        string heading = merged ? HeadingCategory(rows) : null;

        int grand;
        // grand counts every row, and it is the total shown in the header and footer of every
        // sheet.
        var chunks = BuildThermalChunks(rows, merged, out grand);
        // This first sheet holds everything and serves as a measuring pass, since
        // ComposeThermalPage lays it out and fills in ActualHeight for every chunk element.
        var page1 = ComposeThermalPage(chunks, w, 1, 1, grand, "", heading);

        // A maxHeight of 0 or less turns splitting off; CreateThermal relies on this to get a
        // single sheet.
        if (maxHeight <= 0 || page1.DesiredSize.Height <= maxHeight)
            return new System.Collections.Generic.List<Grid> { page1 };

        // ارتفاع كل شريحة كما رُتّبت في صفحة القياس
        var heights = chunks.Select(c => c.Elements.Sum(LaidOutHeight)).ToList();
        // الترويسة ورأس الجدول والتذييل: ما تبقى من ارتفاع صفحة القياس
        double frame = page1.DesiredSize.Height - heights.Sum();
        // يُحجز ارتفاع شريط «تكملة» التصنيف من ميزانية كل ورقة
        double catBarHeight = chunks.FirstOrDefault(c => c.IsCategoryBar) is var ccb && ccb != null
            ? heights[chunks.IndexOf(ccb)] : 0;
        // The budget subtracts the frame, room for a possible continuation bar, and 6 units of
        // slack. The frame is measured on the one-sheet layout, whose footer differs from the
        // continuation note that split sheets carry.
        double budget = maxHeight - frame - catBarHeight - 6;
        // When fewer than 70 units are left per sheet, splitting is abandoned and the one tall
        // sheet is returned.
        if (budget < 70) return new System.Collections.Generic.List<Grid> { page1 };

        // عناصر جديدة للصفحات، فعناصر صفحة القياس لها أب بالفعل
        chunks = BuildThermalChunks(rows, merged, out grand);
        // The rebuilt chunks come from the same rows in the same order, so each measured height is
        // copied to the chunk at the same index.
        for (int i = 0; i < chunks.Count && i < heights.Count; i++)
            chunks[i].Height = heights[i];

        var pageChunks = new System.Collections.Generic.List<System.Collections.Generic.List<ThermalChunk>>();
        var current = new System.Collections.Generic.List<ThermalChunk>();
        double used = 0;
        // Chunks are packed greedily in order. used grows only by each chunk's own height.
        for (int i = 0; i < chunks.Count; i++)
        {
            var c = chunks[i];
            double need = c.Height;
            // A category bar is checked together with the chunk after it, so a bar that would end
            // a sheet moves to the next sheet. Example: budget 300, used 250, bar 20 plus next row
            // 40 gives 310, so a new sheet starts.
            if (c.IsCategoryBar && i + 1 < chunks.Count) need += chunks[i + 1].Height;

            // On an empty sheet the chunk is always placed, so a row taller than the budget gets a
            // sheet of its own instead of looping.
            if (used > 0 && used + need > budget)
            {
                pageChunks.Add(current);
                current = new System.Collections.Generic.List<ThermalChunk>();
                used = 0;
            }
            current.Add(c);
            // Only the chunk's own height is added; the look-ahead height was used only for the
            // check above.
            used += c.Height;
        }
        if (current.Count > 0) pageChunks.Add(current);
        // Empty input still gives one sheet, so CreateThermal's index 0 always exists.
        if (pageChunks.Count == 0) pageChunks.Add(new System.Collections.Generic.List<ThermalChunk>());

        var pages = new System.Collections.Generic.List<Grid>();
        for (int p = 0; p < pageChunks.Count; p++)
        {
            // ورقة تبدأ وسط تصنيف تحمل شريط «تكملة» له
            string continued = "";
            var firstChunk = pageChunks[p].Count > 0 ? pageChunks[p][0] : null;
            // Sheet 1 and sheets that start with a category bar get no continuation bar. In merged
            // mode Category is empty, so no continuation bar is ever added.
            if (p > 0 && firstChunk != null && !firstChunk.IsCategoryBar && !string.IsNullOrEmpty(firstChunk.Category))
                continued = firstChunk.Category;
            // The sheet count is known here because packing is finished, so every sheet can show
            // "n of m".
            pages.Add(ComposeThermalPage(pageChunks[p], w, p + 1, pageChunks.Count, grand, continued, heading));
        }
        return pages;
    }

    /// <summary>الارتفاع المرتّب للعنصر مع هامشيه العلوي والسفلي.</summary>
    private static double LaidOutHeight(UIElement e)
    {
        // Elements that are not FrameworkElements have no Margin, so their desired height is used
        // instead.
        if (e is not FrameworkElement fe) return e.DesiredSize.Height;
        // ActualHeight does not include the margin, so both vertical margins are added to get the
        // space the element takes in the stack.
        return fe.ActualHeight + fe.Margin.Top + fe.Margin.Bottom;
    }

    /// <summary>شريحة: عناصر صف واحد أو شريط تصنيف مع ارتفاعها المقيس.</summary>
    private sealed class ThermalChunk
    {
        /// <summary>
        /// Each chunk holds the visuals for one table row or one category bar; each element can
        /// belong to only one sheet.
        /// </summary>
        public readonly System.Collections.Generic.List<UIElement> Elements = new();
        /// <summary>
        /// Height is copied from the measuring pass, since the fresh elements have not been laid
        /// out yet.
        /// </summary>
        public double Height;
        public bool IsCategoryBar;
        /// <summary>
        /// This is the category of the block the chunk came from. The packing uses it to decide
        /// which continuation bar a sheet needs.
        /// </summary>
        public string Category = "";
    }

    /// <summary>بناء الشرائح من الصفوف.</summary>
    private static System.Collections.Generic.List<ThermalChunk> BuildThermalChunks(
        System.Collections.Generic.IList<ShortageReportRow> rows, bool merged, out int grand)
    {
        var chunks = new System.Collections.Generic.List<ThermalChunk>();
        grand = 0;
        // Blocks and their order come from GroupOrdered, so the chunk order matches the A4 report
        // order.
        var blocks = GroupOrdered(rows, merged);
        foreach (var block in blocks)
        {
            if (!string.IsNullOrEmpty(block.CategoryName))
            {
                var bar = new ThermalChunk { IsCategoryBar = true, Category = block.CategoryName };
                bar.Elements.Add(ThermalCategoryRow(block.CategoryName));
                chunks.Add(bar);
            }
            // num restarts at 1 in each category, while grand keeps counting across all blocks; in
            // merged mode the two stay equal.
            int num = 0;
            foreach (var p in block.Rows)
            {
                num++; grand++;
                var ch = new ThermalChunk { Category = block.CategoryName };
                ch.Elements.Add(ThermalItemRow(p, num));
                chunks.Add(ch);
            }
        }
        return chunks;
    }

    /// <summary>ورقة ملصق: ترويسة + رأس الجدول + الشرائح + التذييل أو إشارة «يتبع».</summary>
    private static Grid ComposeThermalPage(System.Collections.Generic.List<ThermalChunk> chunks, double w,
        int pageNo, int pageCount, int grandTotal, string continuedCategory, string heading)
    {
        // The sheet has a fixed width and no fixed height, so it grows to fit its content.
        var page = new Grid { Width = w, Background = Paper, FlowDirection = FlowDirection.RightToLeft };
        // The vertical padding of 6 above and below is part of the frame measured in
        // CreateThermalPages.
        var stack = new StackPanel { Margin = new Thickness(ThermalSideMargin, 6, ThermalSideMargin, 6) };
        foreach (var el in ThermalHeader(pageNo, pageCount, grandTotal, heading))
            stack.Children.Add(el);

        stack.Children.Add(ThermalTableHeader());
        // A sheet that starts in the middle of a category repeats its bar below the table header,
        // with the continuation suffix.
        if (!string.IsNullOrEmpty(continuedCategory))
            stack.Children.Add(ThermalCategoryRow(continuedCategory + " (تكملة)"));

        foreach (var ch in chunks)
            foreach (var el in ch.Elements)
                stack.Children.Add(el);

        // Only the last sheet gets the total footer; every earlier sheet ends with a note naming
        // the next sheet and the sheet count.
        if (pageNo >= pageCount)
        {
            foreach (var el in ThermalFooter(grandTotal))
                stack.Children.Add(el);
        }
        else
        {
            // Both numbers in the note are formatted the same way as other numbers on the slip.
            stack.Children.Add(Spaced(InvoiceTheme.Text(
                $"⟵ يتبع في الورقة {InvoiceTheme.Int(pageNo + 1)} من {InvoiceTheme.Int(pageCount)}",
                10, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary,
                TextAlignment.Center, false), 6, 0));
        }
        page.Children.Add(stack);
        // Measuring with infinite height lets the sheet report its full content height, which the
        // sheet is then arranged at.
        page.Measure(new Size(w, double.PositiveInfinity));
        page.Arrange(new Rect(0, 0, w, page.DesiredSize.Height));
        // UpdateLayout fills in ActualHeight for every element, which LaidOutHeight reads right
        // after this returns.
        page.UpdateLayout();
        return page;
    }

    private static System.Collections.Generic.List<UIElement> ThermalHeader(int pageNo, int pageCount, int grand, string heading)
    {
        var header = new System.Collections.Generic.List<UIElement>();
        // The title goes at the top of every sheet, so each sheet can be read on its own.
        header.Add(InvoiceTheme.Text("قائمة النواقص", 16, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false));
        // شريط التصنيف الواحد للقائمة المدمجة
        if (heading != null)
        {
            var headLabel = InvoiceTheme.Text(heading, 14, FontWeights.Bold,
                InvoiceTheme.Colors.TextWhite, TextAlignment.Center, false);
            header.Add(new Border
            {
                Background = Ink,
                Padding = new Thickness(6, 3, 6, 4),
                Margin = new Thickness(0, 4, 0, 0),
                Child = headLabel
            });
        }
        // The sheet "n/m" part is added only when there is more than one sheet.
        header.Add(Spaced(InvoiceTheme.Text(
            InvoiceTheme.DateTime(DateTime.Now) + "   ·   " + InvoiceTheme.Int(grand) + " صنف"
            + (pageCount > 1 ? "   ·   ورقة " + InvoiceTheme.Int(pageNo) + "/" + InvoiceTheme.Int(pageCount) : ""),
            10, null, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center, false), 4, 6));
        return header;
    }

    // ===== رأس الجدول وصفوفه على الملصق =====

    private static UIElement ThermalTableHeader()
    {
        TextBlock H(string s)
        {
            var block = InvoiceTheme.Text(s, 9, FontWeights.Bold,
                InvoiceTheme.Colors.TextWhite, TextAlignment.Center, false);
            block.Tag = TagHead;
            return block;
        }
        // On narrow paper the four columns would be too cramped, so the two-row layout takes over.
        if (ThermalPaper.IsNarrow)
            return ThermalTableHeaderNarrow();

        // The separators are drawn in Paper so they show as white lines on the black header band.
        var table = TableGrid(Paper);
        Put(table, 0, H("#"));
        Put(table, 2, H("الصنف"));
        Put(table, 4, H(HeadPrice));
        Put(table, 6, H(HeadBoxes));

        // The header has a full border; item rows below it leave out their top border, so there is
        // a single line between them.
        return new Border { Background = Ink, BorderBrush = Ink, BorderThickness = new Thickness(1), Child = table };
    }

    private static UIElement ThermalItemRow(ShortageReportRow r, int number)
    {
        // The row layout must match the header chosen in ThermalTableHeader, and both test the
        // same paper setting.
        if (ThermalPaper.IsNarrow)
            return ThermalItemRowNarrow(r, number);

        // Item rows use Ink separators on white, the reverse of the header.
        var table = TableGrid(Ink);

        var numBlock = InvoiceTheme.TextSingle(InvoiceTheme.Int(number), 11, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center);
        numBlock.Tag = TagNumber;
        Put(table, 0, numBlock);

        var nameStack = new StackPanel();
        var nameBlock = InvoiceTheme.Text(r.ProductName, 11, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
        nameBlock.Tag = TagName;
        nameStack.Children.Add(nameBlock);
        if (!string.IsNullOrWhiteSpace(r.Flavors))
        {
            var flavorsBlock = InvoiceTheme.Text($"{FlavorsLine(r.Flavors)}", 10, FontWeights.SemiBold,
                InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
            flavorsBlock.Tag = TagTypes;
            flavorsBlock.Margin = new Thickness(0, 2, 0, 0);
            // A fixed line height with BlockLineHeight keeps long flavors text that wraps evenly
            // spaced.
            flavorsBlock.LineHeight = 14;
            flavorsBlock.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
            nameStack.Children.Add(flavorsBlock);
        }
        Put(table, 2, nameStack);

        var priceStack = new StackPanel();
        var priceBlock = InvoiceTheme.Text(r.LastPriceText, 11, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
        priceBlock.Tag = TagPrice;
        priceStack.Children.Add(priceBlock);
        // The unit line under the price appears only when the unit text is non-empty.
        if (r.LastPriceUnitText.Length > 0)
        {
            var unitBlock = InvoiceTheme.Text(r.LastPriceUnitText, 9, null,
                InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
            unitBlock.Tag = TagUnit;
            priceStack.Children.Add(unitBlock);
        }
        Put(table, 4, priceStack);

        var reorderBlock = InvoiceTheme.TextSingle(r.ReorderBoxesText, 14, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center);
        reorderBlock.Tag = TagBoxes;
        Put(table, 6, reorderBlock);

        // Left, right and bottom borders only, so rows stacked under the header form a grid with
        // no doubled lines.
        return new Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Background = Paper,
            MinHeight = 24,
            Child = table
        };
    }

    private static UIElement ThermalCategoryRow(string name)
    {
        // Category bars use the same side and bottom borders as item rows, so they fit into the
        // table without a gap.
        return new Border
        {
            Background = Ink,
            BorderBrush = Ink,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Padding = new Thickness(6, 3, 6, 3),
            Child = InvoiceTheme.Text(name, 11, FontWeights.Bold,
                InvoiceTheme.Colors.TextWhite, TextAlignment.Center, false)
        };
    }

    private static System.Collections.Generic.List<UIElement> ThermalFooter(int grand)
    {
        // The footer appears only on the last sheet and repeats the grand total shown in the
        // header.
        return new System.Collections.Generic.List<UIElement>
        {
            // إجمالي الأصناف + اسم المنظومة
            Spaced(InvoiceTheme.Text("إجمالي النواقص: " + InvoiceTheme.Int(grand) + " صنف",
                11, FontWeights.Bold, InvoiceTheme.Colors.TextPrimary,
                TextAlignment.Center, false), 8, 0),
            InvoiceTheme.Text("منظومة المنارة", 9, null,
                InvoiceTheme.Colors.TextMuted, TextAlignment.Center, false)
        };
    }

    // ===== أنماط مشتركة بين صفوف الملصّق =====

    /// <summary>شبكة جدول الملصق: أربعة أعمدة بينها فواصل بعرض 1.</summary>
    private static Grid TableGrid(Brush separatorBrush)
    {
        // There are seven columns: four content columns at even indexes and three separators of
        // width 1 at indexes 1, 3 and 5.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ThermalNumberCol) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ThermalPriceCol) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ThermalBoxesCol) });
        // The separators are Borders stretched down the full row height, drawn in whichever brush
        // the caller passes.
        foreach (var col in new[] { 1, 3, 5 })
        {
            var separator = new Border { Background = separatorBrush };
            Grid.SetColumn(separator, col);
            grid.Children.Add(separator);
        }
        return grid;
    }

    /// <summary>وضع عنصر في خلية بحشوة 3، محاذىً عمودياً للوسط أو للأعلى.</summary>
    private static void Put(Grid grid, int col, FrameworkElement content, bool top = false)
    {
        // Alignment is set on the content; the padded cell around it still fills the grid column.
        content.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center;
        var cell = new Border { Child = content, Padding = new Thickness(3) };
        Grid.SetColumn(cell, col);
        grid.Children.Add(cell);
    }

    private static FrameworkElement Spaced(FrameworkElement e, double top, double bottom = 0)
    {
        // The whole margin is replaced, so any horizontal margin set earlier is lost.
        e.Margin = new Thickness(0, top, 0, bottom);
        return e;
    }

    // ===== الورق الضيق: صف بطبقتين =====

    // الطبقة العليا [# | الصنف] والسفلى [آخر سعر شراء | الكمية المطلوبة].
    private static double NarrowHalfCell =>
        // نصف عرض المحتوى بعد الفاصل، ناقص حشوة الخلية
        (ThermalPaper.ContentWidth - 2 - 1) / 2 - 6;

    private static UIElement ThermalTableHeaderNarrow()
    {
        TextBlock H(string s)
        {
            var block = InvoiceTheme.Text(s, 9, FontWeights.Bold,
                InvoiceTheme.Colors.TextWhite, TextAlignment.Center, false);
            block.Tag = TagHead;
            return block;
        }
        // In the top band, # goes in column 0 and the name in column 2, matching
        // ThermalItemRowNarrow.
        var top = NarrowTopGrid(Paper);
        Put(top, 0, H("#"));
        Put(top, 2, H("الصنف"));

        var bottom = NarrowBottomGrid(Paper);
        // The line break in each heading is replaced with a space so each heading fits on one line
        // in its half cell.
        Put(bottom, 0, H(HeadPrice.Replace('\n', ' ')));
        Put(bottom, 2, H(HeadBoxes.Replace('\n', ' ')));
        var stack = new StackPanel();
        stack.Children.Add(top);
        // The 1-unit Paper border draws a white line between the two header bands on the black
        // background.
        stack.Children.Add(new Border { Height = 1, Background = Paper });
        stack.Children.Add(bottom);

        return new Border { Background = Ink, BorderBrush = Ink, BorderThickness = new Thickness(1), Child = stack };
    }

    private static UIElement ThermalItemRowNarrow(ShortageReportRow r, int number)
    {
        var top = NarrowTopGrid(Ink);

        // The number uses ThermalComponents.Whole rather than InvoiceTheme.TextSingle, which the
        // wide row uses.
        var numBlock = ThermalComponents.Whole(InvoiceTheme.Int(number), 11, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center);
        numBlock.Tag = TagNumber;
        Put(top, 0, numBlock);

        var nameStack = new StackPanel();
        var nameBlock = InvoiceTheme.Text(r.ProductName, 11, FontWeights.Bold,
            InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
        nameBlock.Tag = TagName;
        nameStack.Children.Add(nameBlock);
        if (!string.IsNullOrWhiteSpace(r.Flavors))
        {
            var flavorsBlock = InvoiceTheme.Text($"{FlavorsLine(r.Flavors)}", 10, FontWeights.SemiBold,
                InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
            flavorsBlock.Tag = TagTypes;
            flavorsBlock.Margin = new Thickness(0, 2, 0, 0);
            nameStack.Children.Add(flavorsBlock);
        }
        Put(top, 2, nameStack);

        // آخر سعر شراء والكمية: كل منهما في نصف العرض، بخط يُصغَّر ليتسع
        var bottom = NarrowBottomGrid(Ink);

        var priceStack = new StackPanel();
        string priceText = r.LastPriceText;
        // FitSize is given the text, the starting size 11, the usable half-cell width from
        // NarrowHalfCell, and 9 as its other size argument.
        var priceBlock = ThermalComponents.Whole(priceText, ThermalComponents.FitSize(priceText, 11, NarrowHalfCell, FontWeights.Bold, 9, null),
            FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center);
        priceBlock.Tag = TagPrice;
        priceStack.Children.Add(priceBlock);
        if (r.LastPriceUnitText.Length > 0)
        {
            var unitBlock = InvoiceTheme.Text(r.LastPriceUnitText, 9, null,
                InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, false);
            unitBlock.Tag = TagUnit;
            priceStack.Children.Add(unitBlock);
        }
        Put(bottom, 0, priceStack);

        string reorderText = r.ReorderBoxesText;
        // The quantity starts at 14 instead of 11 but is fitted to the same half-cell width as the
        // price.
        var reorderBlock = ThermalComponents.Whole(reorderText, ThermalComponents.FitSize(reorderText, 14, NarrowHalfCell, FontWeights.Bold, 9, null),
            FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center);
        reorderBlock.Tag = TagBoxes;
        Put(bottom, 2, reorderBlock);

        // فاصل بعرض 1 بين الطبقتين
        var container = new StackPanel();
        container.Children.Add(top);
        // The Ink line between the bands gives the 1 subtracted as the separator width in
        // NarrowHalfCell.
        container.Children.Add(new Border { Height = 1, Background = Ink });
        container.Children.Add(bottom);
        return new Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(1, 0, 1, 1),
            Background = Paper,
            MinHeight = 24,
            Child = container
        };
    }

    private static Grid NarrowTopGrid(Brush separator)
    {
        // The top band has a fixed number column and a name column that fills the rest.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ThermalNumberCol) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddSeparator(grid, 1, separator);
        return grid;
    }

    private static Grid NarrowBottomGrid(Brush separator)
    {
        var grid = new Grid();
        // Two equal star columns split the width evenly, which is why NarrowHalfCell halves the
        // content width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddSeparator(grid, 1, separator);
        return grid;
    }

    private static void AddSeparator(Grid grid, int column, Brush brush)
    {
        // The separator stretches to the full row height because it has no fixed size.
        var sep = new Border { Background = brush };
        Grid.SetColumn(sep, column);
        grid.Children.Add(sep);
    }

    // ===== تجميع مشترك =====

    private static System.Collections.Generic.List<CategoryBlock> GroupOrdered(
        System.Collections.Generic.IList<ShortageReportRow> rows, bool merged = false)
    {
        // القائمة المدمجة: كتلة واحدة بلا شريط تصنيف
        if (merged)
            return new System.Collections.Generic.List<CategoryBlock>
            { new CategoryBlock { CategoryName = "", Rows = rows.ToList() } };
        // تصنيفات مرتبة بمجموع المعدل اليومي تنازلياً، ثم أصنافها كذلك
        return rows.GroupBy(r => string.IsNullOrWhiteSpace(r.CategoryName) ? "بدون تصنيف" : r.CategoryName)
            .OrderByDescending(g => g.Sum(x => x.DailyRate))
            .ThenBy(g => g.Key)
            .Select(g => new CategoryBlock
            {
                CategoryName = g.Key,
                Rows = g.OrderByDescending(x => x.DailyRate).ThenBy(x => x.Quantity).ThenBy(x => x.ProductName).ToList()
            })
            .ToList();
    }
}
