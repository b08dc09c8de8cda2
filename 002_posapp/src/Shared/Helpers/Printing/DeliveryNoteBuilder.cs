/*
 * Builds the printable pages of a goods delivery note. A4PageFit.Build splits the items and calls
 * BuildPage once per slice. The items go into a table drawn here by BuildDeliveryTable, which
 * shows number, barcode, name and delivered quantity but no prices. The last page carries optional
 * notes and signatures instead of a total. BuildDeliveryTable relies on AddDelCols to give the
 * header and every data row identical fixed column widths, and on AddCell to place each cell in
 * its column with a divider.
 */
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

public static class DeliveryNoteBuilder
{
    /// <summary>
    /// Returns one laid-out Grid per page, in slice order.
    /// </summary>
    public static List<System.Windows.Controls.Grid> CreateDeliveryNote(DeliveryNoteData data)
    {
        return A4PageFit.Build(data.Items, slice => BuildPage(data, slice));
    }

    /// <summary>
    /// The first page adds the title and metadata rows and the last adds notes and signatures, so a
    /// single-page note gets both.
    /// </summary>
    private static System.Windows.Controls.Grid BuildPage(DeliveryNoteData data, SmartItemsTable.PageSlice slice)
    {
        var page = new System.Windows.Controls.Grid
        {
            Width = 794, Height = 1123,
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = System.Windows.FlowDirection.RightToLeft
        };

        var content = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(40, 28, 40, 28)
        };

        // ─── Header ───────────────────────────────────────────────────────
        string? pageLabel = slice.TotalPages > 1
            ? $"صفحة {InvoiceTheme.Int(slice.PageNumber)} من {InvoiceTheme.Int(slice.TotalPages)}"
            : null;
        // The verification text holds only the "DEL:" prefix, the number and the date, with no
        // amount; later pages pass null.
        string? verifyContent = slice.IsFirstPage
            ? $"DEL:{data.Number}|{InvoiceTheme.DateTime(data.Date)}"
            : null;
        content.Children.Add(InvoiceComponents.Header(pageLabel, !slice.IsFirstPage, verifyContent));

        // ─── Title + Meta (صفحة أولى فقط) ─────────────────────────────────
        if (slice.IsFirstPage)
        {
            content.Children.Add(InvoiceComponents.DocumentTitle(
                "إذن تَسليم بَضاعة", InvoiceComponents.DocColor.Success));

            // The row has two or three pairs, because the reference invoice is appended only when
            // its number has visible text.
            var metadataItems = new List<(string, string)>
            {
                ("رَقم الإذن", data.Number),
                ("التاريخ", InvoiceTheme.DateTime(data.Date))
            };
            if (!string.IsNullOrWhiteSpace(data.RelatedInvoiceNumber))
                metadataItems.Add(("فاتورة مَرجعية", data.RelatedInvoiceNumber));
            content.Children.Add(InvoiceComponents.MetadataRow(metadataItems.ToArray()));

            // Phone falls back to "—" when null, and the address pair is added only when
            // non-blank, so this row also has two or three entries.
            var customerItems = new List<(string, string)>
            {
                ("المُستلِم", data.CustomerName),
                ("الهاتف", data.CustomerPhone ?? "—")
            };
            if (!string.IsNullOrWhiteSpace(data.CustomerAddress))
                customerItems.Add(("العُنوان", data.CustomerAddress));
            content.Children.Add(InvoiceComponents.MetadataRow(customerItems.ToArray()));
        }

        // ─── Items ────────────────────────────────────────────────────────
        int total = data.Items.Count;
        // The range form is used only when the note's items span more than this page.
        string sectionTitle = total > slice.Items.Count
            ? $"البُنود المُسلَّمة ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(total)})"
            : $"البُنود المُسلَّمة ({InvoiceTheme.Int(total)})";
        content.Children.Add(InvoiceComponents.SectionHeader(sectionTitle, "📦", InvoiceComponents.DocColor.Success));

        // Only the slice's items are passed, so the table's row numbers start again at 1 on each
        // page.
        content.Children.Add(BuildDeliveryTable(slice.Items));

        // ─── Notes + Signatures ───────────────────────────────────────────
        if (slice.IsLastPage)
        {
            // The notes box needs both the last page and visible note text; signatures follow
            // either way.
            if (!string.IsNullOrWhiteSpace(data.Notes))
            {
                var notesPanel = new System.Windows.Controls.StackPanel();
                notesPanel.Children.Add(InvoiceTheme.TextSingle(
                    "📝 مُلاحظات:", 10, System.Windows.FontWeights.Bold,
                    InvoiceTheme.Colors.TextSecondary, System.Windows.TextAlignment.Right));
                notesPanel.Children.Add(InvoiceTheme.Text(data.Notes, 12, null,
                    InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(data.Notes), wordWrap: true));
                var notesBorder = new System.Windows.Controls.Border
                {
                    Background    = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                    BorderBrush   = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new System.Windows.Thickness(1),
                    CornerRadius  = new System.Windows.CornerRadius(4),
                    Padding       = new System.Windows.Thickness(8, 4, 8, 4),
                    Margin        = new System.Windows.Thickness(0, 8, 0, 8),
                    Child         = notesPanel
                };
                content.Children.Add(notesBorder);
            }

            content.Children.Add(InvoiceComponents.SignatureRow(
                "تَوقيع المُسلِّم", "خَتم المحل", "تَوقيع المُستلِم"));
        }

