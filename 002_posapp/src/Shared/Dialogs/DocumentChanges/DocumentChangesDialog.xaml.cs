/*
 * The change log window: one card per edit, delete or drawer movement of a document, newest as
 * given, with when and by whom, a brief of what changed, chips for the areas it touched (drawer,
 * banking, customer or supplier account, stock), and the detail lines on demand. Opening it marks
 * its changes read, so the badges that counted them as new drop them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Dialogs.DocumentChanges;

/// <summary>
/// نصّ منطقة التفاصيل في سجلّ التغييرات مع لوني خلفيته وحبره.
/// </summary>
public sealed record ChangeLogArea(string Text, string Background, string Foreground);

public partial class DocumentChangesDialog : Window
{
    /// <summary>One card as the window shows it.</summary>
    public sealed class Card
    {
        public string Heading { get; init; } = string.Empty;
        public string When { get; init; } = string.Empty;
        public string User { get; init; } = string.Empty;
        public string Badge { get; init; } = string.Empty;
        public string Brief { get; init; } = string.Empty;
        public string Summary { get; init; } = string.Empty;
        public bool IsUnread { get; init; }
        public bool HasDetail { get; init; }
        public bool IsExpanded { get; set; }
        public IReadOnlyList<ChangeLogArea> Areas { get; init; } = new List<ChangeLogArea>();
        public IReadOnlyList<string> Lines { get; init; } = new List<string>();
        public IReadOnlyList<string> Warnings { get; init; } = new List<string>();
    }

    public IReadOnlyList<DocumentChange> Changes { get; }
    public IReadOnlyList<Card> Cards { get; }

    public DocumentChangesDialog(string title, IReadOnlyList<DocumentChange> cards, bool expandAll = false,
        bool detail = true, string? footer = null)
    {
        InitializeComponent();
        Changes = cards ?? new List<DocumentChange>();
        Title = title;
        TitleText.Text = title;

        var now = DateTime.Now;
        Cards = Changes.Select(c => ToCard(c, now, expandAll, detail)).ToList();
        CardsList.ItemsSource = Cards;
        EmptyText.Visibility = Cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NewText.Text = ChangeLogRules.NewText(Cards.Count(c => c.IsUnread));
        if (!string.IsNullOrWhiteSpace(footer))
        {
            FooterText.Text = footer;
            FooterText.Visibility = Visibility.Visible;
        }

        // Seen once the window is up: the badges stop counting these changes as new.
        Loaded += (_, _) => ChangeReadStore.MarkRead(Changes.Select(c => c.Key).Where(k => !k.IsNone).ToList());
    }

    private static Card ToCard(DocumentChange c, DateTime now, bool expandAll, bool detail)
    {
        string heading = string.IsNullOrWhiteSpace(c.Number) ? c.Title : $"{c.Title} {c.Number}";
        if (!string.IsNullOrWhiteSpace(c.PartyName)) heading += " — " + c.PartyName;
        string brief = ChangeLogRules.Brief(c);
        bool hasDetail = detail && (c.Lines.Count > 0 || c.Warnings.Count > 0
                                    || (!string.IsNullOrWhiteSpace(c.Summary) && !ChangeLogRules.BriefSaysSummary(c)));
        return new Card
        {
            Heading = ChangeLogRules.Plain(heading),
            When = DocumentChangeRules.When(c.At, now),
            User = DocumentChangeRules.UserOf(c.User),
            Badge = c.IsDelete ? "حُذف" : ChangeLogRules.Plain(c.BadgeText),
            Brief = brief.Length > 0 ? brief : ChangeLogRules.Plain(c.Summary),
            Summary = ChangeLogRules.Plain(c.Summary),
            IsUnread = !c.Key.IsNone && !ChangeReadStore.IsRead(c.Key),
            HasDetail = hasDetail,
            IsExpanded = hasDetail && expandAll,
            Areas = ChangeLogRules.AreaLabels(c).Select(AreaOf).ToList(),
            Lines = c.Lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(ChangeLogRules.Plain).ToList(),
            Warnings = c.Warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Select(ChangeLogRules.Plain).ToList(),
        };
    }

    /// <summary>Each area keeps one colour across the log.</summary>
    private static ChangeLogArea AreaOf(string label) => label switch
    {
        ChangeLogRules.DrawerLabel => new(label, "#DCFCE7", "#166534"),
        ChangeLogRules.BankingLabel => new(label, "#DBEAFE", "#1E40AF"),
        ChangeLogRules.CustomerLabel => new(label, "#FEF3C7", "#92400E"),
        ChangeLogRules.SupplierLabel => new(label, "#EDE9FE", "#5B21B6"),
        ChangeLogRules.StockLabel => new(label, "#E0F2FE", "#075985"),
        _ => new(label, "#F1F5F9", "#334155"),
    };

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
