/*
 * Builds WPF elements for printed sales documents, which callers stack onto FixedDocument pages.
 * Each public method is a self-contained factory: it creates fresh brushes and panels, sets
 * right-to-left flow where text order matters, and returns a UIElement, with no mutable state
 * shared between calls. Colors come from InvoiceTheme. A component's DocColor choice is turned
 * into a background, text and border triple by ResolveDocColors. Header is the only member that
 * reads data: it opens a DI scope, takes the first company-settings row, and falls back to
 * built-in defaults if anything throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using pos_app.Data;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Shared.Helpers.Printing.Theme;

/// <summary>
/// Reusable WPF building blocks for printed documents. Components are laid
/// out right-to-left and take their colors from InvoiceTheme; each one
/// returns a UIElement you can drop into any FixedDocument.
///
/// Components:
///  • Header              — company name + logo + contact + optional QR / info pill
///  • DocumentTitle       — invoice / receipt / report banner with colored band
///  • MetadataRow         — 1-N cells (invoice no, date, customer, ...)
///  • InfoCell            — single label + value cell, used inside MetadataRow
///  • PaymentBreakdownRow — "طريقة الدفع: نقدي" line under the title
///  • TotalBox            — TOTAL band with optional discount/tax/amount-in-words
///  • SignatureRow        — N labeled signature lines (الموظف / المستلم …)
///  • PageFooter          — page number, "printed at", thank-you line
///  • Watermark           — large diagonal status stamp
///  • StatusBadge         — colored pill (مدفوع / قيد الانتظار / مستردة)
///  • SectionHeader       — colored section title above a list of rows
///  • QrBlock             — QR code with small caption underneath
/// </summary>
public static class InvoiceComponents
{
    /// <summary>
    /// Each call queries the database again, so building many pages repeats the lookup. compact
    /// shrinks the logo and name, drops the contact line and the QR code, and leaves the third
    /// column for the compactInfo pill.
    /// </summary>
    public static UIElement Header(
        string? compactInfo = null,
        bool compact = false,
        string? qrContent = null,
        string? pageNumberStr = null, bool continued = false, bool continuation = false,
        bool showLogo = false, string? qrPayload = null, string? receiptTag = null)
    {
        // The builders name the same settings in their own words: the page label, the
        // continuation (compact) page, and the QR text.
        compactInfo ??= pageNumberStr;
        compact = compact || continued || continuation || showLogo;
        qrContent ??= qrPayload ?? receiptTag;
        // Fetch company settings
        string companyName = "منظومة المنارة";
        // These stay null unless a settings row supplies them. Null or blank address and phones
        // are skipped below, and a null or empty logo leaves the first column empty.
        string? address = null;
        string? phones = null;
        byte[]? logoData = null;

        try
        {
            // A new scope gives this call its own short-lived DbContext, which is disposed when
            // the try block ends. If resolving the context or running the query throws, the catch
            // keeps every default.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Only the first row is read. If there is no row, every default stays in place.
            var companyInfo = db.CompanySettings.FirstOrDefault();
            if (companyInfo != null)
            {
                // A null CompanyName keeps the default name, while address, phones and logo are
                // copied as they are, nulls included.
                companyName = companyInfo.CompanyName ?? companyName;
                address = companyInfo.Address;
                phones = companyInfo.Phones;
                logoData = companyInfo.Logo;
            }
        }
        catch
        {
            // Fallback
        }

        // Compact headers use a 56-unit logo and a 16-pt name. Full headers use 78 units and 19
        // pt.
        double logoSize = compact ? 56 : 78;
        var outer = new Grid
        {
            Margin        = new Thickness(0, 0, 0, 8),
            FlowDirection = FlowDirection.RightToLeft,
        };
        // There are three columns: an Auto column at each side for the logo and for the QR code or
        // pill, with a star column between them. With RightToLeft flow, column 0 is the right
        // edge, so the logo sits on the right and column 2 on the left. An Auto column with no
        // child collapses to zero width.
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // ── Logo (right in RTL) ──────────────────────────────────────────
        if (logoData is { Length: > 0 })
        {
            // The bytes are decoded again on every call. See ByteArrayToImage for how the stream
            // is handled.
            var logoImg = ByteArrayToImage(logoData);
            // A corner radius of half the size turns the square border into a circle, e.g. size 78
            // gives radius 39. The 4-unit inner margin keeps the image inside the ring.
            var logoBorder = new Border
            {
                Width           = logoSize,
                Height          = logoSize,
                CornerRadius    = new CornerRadius(logoSize / 2),
                Background      = new SolidColorBrush(InvoiceTheme.Colors.White),
                BorderBrush     = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(0, 0, 12, 0),
                Child = new Image
                {
                    Source  = logoImg,
                    Stretch = Stretch.Uniform,
                    Margin  = new Thickness(4),
                },
            };
            Grid.SetColumn(logoBorder, 0);
            outer.Children.Add(logoBorder);
        }

        // ── Centered company info block ──────────────────────────────────
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft
        };

        // Company name (Centered)
        stack.Children.Add(InvoiceTheme.TextSingle(
            companyName,
            fontSize: compact ? 16 : 19,
            fontWeight: FontWeights.Bold,
            color: InvoiceTheme.Colors.BrandPrimary,
            alignment: TextAlignment.Center));

        // Full headers only: address and phones share one horizontal line, and each appears only
        // when it has non-blank text.
        if (!compact)
        {
            // Address & Phones in one clean centered line to save space and keep it fast
            var contactLine = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0),
                FlowDirection = FlowDirection.RightToLeft
            };

            if (!string.IsNullOrWhiteSpace(address))
            {
                contactLine.Children.Add(InvoiceTheme.TextSingle(
                    $"📍 {address}",
                    fontSize: 10,
                    color: InvoiceTheme.Colors.TextMuted,
                    alignment: TextAlignment.Right));
            }

            if (!string.IsNullOrWhiteSpace(phones))
            {
                // The bullet separator is added only when an address is already in the line, so a
                // phones-only line starts with the phone text.
                if (contactLine.Children.Count > 0)
                    contactLine.Children.Add(InvoiceTheme.TextSingle("   •   ", fontSize: 10, color: InvoiceTheme.Colors.TextMuted, alignment: TextAlignment.Right));
                
                contactLine.Children.Add(InvoiceTheme.TextSingle(
                    $"📞 {phones}",
                    fontSize: 10,
                    color: InvoiceTheme.Colors.TextMuted,
                    alignment: TextAlignment.Right));
            }

            // An empty contact panel is not added, so the name is not followed by a blank 4-unit
            // gap.
            if (contactLine.Children.Count > 0)
                stack.Children.Add(contactLine);
        }

        // Spanning all three columns centers the name block on the full width rather than on the
        // middle column. The logo and QR share cells with it, so they overlay its side space
        // instead of pushing it off center, and a very long name can run beneath them.
        Grid.SetColumn(stack, 0);
        Grid.SetColumnSpan(stack, 3);
        outer.Children.Add(stack);

        // Last column (left in RTL) → QR code (non-compact) or compact info pill
        if (!compact && !string.IsNullOrWhiteSpace(qrContent))
        {
            // When GenerateQr returns null, column 2 stays empty. The compactInfo pill does not
            // act as a fallback, because it is only reached through the else branch.
            var qr = CodeImageHelper.GenerateQr(qrContent, 3);
            if (qr != null)
            {
                var qrStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // A fixed 64×64 frame with 2-unit padding holds the code, and Uniform stretch
                // scales it without distortion. The image is set LeftToRight because WPF mirrors
                // content under a RightToLeft parent, which would flip the code.
                qrStack.Children.Add(new Border
                {
                    Width = 64, Height = 64,
                    Padding = new Thickness(2),
                    Background = new SolidColorBrush(InvoiceTheme.Colors.White),
                    BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                    BorderThickness = new Thickness(1),
                    Child = new System.Windows.Controls.Image
                    {
                        Source = qr,
                        Stretch = Stretch.Uniform,
                        FlowDirection = FlowDirection.LeftToRight
                    }
                });
                qrStack.Children.Add(InvoiceTheme.TextSingle(
                    "امسح للاستفسار",
                    fontSize: 9,
                    fontWeight: FontWeights.SemiBold,
                    color: InvoiceTheme.Colors.TextMuted,
                    alignment: TextAlignment.Center));

                Grid.SetColumn(qrStack, 2);
                outer.Children.Add(qrStack);
            }
        }
        else if (!string.IsNullOrEmpty(compactInfo))
        {
            // This branch runs when the header is compact or when no QR content was given. A
            // non-compact header without qrContent can therefore still show the pill.
            var pill = new Border
            {
                Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = InvoiceTheme.TextSingle(compactInfo,
                    fontSize: 10,
                    fontWeight: FontWeights.SemiBold,
                    color: InvoiceTheme.Colors.TextSecondary,
                    alignment: TextAlignment.Right)
            };
            Grid.SetColumn(pill, 2);
            outer.Children.Add(pill);
        }

        // The header is returned with a brand-colored rule beneath it, 1.5 units thick when
        // compact and 2 otherwise, followed by an 8-unit gap.
        return new StackPanel
        {
            Children =
            {
                outer,
                new Border
                {
                    Height = compact ? 1.5 : 2,
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = new SolidColorBrush(InvoiceTheme.Colors.BrandPrimary),
                },
            },
        };
    }

    // ── Document title band ──────────────────────────────────────────────────

    public enum DocColor
    {
        /// <summary>
        /// ResolveDocColors maps each value to a background, text color and border color. The same
        /// choice drives DocumentTitle, TotalBox, StatusBadge and SectionHeader.
        /// </summary>
        Brand,        // أساسي — فواتير عادية
        Success,      // مدفوع / مكتمل
        Danger,       // فاتورة مرتجعة
        Warning,      // قيد الانتظار / عرض سعر
        Neutral,      // تقرير / شهادة
    }

    /// <summary>
    /// Colored banner with a single bold centered label (e.g. "فاتورة بيع"),
    /// framed by accent lines above and below. The optional
    /// <paramref name="subtitle"/> renders below the title in muted gray.
    /// </summary>
    public static UIElement DocumentTitle(string title, DocColor color = DocColor.Brand, string? subtitle = null, string? tagline = null)
    {
        subtitle ??= tagline;
        // band fills the banner, dark colors the title, and accent draws 2-unit rules on the top
        // and bottom only, since the side thickness is zero.
        var (band, dark, accent) = ResolveDocColors(color);

        var inner = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft
        };

        // Title text
        inner.Children.Add(InvoiceTheme.TextSingle(title,
            fontSize: 23,
            fontWeight: FontWeights.Bold,
            color: dark,
            alignment: TextAlignment.Center));

        // A null or empty subtitle adds nothing, so the banner is only the title height plus
        // padding.
        if (!string.IsNullOrEmpty(subtitle))
        {
            inner.Children.Add(InvoiceTheme.TextSingle(subtitle,
                fontSize: 10,
                color: InvoiceTheme.Colors.TextMuted,
                alignment: TextAlignment.Center));
        }

        // The 14-unit bottom margin separates the banner from whatever block follows it.
        return new Border
        {
            Background = new SolidColorBrush(band),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 14),
            Child = inner,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FlowDirection = FlowDirection.RightToLeft,
        };
    }

    // ── Metadata row ──────────────────────────────────────────────────────────

    /// <summary>
    /// One row with N evenly spaced cells: each cell has a muted label above
    /// and a bold value below. Layout is RTL — the FIRST cell ends up at the
    /// right edge, matching Arabic reading order. Caller supplies (label, value)
    /// pairs and the row computes column widths from the count.
    /// </summary>
    public static UIElement MetadataRow(params (string Label, string Value)[] cells)
    {
        // An empty cells array yields a grid with no columns and no children, which still takes
        // its 8-unit bottom margin.
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            FlowDirection = FlowDirection.RightToLeft
        };

        // All columns are equal star widths, so each cell gets 1/N of the row; for example, four
        // cells each get a quarter.
        for (int i = 0; i < cells.Length; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < cells.Length; i++)
        {
            var cell = InfoCell(cells[i].Label, cells[i].Value);
            // InfoCell returns a Border, so this test always passes and the margin is always set.
            if (cell is FrameworkElement fe)
            {
                // Inner edges get 4 units and outer edges none, giving 8-unit gaps between cells
                // and flush outer edges. For three cells the left/right margins are (0,4), (4,4),
                // (4,0). Because the grid is RightToLeft, Left and Right are mirrored, so the
                // first cell's zero margin lands on the right edge.
                fe.Margin = new Thickness(i == 0 ? 0 : 4, 0, i == cells.Length - 1 ? 0 : 4, 0);
            }
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        return grid;
    }

    /// <summary>
    /// Compact bordered cell containing a small muted label on top and bold
    /// value below. Used inside MetadataRow but also exposed for ad-hoc
    /// stat panels (e.g. "من التاريخ / إلى التاريخ" at top of reports).
    /// </summary>
    /// <param name="valueColor">Tone the bold value too — useful for "expired" red date.</param>
    /// <param name="alignment">Text alignment of label and value; centered by default.</param>
    public static UIElement InfoCell(string label, string value, Color? valueColor = null, bool bold = true,
        TextAlignment alignment = TextAlignment.Center)
    {
        var inner = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The label is always semibold 10 pt in the muted color. Only the value uses valueColor
        // and the bold flag.
        inner.Children.Add(InvoiceTheme.TextSingle(label,
            fontSize: 10,
            fontWeight: FontWeights.SemiBold,
            color: InvoiceTheme.Colors.TextMuted,
            alignment: alignment));
        // A null or empty value prints a dash, so the cell keeps its two-line height instead of
        // collapsing.
        inner.Children.Add(InvoiceTheme.TextSingle(string.IsNullOrEmpty(value) ? "—" : value,
            fontSize: 12,
            fontWeight: bold ? FontWeights.Bold : FontWeights.Normal,
            color: valueColor ?? InvoiceTheme.Colors.TextPrimary,
            alignment: alignment));

        // No margin is set here. MetadataRow adds the spacing between cells, so ad-hoc callers
        // must set their own.
        return new Border
        {
            Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Child = inner,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ── Payment-method breakdown ──────────────────────────────────────────────

    /// <summary>
    /// Soft bordered block showing the payment method as a muted label
    /// followed by the bold value on one centered line.
    /// </summary>
    public static UIElement PaymentBreakdownRow(string label, string value)
    {
        // One wrapping TextBlock with two Runs keeps label and value on a single centered line
        // that wraps as a unit, rather than as two separate elements.
        var inner = new TextBlock
        {
            FontFamily = InvoiceTheme.FontFamily,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The colon and space are appended here, so callers pass the label without punctuation.
        inner.Inlines.Add(new Run($"{label}: ")
        {
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(InvoiceTheme.Colors.TextMuted)
        });
        // A null or empty value shows a dash, the same rule InfoCell uses.
        inner.Inlines.Add(new Run(string.IsNullOrEmpty(value) ? "—" : value)
        {
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(InvoiceTheme.Colors.TextPrimary)
        });

        return new Border
        {
            Background = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 8),
            Child = inner,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ── Total box ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Prominent colored box with the final amount large and bold + subtotal
    /// / discount / tax breakdown above. Mirrors the sales-invoice total layout.
    /// The amount-in-words block sits on the LEFT, the value block on the RIGHT.
    /// </summary>
    public static UIElement TotalBox(
        decimal finalAmount = 0,
        string amountInWords = "",
        decimal? discount = null,
        decimal? tax      = null,
        DocColor color    = DocColor.Success,
        string? finalLabel = null,
        decimal? total = null, DocColor? accentColor = null,
        string? totalLabel = null, string? primaryLabel = null, string? label = null)
    {
        finalAmount = total ?? finalAmount;
        color = accentColor ?? color;
        finalLabel ??= totalLabel ?? primaryLabel ?? label;
        // bg fills the box, dark colors the large final amount, and accent draws the 2-unit frame.
        var (bg, dark, accent) = ResolveDocColors(color);
        var grid = new Grid();
        // No FlowDirection is set on this grid, so it inherits from wherever the box is placed.
        // Column 0 stretches to hold the words, and column 1 sizes to the breakdown.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Left column: amount in words
        var left = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            FlowDirection = FlowDirection.LeftToRight,
        };
        left.Children.Add(InvoiceTheme.TextSingle("المبلغ بالحروف",
            fontSize: 10,
            fontWeight: FontWeights.SemiBold,
            color: InvoiceTheme.Colors.TextMuted,
            alignment: TextAlignment.Right));
        // Wrapping is turned off and the width is capped at 380 just below, so the amount in words
        // stays on one line no wider than that.
        var words = InvoiceTheme.Text(amountInWords,
            fontSize: 13,
            fontWeight: FontWeights.Normal,
            color: InvoiceTheme.Colors.TextSecondary,
            alignment: TextAlignment.Right, wrap: false);
        words.Margin = new Thickness(0, 4, 0, 0);
        words.MaxWidth = 380;
        left.Children.Add(words);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        // Right column: breakdown + final
        var breakdown = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The pre-discount subtotal is rebuilt from the final amount as final + discount − tax.
        // E.g. final 115, discount 10, tax 5 gives 120, and a null tax counts as zero. A null,
        // zero or negative discount skips both the subtotal row and the discount row.
        if (discount is > 0)
        {
            breakdown.Children.Add(KvRow("المجموع قبل الخصم",
                InvoiceTheme.Currency(finalAmount + discount.Value - (tax ?? 0)), InvoiceTheme.Colors.TextMuted));
            // The minus sign is prepended as text, so Currency receives the positive discount
            // amount.
            breakdown.Children.Add(KvRow("الخصم",
                "− " + InvoiceTheme.Currency(discount.Value), InvoiceTheme.Colors.Danger));
        }
        if (tax is > 0)
        {
            breakdown.Children.Add(KvRow("الضريبة",
                InvoiceTheme.Currency(tax.Value), InvoiceTheme.Colors.TextSecondary));
        }
        // The thin rule separating the breakdown from the final line appears only when at least
        // one breakdown row was added above.
        if (discount is > 0 || tax is > 0)
        {
            breakdown.Children.Add(InvoiceTheme.HRule(InvoiceTheme.Colors.BorderSoft, 1, 4, 4));
        }

        // Label on the left, value on the right
        var finalRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // finalLabel replaces the default total caption, and null keeps the default.
        var labelBlock = InvoiceTheme.TextSingle(finalLabel ?? "الإجمالي",
            fontSize: 14,
            fontWeight: FontWeights.Bold,
            color: InvoiceTheme.Colors.TextPrimary,
            alignment: TextAlignment.Right);
        labelBlock.VerticalAlignment = VerticalAlignment.Center;
        finalRow.Children.Add(labelBlock);

        var valueBlock = InvoiceTheme.TextSingle(InvoiceTheme.Currency(finalAmount),
            fontSize: 23,
            fontWeight: FontWeights.Bold,
            color: dark,
            alignment: TextAlignment.Right);
        valueBlock.VerticalAlignment = VerticalAlignment.Center;
        // The 12-unit left margin spaces the amount away from the label in this horizontal stack.
        valueBlock.Margin = new Thickness(12, 0, 0, 0);
        finalRow.Children.Add(valueBlock);

        breakdown.Children.Add(finalRow);
        Grid.SetColumn(breakdown, 1);
        grid.Children.Add(breakdown);

        // The 12-unit top and bottom margins separate the box from neighboring blocks.
        return new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 12, 0, 12),
            Child = grid,
        };
    }

    /// <summary>
    /// Builds a key/value line for the TotalBox breakdown. The key sits in an Auto column sized to
    /// its text, and the value sits in a star column that takes the remaining width, 12 units away.
    /// Which side each column lands on depends on the inherited FlowDirection.
    /// </summary>
    private static Grid KvRow(string key, string value, Color valueColor)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // In RTL: column 0 = right (start of reading), column 1 = left (end)
        // Key goes on the right (column 0), value on the left (column 1)
        var k = InvoiceTheme.TextSingle(key, fontSize: 12,
            fontWeight: FontWeights.SemiBold, color: InvoiceTheme.Colors.TextSecondary, alignment: TextAlignment.Right);
        Grid.SetColumn(k, 0);
        grid.Children.Add(k);

        // Only the value takes the caller's color, e.g. Danger for the discount line.
        var v = InvoiceTheme.TextSingle(value, fontSize: 12,
            fontWeight: FontWeights.Bold, color: valueColor, alignment: TextAlignment.Left);
        v.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);

        return grid;
    }

    // ── Signature row ─────────────────────────────────────────────────────────

    /// <summary>
    /// One horizontal band of N evenly spaced signature lines. Each line is
    /// a thin underline with the role name compact BELOW it — matches the
    /// invoice-detail printed receipts the rest of the app produces.
    /// </summary>
    public static UIElement SignatureRow(params string[] labels)
    {
        // The 24-unit top margin leaves room above the lines for handwritten signatures.
        var grid = new Grid
        {
            Margin = new Thickness(0, 24, 0, 8),
            FlowDirection = FlowDirection.RightToLeft
        };
        // There is one equal star column per label, so passing no labels gives an empty grid.
        for (int i = 0; i < labels.Length; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < labels.Length; i++)
        {
            // The edge rule matches MetadataRow but uses 8 units: outer edges are flush and
            // neighbors are 16 units apart.
            var stack = new StackPanel
            {
                Margin = new Thickness(i == 0 ? 0 : 8, 0, i == labels.Length - 1 ? 0 : 8, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FlowDirection = FlowDirection.RightToLeft,
            };
            // The 1-unit line is inset 8 units on each side and sits 4 units above its label.
            stack.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(InvoiceTheme.Colors.BorderStrong),
                Margin = new Thickness(8, 0, 8, 4),
            });
            stack.Children.Add(InvoiceTheme.TextSingle(labels[i],
                fontSize: 10,
                fontWeight: FontWeights.SemiBold,
                color: InvoiceTheme.Colors.TextMuted,
                alignment: TextAlignment.Center));
            Grid.SetColumn(stack, i);
            grid.Children.Add(stack);
        }

        return grid;
    }

    // ── Page footer ───────────────────────────────────────────────────────────

    /// <summary>
    /// Pinned at the bottom of the page — printed-at timestamp, thank-you
    /// slogan, and page counter. Always intended to be placed after
    /// the last block on a page.
    /// </summary>
    public static UIElement PageFooter(int pageNumber, int totalPages, string? thankYouText = null)
    {
        // The columns are Auto, star and Auto. Under RightToLeft flow, the printed-at text lands
        // at the right edge, the thank-you line is centered in the middle, and the page counter
        // sits at the left edge.
        var grid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            FlowDirection = FlowDirection.RightToLeft
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // DateTime.Now is read when the footer is built, so each page carries the time its footer
        // was created.
        var printedAt = InvoiceTheme.TextSingle($"طُبِعَت: {InvoiceTheme.DateTime(DateTime.Now)}",
            fontSize: 10, color: InvoiceTheme.Colors.TextMuted, alignment: TextAlignment.Right);
        Grid.SetColumn(printedAt, 0);
        grid.Children.Add(printedAt);

        // A null thankYouText uses the built-in slogan. An empty string passes through the ??
        // check, printing nothing while keeping the middle column.
        var thanks = InvoiceTheme.TextSingle(
            thankYouText ?? "شُكراً لِتَعامُلِكُم مَعَنا • منظومة المنارة",
            fontSize: 10,
            fontWeight: FontWeights.SemiBold,
            color: InvoiceTheme.Colors.TextSecondary,
            alignment: TextAlignment.Center);
        Grid.SetColumn(thanks, 1);
        grid.Children.Add(thanks);

        // Both numbers are printed exactly as given, and nothing here relates pageNumber to
        // totalPages.
        var pager = InvoiceTheme.TextSingle($"صفحة {InvoiceTheme.Int(pageNumber)} من {InvoiceTheme.Int(totalPages)}",
            fontSize: 10,
            fontWeight: FontWeights.SemiBold,
            color: InvoiceTheme.Colors.TextSecondary,
            alignment: TextAlignment.Left);
        Grid.SetColumn(pager, 2);
        grid.Children.Add(pager);

        // A soft horizontal rule from InvoiceTheme.HRule is placed above the footer row.
        return new StackPanel
        {
            Children =
            {
                InvoiceTheme.HRule(InvoiceTheme.Colors.BorderSoft, 1, 0, 4),
                grid,
            },
        };
    }

    // ── Watermark ─────────────────────────────────────────────────────────────

    public enum WatermarkKind
    {
        Paid,        // مدفوع — large green diagonal
        Refunded,    // مُسترَدّ — large red diagonal
        Void,        // مُلغى — large red diagonal
        Draft,       // مُسوَّدة — large muted gray diagonal
        Quotation,   // عَرض سعر — large brand-colored diagonal
    }

    /// <summary>
    /// Big diagonal watermark stamp for status-heavy documents. Renders a
    /// large semi-transparent badge tilted at ~25° with an accent border.
    /// Drop into the page chrome (above or below content) — it's an overlay
    /// element, doesn't push the rest of the document around.
    /// </summary>
    public static UIElement Watermark(WatermarkKind kind)
    {
        // Each kind picks a fixed label and a theme color. An undefined enum value falls to the
        // default case with empty text, which still renders an empty framed box.
        string text;
        Color color;
        switch (kind)
        {
            case WatermarkKind.Paid:        (text, color) = ("مَدفوع", InvoiceTheme.Colors.Success); break;
            case WatermarkKind.Refunded:    (text, color) = ("مُسترَدّ", InvoiceTheme.Colors.Danger); break;
            case WatermarkKind.Void:        (text, color) = ("مُلغى", InvoiceTheme.Colors.Danger); break;
            case WatermarkKind.Draft:       (text, color) = ("مُسوَّدة", InvoiceTheme.Colors.TextMuted); break;
            case WatermarkKind.Quotation:   (text, color) = ("عَرض سعر", InvoiceTheme.Colors.BrandPrimary); break;
            default:                        (text, color) = ("", InvoiceTheme.Colors.TextMuted); break;
        }

        // The opacities multiply: the border brush is 0.18 and the whole element 0.20, so the
        // frame draws at about 0.036 and the text at 0.20. The −25 rotation is a LayoutTransform,
        // so layout measures the element by its rotated bounds, and the container the caller
        // chooses decides whether it overlays other content.
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(color) { Opacity = 0.18 },
            BorderThickness = new Thickness(8),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(60, 30, 60, 30),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Opacity = 0.20,
            Child = InvoiceTheme.TextSingle(text,
                fontSize: 110,
                fontWeight: FontWeights.Bold,
                color: color,
                alignment: TextAlignment.Center),
            LayoutTransform = new System.Windows.Media.RotateTransform(-25),
        };

        return border;
    }

    // ── Status badge ──────────────────────────────────────────────────────────

    /// <summary>Standalone colored pill — used for the payment status badge.</summary>
    public static UIElement StatusBadge(string text, DocColor color = DocColor.Success)
    {
        // bg fills the pill, accent draws the 2-unit outline, and dark colors the 17-pt text. A
        // corner radius of 20 rounds the ends into a pill at this height.
        var (bg, dark, accent) = ResolveDocColors(color);
        var badge = new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(accent),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 8, 24, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
            Child = InvoiceTheme.TextSingle(text,
                fontSize: 17,
                fontWeight: FontWeights.Bold,
                color: dark,
                alignment: TextAlignment.Center),
        };
        return badge;
    }

    // ── Section header ────────────────────────────────────────────────────────

    /// <summary>
    /// Colored section heading rendered above a list-of-rows block (e.g. the
    /// "بيانات الوثيقة" / "بيانات العميل" / "الجهة المسلِّمة" sections).
    /// </summary>
    public static UIElement SectionHeader(string title, string? icon = null, DocColor color = DocColor.Brand, DocColor? accentColor = null)
    {
        color = accentColor ?? color;
        // The accent color is discarded: dark is used for the text, the icon and the 1.5-unit
        // bottom rule.
        var (bg, dark, _) = ResolveDocColors(color);
        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.RightToLeft,
        };
        // The icon is followed by two spaces and shares the title's size and color. A null or
        // empty icon shows only the title.
        if (!string.IsNullOrEmpty(icon))
        {
            inner.Children.Add(InvoiceTheme.TextSingle(icon + "  ",
                fontSize: 14, fontWeight: FontWeights.Bold, color: dark, alignment: TextAlignment.Right));
        }
        inner.Children.Add(InvoiceTheme.TextSingle(title,
            fontSize: 14, fontWeight: FontWeights.Bold, color: dark, alignment: TextAlignment.Right));

        return new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(dark),
            BorderThickness = new Thickness(0, 0, 0, 1.5),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 8, 0, 4),
            Child = inner,
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    // ── Doc-color palette resolution ───────────────────────────────────────────

    /// <returns>(band background, accent color used for text + lines, border accent)</returns>
    private static (Color band, Color dark, Color accent) ResolveDocColors(DocColor color) => color switch
    {
        DocColor.Brand   => (InvoiceTheme.Colors.BrandPrimaryLight, InvoiceTheme.Colors.BrandPrimary, InvoiceTheme.Colors.BrandPrimary),
        DocColor.Success => (InvoiceTheme.Colors.SuccessBg,         InvoiceTheme.Colors.Success,      InvoiceTheme.Colors.Success),
        DocColor.Danger  => (InvoiceTheme.Colors.DangerBg,          InvoiceTheme.Colors.Danger,       InvoiceTheme.Colors.Danger),
        DocColor.Warning => (InvoiceTheme.Colors.WarningBg,         InvoiceTheme.Colors.Warning,       InvoiceTheme.Colors.Warning),
        DocColor.Neutral => (InvoiceTheme.Colors.HeaderBg,          InvoiceTheme.Colors.TextSecondary, InvoiceTheme.Colors.BorderSoft),
        _                => (InvoiceTheme.Colors.HeaderBg,          InvoiceTheme.Colors.TextPrimary,   InvoiceTheme.Colors.BorderSoft),
    };

    // ── Small helpers ────────────────────────────────────────────────────────

    private static BitmapImage? ByteArrayToImage(byte[]? imageData)
    {
        // Null or empty input returns null before any WPF object is created.
        if (imageData == null || imageData.Length == 0) return null;
        try
        {
            var image = new BitmapImage();
            using var mem = new MemoryStream(imageData);
            mem.Position = 0;
            image.BeginInit();
            image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
            // OnLoad makes EndInit read and decode the whole stream immediately. This is what lets
            // the MemoryStream be disposed when the method returns without losing the pixels.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = null;
            image.StreamSource = mem;
            image.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
        catch
        {
            // Corrupt or unsupported image bytes make decoding throw, and the caller receives
            // null.
            return null;
        }
    }

    /// <summary>QR code block — bordered code of the given size with an optional caption underneath.</summary>
    public static UIElement? QrBlock(string content, string? caption = null, double size = 70d)
    {
        // This uses the same GenerateQr call as Header. A null result makes the whole block null,
        // so callers must check before adding it to a panel.
        var qr = CodeImageHelper.GenerateQr(content, 3);
        if (qr is null) return null;
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // size sets both the width and height of the frame, and the default of 70 is slightly
        // larger than Header's fixed 64. The image is LeftToRight for the same mirroring reason as
        // in Header.
        stack.Children.Add(new Border
        {
            Width = size,
            Height = size,
            Padding = new Thickness(2),
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            BorderBrush = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            Child = new Image { Source = qr, Stretch = Stretch.Uniform, FlowDirection = FlowDirection.LeftToRight },
        });
        // With no caption, or an empty one, only the framed code is shown.
        if (!string.IsNullOrEmpty(caption))
        {
            stack.Children.Add(InvoiceTheme.TextSingle(caption,
                fontSize: 9, fontWeight: FontWeights.SemiBold, color: InvoiceTheme.Colors.TextMuted, alignment: TextAlignment.Center));
        }
        return stack;
    }
}
