/*
 * Turns a party's ledger entries into fixed-size A4-like WPF page grids for a customer or supplier
 * statement. The public methods pick the title and party fields and hand off to Prepare, which
 * splits the entries into page slices once by measuring each entry's printed height against
 * per-page height budgets. It then returns a PaginatedStatement that builds any page on request;
 * Build simply asks for every page up front. Each page is assembled from a header, an optional
 * first-page info block, a table of the slice's entries with optional embedded invoice items, and
 * on the last page a balance summary and signature row. The height constants and the column shares
 * below must stay in step with the layout the builders actually produce, or pages will overflow or
 * be left short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers.Printing
{
    /// <summary>
    /// كشف حساب (زبون / مورد) للطباعة
    /// </summary>
    public static class StatementBuilder
    {
        // مقاسات الصف والصفحات الحقيقية (تتطابق مع البناء).
        private const double ROW_HEIGHT = 27;                 // الارتفاع الأدنى لصف الحركة
        private const double ITEMS_HEADER_HEIGHT = 22;        // رأس جدول بنود الفاتورة
        private const double ITEM_ROW_HEIGHT = 22;            // صف بند الفاتورة
        private const double ITEMS_PADDING = 4;               // الهوامش العلوي+السفلي لقسم البنود
        /// <summary>
        /// Fixed allowance that EntryHeight adds when an entry shows its invoice totals box; it
        /// must roughly match what BuildBreakdownBox renders with two text lines plus padding.
        /// </summary>
        private const double INVOICE_BREAKDOWN_HEIGHT = 46;   // كتلة مجاميع الفاتورة (إجمالي/خصم/صافي + طريقة الدفع)

        // الهوامش العمودية في الخلايا:
        private const double ROW_VPAD = 9;   // هامش عمودي في خلايا صف الحركة: Padding(4,3,4,3) + Border
        /// <summary>
        /// ROW_VPAD and ITEM_VPAD are added to the measured text height in EntryHeight, so a cell
        /// whose text measures 30 units is estimated at 30 + 9 = 39 in a movement row.
        /// </summary>
        private const double ITEM_VPAD = 6;  // هامش عمودي في خلايا صف البند: Padding(2,1,2,1) + Border 0.3

        // توزيع عرض الجدول بين أعمدة الصف المتطابق في جدول البنود الداخلي
        private const double COL_NOTES_SHARE = 0.17;   // ملاحظات (آخر عمود)
        private const double COL_TYPE_SHARE = 0.15;    // النوع/البيان
        /// <summary>
        /// Text width used when measuring notes. It equals the notes column width (714 × 0.17 =
        /// 121.38) less 10.
        /// </summary>
        private const double COL_NOTES_W = 111.38000000000001;     // 111.38
        /// <summary>
        /// Text width used when measuring the type label. It equals the type column width (714 ×
        /// 0.15 = 107.1) less 10.
        /// </summary>
        private const double COL_TYPE_W = 97.1;       // 97.1
        /// <summary>
        /// Used both as the extra height EntryHeight adds when the "متعدد" badge sits above the
        /// type text and as the font size passed for most cells in the movement table.
        /// </summary>
        private const double MULTI_BADGE_H = 11;   // شارة "متعدد" فوق نص النوع

        // أعمدة جدول بنود الفاتورة الداخلي (#,اسم المنتج,الكمية,سعر الوحدة,الإجمالي)
        private const double COL_ITEM_NAME_W = 308.1;   // أوسع عمود
        private const double CELL_FONT = 10;
        /// <summary>
        /// Equals the items quantity column (698 × 0.13 = 90.74) less 6, in the same way as
        /// COL_ITEM_NAME_W equals the name column (698 × 0.45 = 314.1) less 6, where 698 is the 714
        /// table width minus 16.
        /// </summary>
        private const double COL_ITEM_QTY_W = 84.74000000000001;    // أضيق عمود (قد يحوي شارة تغليف)
        private const double ITEM_NOTE_FONT = 9;

        // ميزانية ارتفاع الحركات: 540 صفحة أولى + 756 صفحات وسطى + 600 أخيرة.
        private const double FIRST_PAGE_BUDGET = 540;
        /// <summary>
        /// Only the first page's budget is smaller than the middle pages' budget, because the first
        /// page also carries the title and the two metadata rows.
        /// </summary>
        private const double NEXT_PAGE_BUDGET = 756;
        // الأخيرة تحوي شريط الرصيد والتوقيع.
        private const double LAST_PAGE_BUDGET = 600;
        /// <summary>
        /// A statement whose entries total no more than this height is laid out as a single page
        /// that carries both the first-page header block and the last-page summary.
        /// </summary>
        private const double SINGLE_PAGE_BUDGET = 580;

        /// <summary>
        /// Customer and supplier variants differ only in the title and party-kind label; both
        /// report the party's stored Balance as the current remaining debt. They always pass false
        /// for purchase precision.
        /// </summary>
        public static List<Grid> CreateCustomerStatement(
            Customer customer,
            IList<StatementEntry> entries,
            DateTime fromDate,
            DateTime toDate)
            => Build("كَشف حِساب زَبون", "الزَّبون", customer.Name, customer.Phone, customer.Balance, entries, fromDate, toDate, false);

        public static List<Grid> CreateSupplierStatement(
            Supplier supplier,
            IList<StatementEntry> entries,
            DateTime fromDate,
            DateTime toDate)
            => Build("كَشف حِساب مُورِّد", "المُورِّد", supplier.Name, supplier.Phone, supplier.Balance, entries, fromDate, toDate, false);

        /// <summary>
        /// The Prepare variants return a lazy statement. Pages are split up front, but each Grid is
        /// built only when its index is requested.
        /// </summary>
        public static PaginatedStatement PrepareCustomerStatement(
            Customer customer,
            IList<StatementEntry> entries,
            DateTime fromDate,
            DateTime toDate)
            => Prepare("كَشف حِساب زَبون", "الزَّبون", customer.Name, customer.Phone, customer.Balance, entries, fromDate, toDate, false);

        public static PaginatedStatement PrepareSupplierStatement(
            Supplier supplier,
            IList<StatementEntry> entries,
            DateTime fromDate,
            DateTime toDate)
            => Prepare("كَشف حِساب مُورِّد", "المُورِّد", supplier.Name, supplier.Phone, supplier.Balance, entries, fromDate, toDate, false);

        /// <summary>
        /// Eager path: it paginates through Prepare and then materialises every page in order, so
        /// the result holds exactly stmt.PageCount grids. It is never empty, because even zero
        /// entries yield one page.
        /// </summary>
        private static List<Grid> Build(string title, string partyKind, string partyName, string partyPhone,
            decimal currentBalance, IList<StatementEntry> entries, DateTime fromDate, DateTime toDate,
            bool purchasePrecision = false)
        {
            var stmt = Prepare(title, partyKind, partyName, partyPhone, currentBalance, entries, fromDate, toDate, purchasePrecision);
            var pages = new List<Grid>(stmt.PageCount);
            // BuildPage is called once per index; each call builds and lays out a fresh Grid.
            for (int i = 0; i < stmt.PageCount; i++) pages.Add(stmt.BuildPage(i));
            return pages;
        }

        // مسار prepare-then-build: تُقسَّم الصفحات مرّة، ولا تُبنى الصفحة إلا عندما تستدعيها المعاينة أو الطباعة.
        private static PaginatedStatement Prepare(string title, string partyKind, string partyName, string partyPhone,
            decimal currentBalance, IList<StatementEntry> entries, DateTime fromDate, DateTime toDate,
            bool purchasePrecision = false)
        {
            // Pagination runs once here, outside the page factory, so every page built later
            // shares the same slice boundaries and page counts.
            var slices = PaginateEntries(entries);
            var allEntries = entries ?? entries.ToList();
            // Period opening/closing balances exist only when the caller passes a
            // StatementEntryList. For any other IList, this stays null and BuildSummary derives
            // the balances from the entries and current balance.
            var period = (entries as StatementEntryList)?.PeriodBalances;

            // The factory captures the slices and the full entry list. Summary totals and the
            // movement count on a page are always computed over all entries, never just the slice
            // being drawn.
            return new PaginatedStatement(slices.Count, i =>
            {
                if (purchasePrecision)
                {
                    // The disposable scope is held open only while one page is built, so every
                    // InvoiceTheme formatting call made for that page runs inside it and the
                    // setting ends when the page is finished.
                    using (InvoiceTheme.PurchasePrecision())
                    {
                        return BuildPage(title, partyKind, partyName, partyPhone, currentBalance, allEntries,
                                         slices[i], fromDate, toDate, period);
                    }
                }
                return BuildPage(title, partyKind, partyName, partyPhone, currentBalance, allEntries,
                                 slices[i], fromDate, toDate, period);
            });
        }

        /// <summary>
        /// A from-date before the year 2000 is treated as "no lower bound". The label then falls
        /// back to the earliest entry's date, or to the literal "البداية" when there are no
        /// entries, which also keeps Min away from an empty list.
        /// </summary>
        internal static string FromDateLabel(DateTime fromDate, IList<StatementEntry> entries)
            => fromDate.Year >= 2000
                ? InvoiceTheme.Date(fromDate)
                : (entries.Count > 0 ? InvoiceTheme.Date(entries.Min(e => e.Date)) : "البداية");

        /// <summary>
        /// Builds one page at a fixed 794×1123 size in right-to-left flow. The header and footer
        /// appear on every page, the title and party/period metadata only on the first page, and
        /// the summary and signatures only on the last page.
        /// </summary>
        private static Grid BuildPage(string title, string partyKind, string partyName, string partyPhone,
            decimal currentBalance, IList<StatementEntry> allEntries, EntrySlice slice,
            DateTime fromDate, DateTime toDate, LedgerPeriodBalances? period)
        {
            var pageWidth = 794;
            var pageHeight = 1123;

            var grid = new Grid
            {
                Width = pageWidth,
                Height = pageHeight,
                Background = new SolidColorBrush(InvoiceTheme.Colors.White),
                FlowDirection = FlowDirection.RightToLeft
            };

            var mainPanel = new StackPanel
            {
                Margin = new Thickness(40, 28, 40, 28)
            };

            // Header
            var pageLabel = slice.TotalPages > 1
                ? "صفحة " + InvoiceTheme.Int(slice.PageNumber) + " من " + InvoiceTheme.Int(slice.TotalPages)
                : null;
            // The page label ("صفحة n من m") is only produced for multi-page statements, and the
            // logo flag is true on every page except the first.
            mainPanel.Children.Add(InvoiceComponents.Header(pageLabel, showLogo: !slice.IsFirstPage));

            if (slice.IsFirstPage)
            {
                // Title
                mainPanel.Children.Add(InvoiceComponents.DocumentTitle(title, InvoiceComponents.DocColor.Brand));

                // Statement info
                mainPanel.Children.Add(InvoiceComponents.MetadataRow(new[]
                {
                    ("اسم " + partyKind,      partyName ?? "—"),
                    ("الهاتف",                partyPhone ?? "—"),
                    ("الدين الباقي",          InvoiceTheme.Currency(currentBalance)),
                }));

                mainPanel.Children.Add(InvoiceComponents.MetadataRow(new[]
                {
                    ("مِن تاريخ",  FromDateLabel(fromDate, allEntries)),
                    ("إلى تاريخ",  InvoiceTheme.Date(toDate)),
                    ("عَدد الحَركات", InvoiceTheme.Int(allEntries.Count)),
                }));
            }

            // If the slice holds fewer entries than the whole list, the section title shows this
            // page's 1-based range. For example, on a 48-entry statement the second page reads 21
            // − 42 من 48; otherwise only the total count is shown.
            var total = allEntries.Count;
            var sectionTitle = total > slice.Items.Count
                ? $"تَفاصيل الحَركات ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(total)})"
                : "تَفاصيل الحَركات (" + InvoiceTheme.Int(total) + ")";

            // Entries table
            mainPanel.Children.Add(InvoiceComponents.SectionHeader(
                sectionTitle, "📒", InvoiceComponents.DocColor.Brand));
            // Passing FromIndex keeps row numbering continuous across pages instead of restarting
            // at 1 on each page.
            mainPanel.Children.Add(BuildEntriesTable(slice.Items, slice.FromIndex));

            // The summary goes only on the last slice because it reports figures for the whole
            // list; LAST_PAGE_BUDGET is kept smaller to leave room for it and for the signature
            // row.
            if (slice.IsLastPage)
            {
                // Summary
                mainPanel.Children.Add(BuildSummary(allEntries, currentBalance, period, toDate));

                // Signature and Stamp
                mainPanel.Children.Add(InvoiceComponents.SignatureRow("تَوقيع المُحاسب", "خَتم المحل"));
            }

            // Footer
            mainPanel.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

            grid.Children.Add(mainPanel);
            // The page is measured, arranged and updated at its fixed size before being returned,
            // so it already has a complete layout when a caller renders or prints it without
            // placing it in a visible window.
            grid.Measure(new Size(pageWidth, pageHeight));
            grid.Arrange(new Rect(0, 0, pageWidth, pageHeight));
            grid.UpdateLayout();

            return grid;
        }

        /// <summary>
        /// Builds the bordered movement table for one slice: a header row, then for each entry a
        /// row of eight cells. Entries with visible invoice items also get separators and an
        /// embedded items section. startNumber is the 1-based number shown in the first row.
        /// </summary>
        private static UIElement BuildEntriesTable(IReadOnlyList<StatementEntry> entries, int startNumber = 1)
        {
            // 714 is the table width used for every column calculation, and it matches the 794
            // page width minus the 40 + 40 horizontal page margins.
            var pageWidth = 714;
            var stack = new StackPanel();

            var headerGrid = new Grid { Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary) };
            AddCols(headerGrid, pageWidth);
            Add(headerGrid, 0, InvoiceTheme.TextSingle("#", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 1, InvoiceTheme.TextSingle("التاريخ", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 2, InvoiceTheme.TextSingle("الوَقت", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 3, InvoiceTheme.TextSingle("النَّوع", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 4, InvoiceTheme.TextSingle("المُستند", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 5, InvoiceTheme.TextSingle("المَبلغ", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 6, InvoiceTheme.TextSingle("الدين الباقي", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            Add(headerGrid, 7, InvoiceTheme.TextSingle("ملاحظات", MULTI_BADGE_H, FontWeights.Bold, InvoiceTheme.Colors.TextWhite, TextAlignment.Center));
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary),
                Child = headerGrid
            });

            // Rows alternate background by position within this slice. The tint is applied when i
            // is odd, so the first row on each page is always white.
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var isEven = (i % 2) == 1;
                // Items are embedded only when the entry opts in with ShowItems and actually has
                // at least one item. EntryHeight applies the same test, so the estimate and the
                // drawn rows agree.
                var hasItemsInside = entry.ShowItems && entry.Items != null && entry.Items.Count > 0;
                var bg = isEven
                    ? Color.FromRgb(0xEF, 0xF6, 0xFF)
                    : InvoiceTheme.Colors.White;

                if (hasItemsInside)
                {
                    stack.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary),
                        Height = 1.5
                    });   // فاصل مرئي قبل بند-فاتورة داخلي
                }

                var row = new Grid { Background = new SolidColorBrush(bg) };
                AddCols(row, pageWidth);

                // The amount column prefers Debit over Credit: an entry with both shows only "+
                // debit". With neither, it falls back to the plain Amount, and when that is also
                // zero or negative it shows an em dash.
                bool hasDebit = entry.Debit > 0m;
                bool hasCredit = entry.Credit > 0m;
                string amountText;
                if (hasDebit) amountText = "+ " + InvoiceTheme.Money(entry.Debit);
                else if (hasCredit) amountText = "− " + InvoiceTheme.Money(entry.Credit);
                else if (entry.Amount > 0m) amountText = InvoiceTheme.Money(entry.Amount);
                else amountText = "—";

                // Informational entries always use the neutral colour. Otherwise debits are
                // coloured as danger and credits as success, and the same colour is reused for the
                // type text so the two cells match.
                var amtColor = entry.IsInformational
                    ? InvoiceTheme.Colors.TextPrimary
                    : hasDebit ? InvoiceTheme.Colors.Danger
                    : hasCredit ? InvoiceTheme.Colors.Success
                    : InvoiceTheme.Colors.TextPrimary;

                string balText;
                Color balColor;
                // An informational entry and an exactly zero balance both leave the balance cell
                // empty. A positive balance (still owed) is shown in the danger colour, and a
                // negative one in the success colour.
                if (entry.IsInformational)
                {
                    // الحركة الإعلامية: خلية رصيد فارغة
                    balText = "";
                    balColor = InvoiceTheme.Colors.TextPrimary;
                }
                else if (entry.Balance > 0m) { balText = InvoiceTheme.Money(entry.Balance); balColor = InvoiceTheme.Colors.Danger; }
                else if (entry.Balance < 0m) { balText = InvoiceTheme.Money(entry.Balance); balColor = InvoiceTheme.Colors.Success; }
                else { balText = ""; balColor = InvoiceTheme.Colors.TextPrimary; }

                string t = string.IsNullOrEmpty(entry.Time) ? "" : entry.Time;   // الوقت اختياري

                // Row numbers count from startNumber, so with startNumber = 21 the third row in
                // this slice shows 23.
                string sNumber = InvoiceTheme.Int(startNumber + i);
                string sDate = InvoiceTheme.Date(entry.Date);
                // The type cell falls back from TypeLabel to Description to an empty string.
                // EntryHeight measures the same fallback chain so the height estimate uses
                // identical text.
                string sType = entry.TypeLabel ?? entry.Description ?? "";
                string sDoc = entry.DocumentNumber ?? "";
                string sNotes = entry.Notes ?? "";

                Add(row, 0, InvoiceTheme.TextFit(sNumber,  MULTI_BADGE_H, FontWeights.SemiBold, InvoiceTheme.Colors.TextMuted));
                Add(row, 1, InvoiceTheme.TextFit(sDate,    MULTI_BADGE_H, null, InvoiceTheme.Colors.TextSecondary));
                Add(row, 2, InvoiceTheme.TextFit(t,        MULTI_BADGE_H, null, InvoiceTheme.Colors.TextMuted));

                // Type cell: badge "متعدد" فوق النص عند تعدّد البنود، وإلا نص مباشر
                if (entry.IsMulti)
                {
                    // For multi-item entries a small badge is stacked above the type text, which
                    // adds height to the cell. EntryHeight accounts for it by adding
                    // MULTI_BADGE_H.
                    var typeStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                    typeStack.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xED, 0xD5)),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(5, 0, 5, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 1),
                        Child = InvoiceTheme.TextSingle("متعدد", 8, FontWeights.Bold, Color.FromRgb(0xC2, 0x41, 0x0C), TextAlignment.Center)
                    });
                    // Type and notes text are drawn with wrap: false. Their measured height in
                    // EntryHeight therefore only matters if InvoiceTheme.Text still breaks long
                    // text.
                    typeStack.Children.Add(InvoiceTheme.Text(sType, 11, FontWeights.SemiBold, amtColor, TextAlignment.Center, wrap: false));
                    Add(row, 3, typeStack);
                }
                else
                {
                    Add(row, 3, InvoiceTheme.Text(sType, 11, FontWeights.SemiBold, amtColor, TextAlignment.Center, wrap: false));
                }

                Add(row, 4, InvoiceTheme.TextFit(sDoc, MULTI_BADGE_H, FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary));
                Add(row, 5, InvoiceTheme.TextFit(amountText, MULTI_BADGE_H, FontWeights.Bold, amtColor));
                Add(row, 6, InvoiceTheme.TextFit(balText, MULTI_BADGE_H, FontWeights.Bold, balColor));
                Add(row, 7, InvoiceTheme.Text(sNotes, 11, null, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center, wrap: false));

                // MinHeight uses ROW_HEIGHT, the same floor EntryHeight applies, so a row with
                // short text takes exactly the 27 units that pagination assumed.
                stack.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new Thickness(0, 0, 0, 0.5),
                    Child = row,
                    MinHeight = ROW_HEIGHT
                });

                // قسم بنود المبيعات المضمّنة
                if (hasItemsInside)
                {
                    // The items section takes the row's own background so the embedded invoice
                    // reads as part of the same movement. A closing separator follows it,
                    // mirroring the one added before the row.
                    stack.Children.Add(BuildEntryItemsSection(entry, pageWidth, bg));
                    stack.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary),
                        Height = 1.5
                    });   // فاصل داكن بعد البند-فاتورة يفصلها عن صف الحركة التالي
                }
            }

            // The outer border wraps header and rows as a single element, so the page adds one
            // table per slice.
            return new Border
            {
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = stack,
                Margin = new Thickness(0, 0, 0, 2)
            };
        }

        /// <summary>
        /// Defines the eight column widths as fixed pixel shares of w that sum to exactly 1.00
        /// (0.05+0.10+0.09+0.15+0.18+0.13+0.13+0.17). Header and body rows call it with the same
        /// width so their columns line up.
        /// </summary>
        private static void AddCols(Grid grid, double w)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.05) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.09) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * COL_TYPE_SHARE) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.13) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.13) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * COL_NOTES_SHARE) });
        }

        /// <summary>
        /// Wraps a cell in a padded border, draws a vertical separator on every column except
        /// column 0, and centres the content vertically before placing it in the requested column.
        /// </summary>
        private static void Add(Grid grid, int col, UIElement c)
        {
            var bordered = new Border
            {
                Padding = new Thickness(4, 3, 4, 3),
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(col == 0 ? 0 : 0.5, 0, 0, 0),
                Child = c
            };
            // Only FrameworkElement content can be centred vertically; other UIElements are placed
            // as they are.
            if (c is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bordered, col);
            grid.Children.Add(bordered);
        }

        // قسم بنود المبيعات المضمّنة بتنسيق جدول Classic (للفواتير المفصّلة ضمن الكشف)
        private static UIElement BuildEntryItemsSection(StatementEntry e, double parentWidth, Color parentBg)
        {
            // Items is non-null and non-empty here, because the only caller checks both before
            // calling.
            var items = e.Items;
            var stackPanel = new StackPanel
            {
                Background = new SolidColorBrush(parentBg),
                Margin = new Thickness(0)
            };

            // The section is 16 narrower than the parent table, matching the 8 + 8 horizontal
            // padding on the items header and item rows, so every inner column is sized from 698
            // when the table is 714 wide.
            var sectionInnerW = parentWidth - 16;

            // مجاميع الفاتورة وطريقة الدفع
            if (e.HasInvoiceBreakdown)
            {
                // The totals-and-payment box sits above the items header, and EntryHeight adds
                // INVOICE_BREAKDOWN_HEIGHT under the same HasInvoiceBreakdown condition.
                stackPanel.Children.Add(BuildBreakdownBox(e, sectionInnerW));
            }

            // رأس الجدول الداخلي
            var itemsHeaderGrid = new Grid();
            // The header and every item row call AddItemCols with the same width, which keeps the
            // five inner columns aligned.
            AddItemCols(itemsHeaderGrid, sectionInnerW);
            AddItemCell(itemsHeaderGrid, 0, InvoiceTheme.TextSingle("#",            9, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            AddItemCell(itemsHeaderGrid, 1, InvoiceTheme.TextSingle("اسم المُنتج",  9, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            AddItemCell(itemsHeaderGrid, 2, InvoiceTheme.TextSingle("الكَمية",       9, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            AddItemCell(itemsHeaderGrid, 3, InvoiceTheme.TextSingle("سِعر الوَحدة", 9, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            AddItemCell(itemsHeaderGrid, 4, InvoiceTheme.TextSingle("الإجمالي",      9, FontWeights.Bold, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
            stackPanel.Children.Add(new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(0, 0, 0, 0.5),
                Child = itemsHeaderGrid,
                MinHeight = ITEMS_HEADER_HEIGHT,
                Padding = new Thickness(8, 0, 8, 0)
            });

            // صفوف البنود
            for (int k = 0; k < items.Count; k++)
            {
                // Item positions restart at 1 for each invoice, independent of the movement
                // numbering.
                var it = items[k];
                var itRow = new Grid();
                AddItemCols(itRow, sectionInnerW);

                string sPos = InvoiceTheme.Int(k + 1);
                string sName = it.ProductName ?? "";
                string sQty = InvoiceTheme.QtySmart(it.Quantity);
                string sUnit = InvoiceTheme.Money(it.UnitPrice);
                string sTotal = InvoiceTheme.Money(it.Total);

                AddItemCell(itRow, 0, InvoiceTheme.TextSingle(sPos,  9, FontWeights.Normal, InvoiceTheme.Colors.TextMuted,     TextAlignment.Center));
                AddItemCell(itRow, 1, InvoiceTheme.Text(sName,  CELL_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextPrimary, TextAlignment.Center, wrap: false));

                // Without a packaging label or note, the quantity is a single line. With either
                // one, the cell becomes a stack of the quantity plus label, then an optional note,
                // which EntryHeight measures as two stacked heights.
                if (!HasPackaging(it))
                {
                    AddItemCell(itRow, 2, InvoiceTheme.TextSingle(sQty, CELL_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
                }
                else
                {
                    var qtyCell = new StackPanel();
                    qtyCell.Children.Add(InvoiceTheme.Text(QtyWithPackaging(it), CELL_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center, wrap: false));
                    // The note line is added when the note is non-empty. HasPackaging, by
                    // contrast, ignores whitespace-only notes.
                    if (!string.IsNullOrEmpty(it.PackagingNote))
                        qtyCell.Children.Add(InvoiceTheme.Text(it.PackagingNote, ITEM_NOTE_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextMuted, TextAlignment.Center, wrap: false));
                    AddItemCell(itRow, 2, qtyCell);
                }

                AddItemCell(itRow, 3, InvoiceTheme.TextSingle(sUnit,    CELL_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
                AddItemCell(itRow, 4, InvoiceTheme.TextSingle(sTotal, CELL_FONT, FontWeights.Normal, InvoiceTheme.Colors.TextPrimary,   TextAlignment.Center));

                // Each item row has a 21 minimum height. EntryHeight budgets at least
                // ITEM_ROW_HEIGHT per item.
                stackPanel.Children.Add(new Border
                {
                    Background = new SolidColorBrush(parentBg),
                    BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new Thickness(0, 0, 0, 0.3),
                    Child = itRow,
                    Padding = new Thickness(8, 0, 8, 0),
                    MinHeight = 21
                });
            }

            // غلاف القسم بحدّ أزرق يسار
            return new Border
            {
                Background = new SolidColorBrush(parentBg),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                BorderThickness = new Thickness(0, 0, 2, 0),
                Child = stackPanel,
                Margin = new Thickness(0)
            };
        }

        /// <summary>
        /// True when either packaging field has visible text; whitespace-only values count as
        /// absent.
        /// </summary>
        private static bool HasPackaging(StatementEntryItem it)
            => !string.IsNullOrWhiteSpace(it.PackagingLabel) || !string.IsNullOrWhiteSpace(it.PackagingNote);

        /// <summary>
        /// Appends the trimmed packaging label after the formatted quantity only when the label has
        /// visible text. When only a note exists, the quantity is returned unchanged.
        /// </summary>
        private static string QtyWithPackaging(StatementEntryItem it)
            => !string.IsNullOrWhiteSpace(it.PackagingLabel)
                ? InvoiceTheme.QtySmart(it.Quantity) + " " + it.PackagingLabel.Trim()
                : InvoiceTheme.QtySmart(it.Quantity);

        // كتلة مجاميع الفاتورة (إجمالي/خصم/صافي) وطريقة الدفع
        private static UIElement BuildBreakdownBox(StatementEntry e, double innerWidth)
        {
            // Net is rebuilt from the cash, credit and service parts rather than read from a
            // single field. The figure shown therefore always equals the sum of the payment parts
            // listed below it.
            var net = e.InvCash + e.InvCredit + e.InvService;   // صافي الفاتورة
            // With a discount the line shows gross − discount = net. Without one it shows only
            // net, labelled as the invoice total. For example, cash 70 and credit 30 with no
            // discount prints a total of 100.
            var netLine = e.InvDiscount > 0m
                ? $"إجمالي الفاتورة: {InvoiceTheme.Money(e.InvGross)}      −  خَصم: {InvoiceTheme.Money(e.InvDiscount)}      =  صافي الفاتورة: {InvoiceTheme.Money(net)}"
                : "إجمالي الفاتورة: " + InvoiceTheme.Money(net);

            var line2Tb = new TextBlock
            {
                FontSize = CELL_FONT,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                FlowDirection = FlowDirection.RightToLeft,
            };

            line2Tb.Inlines.Add(new Run("طَريقة الدَّفع:  ")
            {
                Foreground = new SolidColorBrush(InvoiceTheme.Colors.TextSecondary)
            });

            // firstPart controls the separator, so the dot goes only between parts that are
            // actually shown and never before the first.
            bool firstPart = true;
            void AddPart(string label, decimal val, Color color)
            {
                // Zero and negative parts are skipped entirely. If all three are zero, the line
                // shows only the payment-method label.
                if (val <= 0m) return;
                if (!firstPart) line2Tb.Inlines.Add(new Run("   ·   ") { Foreground = new SolidColorBrush(InvoiceTheme.Colors.TextMuted) });
                line2Tb.Inlines.Add(new Run(label + ": " + InvoiceTheme.Money(val))
                {
                    Foreground = new SolidColorBrush(color)
                });
                firstPart = false;
            }

            // Parts always appear in the fixed order cash, credit, services, whatever their
            // amounts.
            AddPart("نَقدي",      e.InvCash,    InvoiceTheme.Colors.Success);
            AddPart("آجل (دَين)",  e.InvCredit,  InvoiceTheme.Colors.Danger);
            AddPart("خَدمات",          e.InvService, Color.FromRgb(0x25, 0x63, 0xEB));

            // The box stacks two lines, the net line above the payment line; their combined height
            // is what INVOICE_BREAKDOWN_HEIGHT approximates.
            var sp = new StackPanel { Margin = new Thickness(0) };
            sp.Children.Add(InvoiceTheme.TextSingle(netLine, CELL_FONT, FontWeights.Bold, InvoiceTheme.Colors.BrandPrimary, TextAlignment.Center));
            sp.Children.Add(line2Tb);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
                BorderThickness = new Thickness(0, 0, 2, 0.5),
                Child = sp,
                Padding = new Thickness(8, 5, 8, 5),
            };
        }

        /// <summary>
        /// Five inner item columns whose shares sum to 1.00 (0.05+0.45+0.13+0.17+0.20); the fourth
        /// reuses the COL_NOTES_SHARE value.
        /// </summary>
        private static void AddItemCols(Grid grid, double w)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.05) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.45) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.13) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * COL_NOTES_SHARE) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w * 0.20) });
        }

        /// <summary>
        /// Like Add, but with tighter padding and no separator border, giving the lighter
        /// inner-table look.
        /// </summary>
        private static void AddItemCell(Grid grid, int col, UIElement c)
        {
            var bordered = new Border
            {
                Padding = new Thickness(2, 1, 2, 1),
                Child = c
            };
            if (c is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bordered, col);
            grid.Children.Add(bordered);
        }

        // نفس مصدر الحقيقة الذي يبني شريط الرصيد أدناه.
        public static (decimal Opening, decimal Closing) ResolveSummaryBalances(
            IList<StatementEntry> entries, decimal currentBalance, LedgerPeriodBalances? period)
        {
            // Period balances, when supplied, are used as they are and override any derivation
            // from the entries.
            if (period.HasValue) return (period.Value.Opening, period.Value.Closing);
            var totalDebit = entries.Sum(e => e.Debit);
            var totalCredit = entries.Sum(e => e.Credit);
            var net = totalDebit - totalCredit;
            // Without period data, the current balance is taken as the closing balance, and
            // opening is worked back from the net movement. For example, current 500, debits 800,
            // credits 300 gives net 500, so opening is 0 and closing is 500.
            return (currentBalance - net, currentBalance);
        }

        /// <summary>
        /// Builds the four-cell summary bar: opening balance, total due, total paid and closing
        /// balance. For a filtered subset the first and last cells are replaced by a "selected
        /// movements only" notice and the entry count.
        /// </summary>
        private static UIElement BuildSummary(IList<StatementEntry> entries, decimal currentBalance,
            LedgerPeriodBalances? period, DateTime toDate)
        {
            // The totals cover the full entry list passed in, not just the last page's slice.
            var totalDebit = entries.Sum(e => e.Debit);
            var totalCredit = entries.Sum(e => e.Credit);
            // It shares ResolveSummaryBalances with outside callers, so the printed bar and
            // anything else computed from that method report the same opening and closing figures.
            var (opening, closing) = ResolveSummaryBalances(entries, currentBalance, period);

            // A period ending before today is labelled as the end-of-period balance, while one
            // ending today or later is labelled as the remaining debt; the date portion is
            // compared, not the time.
            var endLabel = toDate.Date < DateTime.Today ? "الرَّصيد في نهاية الفترة" : "الدين الباقي";

            // كشف مُفلتَر: يُعرض عدد الحركات بدل الرصيدين
            var isFiltered = (entries as StatementEntryList)?.IsFilteredSubset ?? false;
            // The count includes informational entries, because it is taken straight from the
            // list.
            var entryCount = entries.Count;

            var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            for (int i = 0; i < 4; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // For a filtered subset, the opening balance would not describe the chosen movements,
            // so a notice is shown in its place.
            var c0 = isFiltered
                ? InvoiceComponents.InfoCell("هذا الكَشف", "حَركات مُختارة فَقَط", InvoiceTheme.Colors.TextSecondary, true, TextAlignment.Center)
                : InvoiceComponents.InfoCell("الرَّصيد الافتتاحي", InvoiceTheme.Currency(opening), InvoiceTheme.Colors.TextSecondary, true, TextAlignment.Center);
            if (c0 is FrameworkElement fe0) fe0.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(c0, 0);
            grid.Children.Add(c0);

            var c1 = InvoiceComponents.InfoCell("إجمالي المُستحَق", InvoiceTheme.Currency(totalDebit), InvoiceTheme.Colors.Danger, true, TextAlignment.Center);
            if (c1 is FrameworkElement fe1) fe1.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(c1, 1);
            grid.Children.Add(c1);

            var c2 = InvoiceComponents.InfoCell("إجمالي المُسَدَّد", InvoiceTheme.Currency(totalCredit), InvoiceTheme.Colors.Success, true, TextAlignment.Center);
            if (c2 is FrameworkElement fe2) fe2.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(c2, 2);
            grid.Children.Add(c2);

            // The closing-balance colour follows the same sign rule as the running balance column:
            // positive is danger, negative is success, and zero is neutral.
            var c3 = isFiltered
                ? InvoiceComponents.InfoCell("الحَركات", InvoiceTheme.Int(entryCount),
                    InvoiceTheme.Colors.TextPrimary, true, TextAlignment.Center)
                : InvoiceComponents.InfoCell(endLabel, InvoiceTheme.Currency(closing),
                    closing > 0m ? InvoiceTheme.Colors.Danger
                    : closing < 0m ? InvoiceTheme.Colors.Success
                    : InvoiceTheme.Colors.TextPrimary, true, TextAlignment.Center);
            if (c3 is FrameworkElement fe3) fe3.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(c3, 3);
            grid.Children.Add(c3);

            return grid;
        }

        // قياس ارتفاع النص كما سيخطّه التخطيط فعلاً.
        private static double MeasuredTextHeight(string? text, double maxWidth, double fontSize = CELL_FONT,
            FontWeight? weight = null)
        {
            // Null or empty text measures as zero height, so an empty notes or type cell adds
            // nothing beyond ROW_VPAD and the row floor.
            if (string.IsNullOrEmpty(text)) return 0;
            // It measures with the theme font, right-to-left flow and a pixels-per-dip of 1, and
            // wraps at maxWidth, so the result is the height of all wrapped lines.
            var ft = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.RightToLeft,
                new Typeface(InvoiceTheme.FontFamily, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
                fontSize,
                Brushes.Black,
                1)
            {
                MaxTextWidth = Math.Max(1, maxWidth)
            };
            // MaxTextWidth is clamped to at least 1 before this point, because FormattedText
            // rejects a zero or negative width.
            return ft.Height;
        }

        // تقدير ارتفاع صف الحركة مع بنوده المضمّنة من النص المُقاس.
        private static double EntryHeight(StatementEntry e)
        {
            // Notes and type text are measured at the widths of their columns minus padding, since
            // these two cells are the ones most likely to hold long text.
            var noteH = MeasuredTextHeight(e.Notes ?? "", COL_NOTES_W, MULTI_BADGE_H);
            var typeH = MeasuredTextHeight(e.TypeLabel ?? e.Description ?? "", COL_TYPE_W, MULTI_BADGE_H, FontWeights.SemiBold)
                        + (e.IsMulti ? MULTI_BADGE_H : 0);  // شارة "متعدد" فوق نص النوع
            // The row takes the taller of the notes and type text plus vertical padding, but never
            // less than ROW_HEIGHT. For example, text measuring 14 gives max(27, 23) = 27.
            var h = Math.Max(ROW_HEIGHT, Math.Max(noteH, typeH) + ROW_VPAD);
            // This must use the same test as BuildEntriesTable's hasItemsInside, otherwise an
            // entry would be paginated with a different height than the one it is drawn at.
            if (e.ShowItems && e.Items != null && e.Items.Count > 0)
            {
                // Fixed allowances for the embedded section are added once per invoice, before any
                // per-item rows.
                h += 26;
                h += 3;
                if (e.HasInvoiceBreakdown) h += INVOICE_BREAKDOWN_HEIGHT;
                foreach (var it in e.Items)
                {
                    // Only the product name and the packaging-aware quantity can grow an item row;
                    // price and total cells are treated as single-line.
                    var nameW = MeasuredTextHeight(it.ProductName ?? "", COL_ITEM_NAME_W, CELL_FONT);
                    // The packaging quantity height is the label line plus the note line stacked.
                    // A missing note measures 0, so only the label line counts.
                    var qtyW = HasPackaging(it)
                        ? MeasuredTextHeight(QtyWithPackaging(it), COL_ITEM_QTY_W, CELL_FONT)
                          + MeasuredTextHeight(it.PackagingNote, COL_ITEM_QTY_W, ITEM_NOTE_FONT)
                        : 0d;
                    // Each item row adds at least ITEM_ROW_HEIGHT. For example, a name that wraps
                    // to 24 adds 24 + 6 = 30.
                    h += Math.Max(ITEM_ROW_HEIGHT, Math.Max(nameW, qtyW) + ITEM_VPAD);
                }
            }
            // The result is an estimate in layout units, which the pagination code compares
            // directly against the page budgets.
            return h;
        }

        /// <summary>تقسيم الحركات على الصفحات.</summary>
        private static IList<EntrySlice> PaginateEntries(IList<StatementEntry> entries)
        {
            // Returns numbered slices that together cover every entry exactly once, in order, with
            // 1-based FromIndex/ToIndex.
            var slices = new List<EntrySlice>();
            // With no entries, a single empty slice is returned, marked both first and last, so
            // the statement still prints headers, the summary and signatures. Its indexes stay 0.
            if (entries.Count == 0)
            {
                slices.Add(new EntrySlice { PageNumber = 1, TotalPages = 1, IsFirstPage = true, IsLastPage = true });
                return slices;
            }

            // صفحة واحدة فقط إذا استوعبتها
            double totalH = 0;
            // Every entry is measured up front to decide between the single-page and multi-page
            // paths.
            foreach (var e in entries) totalH += EntryHeight(e);
            // For example, with rows of 27 each, 21 entries total 567 and fit on one page, while
            // 22 total 594 and go to the multi-page path.
            if (totalH <= SINGLE_PAGE_BUDGET)
            {
                slices.Add(new EntrySlice
                {
                    Items = entries.ToList(),
                    PageNumber = 1,
                    TotalPages = 1,
                    IsFirstPage = true,
                    IsLastPage = true,
                    FromIndex = 1,
                    ToIndex = entries.Count,
                });
                return slices;
            }

            // أكثر من صفحة
            var multiSlices = PaginatePages(entries);

            // Page numbers and first/last flags are assigned only after PaginatePages finishes,
            // because its spill step can still add a page.
            for (int i = 0; i < multiSlices.Count; i++)
            {
                multiSlices[i].PageNumber = i + 1;
                multiSlices[i].TotalPages = multiSlices.Count;
                multiSlices[i].IsFirstPage = (i == 0);
                multiSlices[i].IsLastPage = (i == multiSlices.Count - 1);
            }

            return multiSlices;
        }

        /// <summary>
        /// Fills pages greedily, using a 540 budget for the first and 756 for the rest. If the
        /// final page exceeds LAST_PAGE_BUDGET, its trailing entries are moved onto one extra page.
        /// The slices returned carry only items and indexes.
        /// </summary>
        private static List<EntrySlice> PaginatePages(IList<StatementEntry> entries)
        {
            var slices = new List<EntrySlice>();
            int index = 0;
            int total = entries.Count;

            while (index < total)
            {
                // The budget is chosen by how many slices already exist, so the first slice always
                // gets the smaller first-page budget.
                double pageBudget = slices.Count == 0 ? FIRST_PAGE_BUDGET : NEXT_PAGE_BUDGET;
                int start = index;
                double hUsed = 0;

                while (index < total)
                {
                    // Each row's height is estimated again here, so the cost is one measurement
                    // pass per entry on top of the pass used for the total.
                    double rowH = EntryHeight(entries[index]);
                    // The index > start guard forces at least one entry onto every page, even an
                    // entry taller than the whole budget, so the loop always advances.
                    if (hUsed + rowH > pageBudget && index > start) break;
                    hUsed += rowH;
                    index++;
                }

                // With rows of 27, the first page takes 20 entries (exactly 540) and each later
                // page takes 28 (exactly 756); ToIndex is the 1-based number of the last entry
                // taken.
                slices.Add(new EntrySlice
                {
                    Items      = entries.Skip(start).Take(index - start).ToList(),
                    FromIndex  = start + 1,
                    ToIndex    = index,
                });
            }

            // نقل الفائضَ من الصفحة الأخيرة إذا تجاوزت حصة الذيل
            if (slices.Count > 1)
            {
                // Spill is only considered for multi-slice results; the last slice may be the
                // first page if pagination produced a single slice.
                var last = slices[slices.Count - 1];
                // The last slice's height is recomputed from its items rather than kept from the
                // fill loop.
                double lastHActual = last.Items.Sum(EntryHeight);

                // For example, 48 rows of 27 fill pages of 20 and 28. The second page's 756
                // exceeds 600, so its last 6 rows (756 − 6×27 = 594) move to a third page covering
                // 43 − 48.
                if (lastHActual > LAST_PAGE_BUDGET)
                {
                    var spill = new List<StatementEntry>();
                    // At least one entry always stays on the original last page, and entries are
                    // removed from its end until it fits the budget.
                    while (last.Items.Count > 1 && lastHActual > LAST_PAGE_BUDGET)
                    {
                        var tail = last.Items[last.Items.Count - 1];
                        // Inserting at the front keeps the spilled entries in their original
                        // order, since they are removed from the tail backwards.
                        spill.Insert(0, tail);
                        last.Items = last.Items.Take(last.Items.Count - 1).ToList();
                        last.ToIndex--;
                        lastHActual -= EntryHeight(tail);
                    }

                    // The spill slice starts right after the shortened page's new ToIndex, so
                    // numbering stays contiguous with no gaps or overlaps.
                    if (spill.Count > 0)
                    {
                        // The spill becomes the new final slice and is added as it is, even when
                        // it is itself taller than LAST_PAGE_BUDGET.
                        slices.Add(new EntrySlice
                        {
                            Items = spill,
                            FromIndex = last.ToIndex + 1,
                            ToIndex = last.ToIndex + spill.Count,
                        });
                    }
                }
            }

            return slices;
        }

        /// <summary>
        /// One page's share of the entries. Page numbers, totals and first/last flags are set by
        /// PaginateEntries, and FromIndex/ToIndex are 1-based positions in the full entry list.
        /// </summary>
        private class EntrySlice
        {
            /// <summary>
            /// Defaults to an empty array so a slice for an empty statement can be drawn without
            /// null checks.
            /// </summary>
            public IReadOnlyList<StatementEntry> Items { get; set; } = Array.Empty<StatementEntry>();
            public int PageNumber;
            public int TotalPages;
            public int FromIndex;
            public int ToIndex;
            public bool IsFirstPage;
            public bool IsLastPage;
        }
    }
}
