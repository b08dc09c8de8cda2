/*
 * Turns the banking cards shown at print time into a fixed report snapshot that a printout or
 * message can read. Build is the only way to create one, since the constructor is private. It
 * keeps the chosen cards, filters and orders each card's movements by direction and date, and
 * formats them into text lines. Totals and captions are then worked out on demand from the stored
 * services.
 */
namespace pos_app.Screens.Treasury.Banking;

public sealed class BankingReport
{
    public const string Title = "تقرير الخدمات المصرفية";

    public const string NothingCheckedMessage =
        "لم تُحدَّد أي خدمة — حدّد خدمةً واحدة على الأقل بمربّعها ثم اطبع";

    public const string NothingToPrintMessage =
        "لا عمليات بالخدمات المصرفية في هذه الفترة — لا شيء يُطبع";

    public string PeriodText { get; }
    public string DirectionText { get; }
    public DateTime PrintedAt { get; }
    public IReadOnlyList<Service> Services { get; }

    /// <summary>
    /// Report totals add up each card's own In, Out and Count, not the filtered lines, so the
    /// direction filter never changes them; with no services every total is 0.
    /// </summary>
    public decimal TotalIn => Services.Sum(s => s.In);
    public decimal TotalOut => Services.Sum(s => s.Out);
    /// <summary>
    /// For example, 500 in and 120 out give a net of 380.
    /// </summary>
    public decimal TotalNet => TotalIn - TotalOut;
    public int TotalCount => Services.Sum(s => s.Count);
    /// <summary>
    /// Counts only the lines kept after the direction filter, so it can be smaller than TotalCount.
    /// </summary>
    public int LinesCount => Services.Sum(s => s.Lines.Count);

    private BankingReport(
        string periodText,
        string directionText,
        DateTime printedAt,
        IReadOnlyList<Service> services)
    {
        PeriodText = periodText;
        DirectionText = directionText;
        PrintedAt = printedAt;
        Services = services;
    }

    /// <summary>
    /// يُبنى من البطاقات الظاهرة للموظّف وقت الطباعة:
    /// إن كان التحديد مفعّلاً فما حُدّد بمربّعه هو ما يُطبع
    /// وحده. خدمةٌ بلا حركة تبقى ظاهرةً بصفرها.
    /// </summary>
    public static BankingReport Build(
        IReadOnlyList<BankingCard> cards,
        bool selectionApplies,
        string direction,
        string periodText,
        DateTime printedAt)
    {
        // With selectionApplies false every card is kept whatever its box shows. A card with no
        // matching movements still yields a Service with its card totals and an empty Lines list.
        var services = cards
            .Where(c => !selectionApplies || c.IsChecked)
            .ToList()
            .Select(c => new Service(
                c.Name,
                c.Count,
                c.In,
                c.Out,
                c.Movements
                    .Where(m => direction switch
                    {
                        "in" => m.In > 0,
                        "out" => m.Out > 0,
                        _ => true,
                    })
                    .OrderBy(m => m.Date)
                    .Select(m => new Line(
                        m.Date.ToString("yyyy/MM/dd",
                            System.Globalization.CultureInfo.InvariantCulture),
                        m.Date.ToString("HH:mm",
                            System.Globalization.CultureInfo.InvariantCulture),
                        m.Kind,
                        m.DocNumber,
                        string.IsNullOrWhiteSpace(m.Party) ? "—" : m.Party,
                        m.In,
                        m.Out,
                        m.UserName,
                        m.In > 0))
                    .ToList()))
            .ToList();

        // Uses the same mapping as the movement filter, so any value other than "in" or "out" is
        // labelled as all movements.
        string dir = direction switch
        {
            "in" => "الداخل وحده",
            "out" => "الخارج وحده",
            _ => "الكل",
        };

        return new BankingReport(periodText, dir, printedAt, services);
    }

    public string DocName => "تقرير الخدمات المصرفية — " + PeriodText;

    /// <summary>
    /// Lists services in card order, with totals formatted by Money.
    /// </summary>
    public string WhatsAppCaption =>
        $"🏦 *{Title}*\n\n" +
        $"• الفترة: {PeriodText}\n" +
        $"• الخدمات: {string.Join(" · ", Services.Select(s => s.Name))}\n" +
        $"• داخل: {Money(TotalIn)} · خارج: {Money(TotalOut)} · الصافي: {Money(TotalNet)}\n\n" +
        "منظومة المنارة";

    /// <summary>
    /// Invariant N2 always gives a comma thousands separator and two decimals, so 1234.5 becomes
    /// "1,234.50" on any machine culture.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    public sealed record Line(
        string DateText,
        string TimeText,
        string Kind,
        string DocNumber,
        string Party,
        decimal In,
        decimal Out,
        string UserName,
        bool IsIncoming);

    public sealed record Service(
        string Name,
        int Count,
        decimal In,
        decimal Out,
        IReadOnlyList<Line> Lines)
    {
        public decimal Net => In - Out;

        /// <summary>
        /// Sums only the filtered lines, so it differs from In whenever the direction filter
        /// dropped movements.
        /// </summary>
        public decimal LinesIn => Lines.Sum(l => l.In);
        public decimal LinesOut => Lines.Sum(l => l.Out);
    }
}