        // ─── Footer ───────────────────────────────────────────────────────
        content.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

        page.Children.Add(content);

        // Forces layout so the unparented page is fully sized before it is returned.
        page.Measure(new System.Windows.Size(794, 1123));
        page.Arrange(new System.Windows.Rect(0, 0, 794, 1123));
        page.UpdateLayout();

        return page;
    }

    /// <summary>
    /// Stacks a header row and one bordered row per item, then wraps them in a rounded outer
    /// border; an empty list yields only the header.
    /// </summary>
    private static System.Windows.UIElement BuildDeliveryTable(IReadOnlyList<ItemRow> items)
    {
        // Every row takes its column widths as fractions of this one width, so the header and data
        // rows line up although each is a separate Grid.
        double tableW = InvoiceTheme.EffectiveWidth;

        var container = new System.Windows.Controls.StackPanel();

        // ─── Table header ─────────────────────────────────────────────────
        var headerRow = new System.Windows.Controls.Grid
        {
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.Success)
        };
        AddDelCols(headerRow, tableW);
        AddCell(headerRow, 0, InvoiceTheme.TextSingle("#",              11, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextWhite, System.Windows.TextAlignment.Center));
        AddCell(headerRow, 1, InvoiceTheme.TextSingle("الباركود",       11, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextWhite, System.Windows.TextAlignment.Center));
        AddCell(headerRow, 2, InvoiceTheme.TextSingle("اسم المنتج", 11, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextWhite, System.Windows.TextAlignment.Right));
        AddCell(headerRow, 3, InvoiceTheme.TextSingle("الكَمية المُسلَّمة", 11, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextWhite, System.Windows.TextAlignment.Center));
        container.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.Success),
            Child = headerRow
        });

        // ─── Data rows ────────────────────────────────────────────────────
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            // Odd indices, meaning the second, fourth and so on within the slice, get the stripe
            // colour; the rest stay white.
            bool isAlt = i % 2 == 1;

            var rowGrid = new System.Windows.Controls.Grid
            {
                Background = isAlt
                    ? new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.StripeBg)
                    : new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.White)
            };
            AddDelCols(rowGrid, tableW);

            // The row number is i + 1 within this slice, for example 1 to 20 on a 20-item page.
            AddCell(rowGrid, 0, InvoiceTheme.TextSingle(InvoiceTheme.Int(i + 1), 11, System.Windows.FontWeights.SemiBold, InvoiceTheme.Colors.TextMuted, InvoiceTheme.AutoAlign(InvoiceTheme.Int(i + 1))));
            // Barcode is cut to 18 characters and name to 70 so each fits its single-line cell;
            // every cell's alignment comes from AutoAlign on its own text.
            var bc = InvoiceTheme.Truncate(it.Barcode, 18);
            AddCell(rowGrid, 1, InvoiceTheme.TextSingle(bc, 11, null, InvoiceTheme.Colors.TextSecondary, InvoiceTheme.AutoAlign(bc)));
            var nm = InvoiceTheme.Truncate(it.Name, 70);
            AddCell(rowGrid, 2, InvoiceTheme.TextSingle(nm, 11, System.Windows.FontWeights.SemiBold, InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(nm)));
            var qty = InvoiceTheme.QtySmart(it.Quantity);
            AddCell(rowGrid, 3, InvoiceTheme.TextSingle(qty, 11, System.Windows.FontWeights.Bold, InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(qty)));

            // A 0.5 bottom line and a minimum height of 22 keep short rows evenly spaced and
            // separated.
            container.Children.Add(new System.Windows.Controls.Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 0.5),
                MinHeight = 22,
                Child = rowGrid
            });
        }

        // Wrap whole table with overall border
        var wrapper = new System.Windows.Controls.Border
        {
            BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(4),
            Child = container,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };
        return wrapper;
    }

    /// <summary>
    /// Adds four fixed columns at 6%, 18%, 56% and 20% of w, summing to 100%; with w = 700 they
    /// would be 42, 126, 392 and 140. Call it on a grid before AddCell, which places cells by index
    /// 0 to 3.
    /// </summary>
    private static void AddDelCols(System.Windows.Controls.Grid grid, double w)
    {
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(w * 0.06) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(w * 0.18) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(w * 0.56) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(w * 0.20) });
    }

    /// <summary>
    /// Wraps the element in a padded Border and puts the Border, not the element, into the given
    /// column.
    /// </summary>
    private static void AddCell(System.Windows.Controls.Grid grid, int col, System.Windows.UIElement c)
    {
        // Every column except 0 gets a 0.5 line on its Left edge. Under the page's RightToLeft
        // flow that edge is mirrored, so the line falls between the cell and the column before it.
        var b = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(4, 3, 4, 3),
            BorderBrush = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new System.Windows.Thickness(col == 0 ? 0 : 0.5, 0, 0, 0),
            Child = c
        };
        // Content is centred vertically only when it is a FrameworkElement, so text in a taller
        // row sits in the middle.
        if (c is System.Windows.FrameworkElement f) f.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.Grid.SetColumn(b, col);
        grid.Children.Add(b);
    }
}
