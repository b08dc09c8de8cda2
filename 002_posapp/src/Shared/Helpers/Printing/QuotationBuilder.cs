/*
 * Builds the printable pages of a price quotation. CreateQuotation hands the item list to
 * A4PageFit.Build, which calls BuildPage once per page slice and collects the resulting grids.
 * Each page is stacked top to bottom in one StackPanel. The header and footer appear on every
 * page, the title and customer details only on the first, and the total, terms and signatures only
 * on the last. Each returned grid has already been measured and arranged at a fixed 794×1123, so
 * it can be rendered without being placed in a window.
 */
using pos_app.Shared.Helpers.Printing.Theme;

namespace pos_app.Shared.Helpers.Printing;

public static class QuotationBuilder
{
    /// <summary>
    /// Returns one Grid per page in the order A4PageFit.Build produces them; every page reads the
    /// same QuotationData and only the slice differs.
    /// </summary>
    public static List<System.Windows.Controls.Grid> CreateQuotation(QuotationData data)
    {
        return A4PageFit.Build(data.Items, slice => BuildPage(data, slice));
    }

    /// <summary>
    /// The slice's IsFirstPage and IsLastPage flags decide which blocks appear, so a one-page
    /// quotation gets all of them on a single grid.
    /// </summary>
    private static System.Windows.Controls.Grid BuildPage(QuotationData data, SmartItemsTable.PageSlice slice)
    {
        // 794×1123 is A4 in WPF's 1/96-inch units; RightToLeft mirrors the whole page, so margins
        // and table columns below run from the right.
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
        // Only the first page builds verification text, joining number, date and total with pipes
        // after a "QUO:" prefix; later pages pass null.
        string? verifyContent = slice.IsFirstPage
            ? $"QUO:{data.Number}|{InvoiceTheme.DateTime(data.Date)}|{InvoiceTheme.Money(data.TotalAmount)}"
            : null;
        // The second argument is true on every page except the first.
        content.Children.Add(InvoiceComponents.Header(pageLabel, !slice.IsFirstPage, verifyContent));

        // ─── Title + Meta ─────────────────────────────────────────────────
        if (slice.IsFirstPage)
        {
            content.Children.Add(InvoiceComponents.DocumentTitle(
                "عَرض سِعر", InvoiceComponents.DocColor.Brand,
                $"صَالح حتى {InvoiceTheme.Date(data.ValidUntil)}"));

            // Days counts whole days only, so a quotation dated day 1 at 10:00 and valid until day
            // 8 at 00:00 gives 6 days 14 hours and prints 6.
            var (badgeText, badgeColor) = ("⏰ هذا العَرض صَالح لـ " + (data.ValidUntil - data.Date).Days + " يَوم",
                                           InvoiceComponents.DocColor.Warning);
            var badge = InvoiceComponents.StatusBadge(badgeText, badgeColor);
            // StatusBadge may return a plain UIElement, which has no Margin, so the spacing is
            // applied only when it is a FrameworkElement.
            if (badge is System.Windows.FrameworkElement fe) fe.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            content.Children.Add(badge);

            content.Children.Add(InvoiceComponents.MetadataRow(
                ("رَقم العَرض",  data.Number),
                ("التاريخ",      InvoiceTheme.DateTime(data.Date)),
                ("صَالح حتى",    InvoiceTheme.Date(data.ValidUntil))));

            content.Children.Add(InvoiceComponents.MetadataRow(
                ("اسم الزَّبون", data.CustomerName),
                ("الهاتف",       data.CustomerPhone ?? "—")));
        }

        // ─── Items ────────────────────────────────────────────────────────
        int total = data.Items.Count;
        // The range form appears only when this page holds fewer than all items; with 45 items
        // over several pages it shows this slice's FromIndex and ToIndex out of 45, while a
        // one-page list shows just the count.
        string sectionTitle = total > slice.Items.Count
            ? $"البُنود المُقترَحة ({InvoiceTheme.Int(slice.FromIndex)} − {InvoiceTheme.Int(slice.ToIndex)} من {InvoiceTheme.Int(total)})"
            : $"البُنود المُقترَحة ({InvoiceTheme.Int(total)})";
        content.Children.Add(InvoiceComponents.SectionHeader(sectionTitle, "📋", InvoiceComponents.DocColor.Brand));
        content.Children.Add(SmartItemsTable.Build(slice.Items, new TableConfig
        {
            HeaderColor = InvoiceComponents.DocColor.Brand,
            PriceLabel = "السِّعر المُقترَح"
        }));

        // ─── Total + Terms ────────────────────────────────────────────────
        if (slice.IsLastPage)
        {
            string amountInWords = "";
            // Any exception from the conversion leaves the words empty, so the total box still
            // shows the number and the page is still built.
            try { amountInWords = InvoiceTheme.AmountInWords(data.TotalAmount); } catch { /* ignore */ }

            content.Children.Add(InvoiceComponents.TotalBox(
                data.TotalAmount,
                amountInWords,
                color: InvoiceComponents.DocColor.Brand,
                label: "الإجمالي المُقترَح"));

            // Terms & Conditions
            var termsPanel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            termsPanel.Children.Add(InvoiceTheme.TextSingle(
                "📝 شُروط وَأَحكام:", 12, System.Windows.FontWeights.Bold,
                InvoiceTheme.Colors.TextSecondary, System.Windows.TextAlignment.Right));
            termsPanel.Children.Add(InvoiceTheme.Text(
                "• الأسعار شَامِلة لأيِّ ضَريبة قانونية مُطبَّقة وَقت البَيع.",
                10, null, InvoiceTheme.Colors.TextMuted, System.Windows.TextAlignment.Right,
                wordWrap: false));
            termsPanel.Children.Add(InvoiceTheme.Text(
                "• هذا العَرض صَالح حتى " + InvoiceTheme.Date(data.ValidUntil) + " وقَد تَتَغيَّر الأسعار بَعد ذلك.",
                10, null, InvoiceTheme.Colors.TextMuted, System.Windows.TextAlignment.Right,
                wordWrap: false));
            termsPanel.Children.Add(InvoiceTheme.Text(
                "• يُشتَرَط تَوفُّر البَضاعة في المخزون وَقت إصدار الفاتورة.",
                10, null, InvoiceTheme.Colors.TextMuted, System.Windows.TextAlignment.Right,
                wordWrap: false));
            // The free-form note becomes a fourth bullet only when it has visible text, and its
            // alignment is chosen from its own content rather than fixed right.
            if (!string.IsNullOrWhiteSpace(data.Notes))
            {
                termsPanel.Children.Add(InvoiceTheme.Text(
                    "• " + data.Notes, 10, null, InvoiceTheme.Colors.TextSecondary,
                    InvoiceTheme.AutoAlign(data.Notes), wordWrap: true));
            }
            var termsBorder = new System.Windows.Controls.Border
            {
                Background    = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                BorderBrush   = new System.Windows.Media.SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius  = new System.Windows.CornerRadius(4),
                Padding       = new System.Windows.Thickness(12, 8, 12, 8),
                Margin        = new System.Windows.Thickness(0, 0, 0, 8),
                Child         = termsPanel
            };
            content.Children.Add(termsBorder);

            // Signatures
            content.Children.Add(InvoiceComponents.SignatureRow(
                "تَوقيع المُورِّد", "خَتم المحل", "تَوقيع الزَّبون"));
        }

        // ─── Footer ───────────────────────────────────────────────────────
        content.Children.Add(InvoiceComponents.PageFooter(slice.PageNumber, slice.TotalPages));

        page.Children.Add(content);

        // Runs the WPF layout pass on a grid with no parent, so sizes and positions are settled
        // before the caller prints or renders it.
        page.Measure(new System.Windows.Size(794, 1123));
        page.Arrange(new System.Windows.Rect(0, 0, 794, 1123));
        page.UpdateLayout();

        return page;
    }
}
