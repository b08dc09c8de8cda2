/*
 * Turns one Expense record into a single fixed-size, right-to-left WPF page by stacking shared
 * theme components in a StackPanel, from the header through the amount card and description to the
 * signatures and footer. Two private helpers each open a short-lived database scope to fetch the
 * cashier's username and the service's name. Both helpers return null when the id is missing or
 * anything fails, and the page then shows a fallback label instead. The page is measured, arranged
 * and laid out before it is returned, so the caller receives an element whose layout is already
 * computed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing.Theme;
using static pos_app.Shared.Helpers.Printing.Theme.InvoiceComponents;

namespace pos_app.Shared.Helpers.Printing;

public static class ExpenseVoucherBuilder
{
    /// <summary>يبني إيصال المصروف كعنصر WPF (جاهز للطباعة المباشرة أو لتحويله PDF).</summary>
    public static Grid CreateVoucher(Expense expense)
    {
        // This size matches the Measure and Arrange calls at the end of the method, so changing
        // one without the others would clip or stretch the content.
        var page = new Grid
        {
            Width  = 794,
            Height = 1123,
            Background = new SolidColorBrush(InvoiceTheme.Colors.White),
            FlowDirection = FlowDirection.RightToLeft
        };

        var root = new StackPanel { Margin = new Thickness(40, 28, 40, 28) };
        root.Children.Add(Header());
        root.Children.Add(DocumentTitle("إيصال مَصروف", DocColor.Danger));

        // The service name is resolved once and reused by both the badge text and the split
        // breakdown line, so at most one query runs for it.
        string? serviceName = ResolveServiceName(expense.ServiceId);
        // Any payment method other than the services and split values, including null, falls to
        // the cash label, and the services label includes the name only when the lookup succeeded.
        string typeLabel = expense.PaymentMethod switch
        {
            "خدمات"  => serviceName == null ? "مَصروف خِدمات" : $"مَصروف خِدمات — {serviceName}",
            "متعدد"  => "مَصروف مُقَسَّم (نَقدي + خِدمات)",
            _        => "مَصروف نَقدي"
        };
        var badge = StatusBadge(typeLabel, DocColor.Danger);
        // The margin is set only when the badge is a FrameworkElement; otherwise the badge is
        // added without extra spacing.
        if (badge is FrameworkElement bf) bf.Margin = new Thickness(0, 0, 0, 8);
        root.Children.Add(badge);

        string? cashierName = ResolveCashierName(expense.UserId);
        // This uses the same three-way split as the badge but with shorter wording for the
        // metadata row, so both switches must change together if a payment method is added.
        string paymentLabel = expense.PaymentMethod switch
        {
            "خدمات"  => "خِدمات",
            "متعدد"  => "مُقَسَّم (نَقدي + خِدمات)",
            _        => "نَقدي"
        };
        // A missing expense number or an unresolved cashier shows a dash rather than an empty
        // cell.
        root.Children.Add(MetadataRow(
            ("رَقم الإيصال", expense.ExpenseNumber ?? "—"),
            ("التَّاريخ",     InvoiceTheme.DateTime(expense.ExpenseDate)),
            ("الكاشير",       cashierName ?? "—"),
            ("طريقة الدَّفع", paymentLabel)
        ));

        var amountBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        amountBox.Children.Add(InvoiceTheme.TextSingle("قِيمة المَصروف", 14,
            new System.Windows.FontWeight?(System.Windows.FontWeights.Bold), InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
        amountBox.Children.Add(InvoiceTheme.TextSingle(InvoiceTheme.Currency(expense.Amount), 36,
            new System.Windows.FontWeight?(System.Windows.FontWeights.Bold), InvoiceTheme.Colors.Danger, TextAlignment.Center));
        // Only split expenses show the two parts under the total; for example, 150 paid as 100
        // cash and 50 services shows both figures. The parts are printed as stored and are not
        // checked to add up to Amount.
        if (expense.PaymentMethod == "متعدد")
        {
            string svcLabel = serviceName != null ? $"خِدمات ({serviceName})" : "خِدمات";
            amountBox.Children.Add(InvoiceTheme.TextSingle(
                $"نَقدي {InvoiceTheme.Currency(expense.CashAmount)}  +  {svcLabel} {InvoiceTheme.Currency(expense.ServiceAmount)}",
                12, new System.Windows.FontWeight?(System.Windows.FontWeights.SemiBold),
                InvoiceTheme.Colors.TextSecondary, TextAlignment.Center));
        }
        var amountCard = new Border
        {
            Background      = new SolidColorBrush(InvoiceTheme.Colors.DangerBg),
            BorderBrush     = new SolidColorBrush(InvoiceTheme.Colors.Danger),
            BorderThickness = new Thickness(2),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(16, 12, 16, 12),
            Margin          = new Thickness(0, 8, 0, 8)
        };
        amountCard.Child = amountBox;
        root.Children.Add(amountCard);

        root.Children.Add(SectionHeader("بيان المَصروف", "📝", DocColor.Danger));
        var descCard = new Border
        {
            Background      = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
            BorderBrush     = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(12, 8, 12, 8),
            Margin          = new Thickness(0, 0, 0, 8),
            MinHeight       = 80
        };
        // The dash placeholder is computed twice, once for the text and once for AutoAlign, so the
        // alignment is chosen from the same string that is displayed.
        descCard.Child = InvoiceTheme.Text(
            string.IsNullOrWhiteSpace(expense.Description) ? "—" : expense.Description,
            13, null, InvoiceTheme.Colors.TextPrimary,
            InvoiceTheme.AutoAlign(string.IsNullOrWhiteSpace(expense.Description) ? "—" : expense.Description),
            wrap: true);
        root.Children.Add(descCard);

        // A failure while converting the amount to words is swallowed and leaves the string empty,
        // which drops the whole words box instead of failing the page.
        string amountWords = "";
        try { amountWords = InvoiceTheme.AmountInWords(expense.Amount); } catch { /* ignore */ }
        if (!string.IsNullOrEmpty(amountWords))
        {
            var wordsBox = new Border
            {
                Background      = new SolidColorBrush(InvoiceTheme.Colors.HeaderBg),
                BorderBrush     = new SolidColorBrush(InvoiceTheme.Colors.BorderSoft),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(12, 8, 12, 8),
                Margin          = new Thickness(0, 0, 0, 8)
            };
            var stack = new StackPanel();
            stack.Children.Add(InvoiceTheme.TextSingle("المَبلغ بالحُروف:", 10,
                new System.Windows.FontWeight?(System.Windows.FontWeights.Bold), InvoiceTheme.Colors.TextMuted, TextAlignment.Right));
            stack.Children.Add(InvoiceTheme.Text(amountWords, 13, System.Windows.FontWeights.SemiBold,
                InvoiceTheme.Colors.TextPrimary, InvoiceTheme.AutoAlign(amountWords), wrap: false));
            wordsBox.Child = stack;
            root.Children.Add(wordsBox);
        }

        root.Children.Add(SignatureRow("تَوقيع المُستلِم", "خَتم المحل", "تَوقيع المُسلِّم"));
        root.Children.Add(PageFooter(1, 1));

        page.Children.Add(root);
        // Forcing measure, arrange and layout here means the element's size and children are
        // already laid out before the caller prints or renders it.
        page.Measure(new Size(794, 1123));
        page.Arrange(new Rect(0, 0, 794, 1123));
        page.UpdateLayout();
        return page;
    }

    private static string? ResolveCashierName(int? userId)
    {
        // A missing or non-positive id returns null without touching the database, and a user that
        // is not found or a query that throws also yields null.
        if (!userId.HasValue || userId.Value <= 0) return null;
        try
        {
            // Each call creates a new DI scope, so the AppDbContext is disposed when the using
            // ends, and AsNoTracking keeps that context from tracking the read-only entity.
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
            return db.Users.AsNoTracking().FirstOrDefault(u => u.Id == userId.Value)?.Username;
        }
        catch { return null; }
    }

    private static string? ResolveServiceName(int? serviceId)
    {
        // This follows the same pattern as the cashier lookup, returning the service's Name, or
        // null for a bad id, a missing row or an exception.
        if (!serviceId.HasValue || serviceId.Value <= 0) return null;
        try
        {
            using var scope = App.ServiceProvider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.AppDbContext>();
            return db.Services.AsNoTracking().FirstOrDefault(s => s.Id == serviceId.Value)?.Name;
        }
        catch { return null; }
    }
}
