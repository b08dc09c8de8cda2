/*
 * Turns raw sales cells into chart bars, summary tiles and print data for a statistics screen.
 * Apply stores the cells, the range and the previous period's total, then Rebuild sends them, the
 * current clock and the selected view to PeriodSalesMath.Build. Rebuild copies the resulting bars
 * into an observable collection and refreshes every binding at once. Changing View rebuilds from
 * the same stored inputs, so Apply must run before the chart shows data.
 * ProductStatisticsAverage.PerDay copies a product's statistics and divides only its four amount
 * properties by a day count, so TotalSales 700 over 7 days becomes 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Statistics
{
    /// <summary>
    /// عمود واحد من مخطط المبيعات.
    /// </summary>
    public sealed class PeriodSalesBar
    {
        /// <summary>الجزء القياسي: النسبة من الحد الأعلى للنطاق.</summary>
        public double Fill { get; set; }

        /// <summary>الجزء التكميلي حتى الحد الأعلى للنطاق.</summary>
        public double Rest => 1d - Fill;

        /// <summary>
        /// Tone, Fill, ValueText and the tip lines have setters, so they can change after the bar
        /// is created; the init-only members are fixed once the bar is built.
        /// </summary>
        public PeriodBarTone Tone { get; set; }

        /// <summary>التسمية القصيرة تحت العمود.</summary>
        public string Label { get; init; } = "";

        /// <summary>تسمية فرعية تحت التسمية الأساسية عند الحاجة.</summary>
        public string SubLabel { get; init; } = "";

        /// <summary>
        /// The bar's sales amount; Print rounds it for the printed chart, and HasValue and CanOpen
        /// depend on it.
        /// </summary>
        public decimal Value { get; init; }

        /// <summary>
        /// Only a strictly positive amount counts, so a zero or negative bar has no value and
        /// CanOpen is false for it.
        /// </summary>
        public bool HasValue => Value > 0m;

        /// <summary>
        /// Marks a bar whose period is still running; PartialNote carries the text shown for it.
        /// </summary>
        public bool IsPartial { get; init; }

        /// <summary>نص التفسير عند تطاول الزمن — فارغ عند عدم الحاجة.</summary>
        public string PartialNote { get; init; } = "";

        /// <summary>
        /// Print leaves out bars with this flag, so the printed chart stops at the last bar that is
        /// not in the future.
        /// </summary>
        public bool IsFuture { get; init; }

        /// <summary>عدد الفواتير الناجحة.</summary>
        public double Invoices { get; init; }

        /// <summary>
        /// Marks a bar whose interval holds a short day; RareNote carries the text that explains
        /// it.
        /// </summary>
        public bool IsRare { get; init; }

        /// <summary>نص احتواء الفاصل على يوم عهد قصير.</summary>
        public string RareNote { get; init; } = "";

        /// <summary>نص عدد الأيام المحتواة.</summary>
        public string CountNote { get; init; } = "";

        /// <summary>تسمية العمود في العرض.</summary>
        public string ValueText { get; set; } = "";

        /// <summary>عنوان الطبقة العائمة — اسم الفاصل كاملاً لا مختصره.</summary>
        public string TipTitle { get; init; } = "";

        /// <summary>سطر المبلغ في الطبقة العائمة.</summary>
        public string TipValue { get; set; } = "";

        /// <summary>سطر الفواتير الناجحة في الطبقة العائمة.</summary>
        public string TipInvoices { get; set; } = "";

        /// <summary>سطر حالة الفترة في الطبقة العائمة.</summary>
        public string TipNote { get; set; } = "";

        /// <summary>صافي ربح الفاصل.</summary>
        public decimal Profit { get; init; }

        /// <summary>النسبة القياسية للجزء الربحي.</summary>
        public double ProfitShare { get; set; }

        /// <summary>الجزء التكميلي للجزء الربحي.</summary>
        public double ProfitRest => 1d - ProfitShare;

        /// <summary>ربح الفاصل بالسالب.</summary>
        public bool ProfitIsLoss => Profit < 0m;

        /// <summary>نص صافي الربح في الطبقة العائمة.</summary>
        public string TipProfit { get; set; } = "";

        /// <summary>نص صافي الربح في العرض.</summary>
        public string ProfitText { get; set; } = "";

        /// <summary>وصف الفاصل الذي ينقله فتح مبيعاته.</summary>
        public SalesSlice? Slice { get; init; }

        /// <summary>إجمالي تلك الطبقة وقت القياس.</summary>
        public decimal SliceTotal { get; init; }

        /// <summary>أيام الفاصل.</summary>
        public int SliceDays { get; init; } = 1;

        /// <summary>نص أيام الفاصل.</summary>
        public string SliceNote { get; init; } = "";

        /// <summary>العمود يقبل الفتح إن حمل قيمة ووصف فاصل.</summary>
        public bool CanOpen => HasValue && Slice is not null;
    }

    /// <summary>
    /// بطاقة واحدة من شريط مبيعات الفترة.
    /// </summary>
    public sealed record PeriodSalesTile(
        string Title,
        string Value,
        string Caption,
        string Trend = "",
        int TrendSign = 0,
        string TrendTip = "");

    /// <summary>
    /// نطاق الزمن الذي يُسوَّى به مقياس تغير المبيعات.
    /// </summary>
    /// <param name="From">بداية الفترة.</param>
    /// <param name="Cut">لحظة قطع فترة تطاولها، وإلا مساء آخر يوم مكتمل.</param>
    /// <param name="PreviousFrom">بداية الفترة المرجعية.</param>
    /// <param name="PreviousCut">نهاية المرجعية.</param>
    /// <param name="PreviousName">اسم الفترة المرجعية في نص الإفصاح.</param>
    public readonly record struct PeriodTrendWindow(
        DateTime From,
        DateTime Cut,
        DateTime PreviousFrom,
        DateTime PreviousCut,
        string PreviousName);

    /// <summary>
    /// نتيجة بناء عرض المبيعات.
    /// </summary>
    public sealed class PeriodSalesResult
    {
        /// <summary>العرض المختار.</summary>
        public PeriodSalesViewKind View;

        /// <summary>المقياس.</summary>
        public PeriodScale Scale;

        /// <summary>العنوان.</summary>
        public string Title = "";

        /// <summary>صياغة نطاق الفترة الظاهرة.</summary>
        public string Basis = "";

        /// <summary>الأعمدة من الأقدم إلى الأحدث.</summary>
        public List<PeriodSalesBar> Bars = new();

        /// <summary>وجود بيانات مبيعات فعلية.</summary>
        public bool HasData;

        /// <summary>وجود خط متوسط ظاهر.</summary>
        public bool HasAverage;

        /// <summary>وجود فترة جارية مجزأة.</summary>
        public bool HasPartial;

        /// <summary>وجود فاصل ضيق النطاق.</summary>
        public bool HasRare;

        /// <summary>ارتفاع خط المتوسط ضمن النطاق.</summary>
        public double AverageFill;

        /// <summary>نص متوسط الفترة أو الخط المحايد.</summary>
        public string AverageText = "";

        /// <summary>اسم خط المحايد حين لا يكون متوسط فترة.</summary>
        public string AverageName = "";

        /// <summary>القيمة العددية للمحايد بعد أي تسوية عرض.</summary>
        public decimal Average;

        /// <summary>وجود صافي ربح فوق مبيعاته.</summary>
        public bool HasProfit;

        /// <summary>صافي ربح الفترة.</summary>
        public decimal Profit;

        /// <summary>القيمة العددية لمحايد الربح بذات نتيجة المحايد.</summary>
        public decimal ProfitAverage;

        /// <summary>وجود خط متوسط ربحي ظاهر.</summary>
        public bool HasProfitAverage;

        /// <summary>ارتفاع خط متوسط الربح ضمن نطاق الأعمدة.</summary>
        public double ProfitAverageFill;

        /// <summary>متوسط الربح اليومي.</summary>
        public decimal DayProfitAverage;

        /// <summary>بدء الفترة الظاهرة كاملة بعد أي تسوية عرض.</summary>
        public DateTime From;

        /// <summary>انتهاء الفترة الظاهرة.</summary>
        public DateTime To;

        /// <summary>بطاقة الإجمالي.</summary>
        public PeriodSalesTile TotalTile = new("إجمالي المبيعات", "—", "");

        /// <summary>بطاقة الثانية.</summary>
        public PeriodSalesTile SecondTile = new("متوسط اليوم", "—", "");

        /// <summary>بطاقة الأعلى.</summary>
        public PeriodSalesTile HighTile = new("الأعلى", "—", "");

        /// <summary>بطاقة الأدنى.</summary>
        public PeriodSalesTile LowTile = new("الأدنى", "—", "");

        /// <summary>بطاقة صافي الربح.</summary>
        public PeriodSalesTile ProfitTile = new("صافي الربح", "—", "");

        /// <summary>إجمالي النطاق المحدد.</summary>
        public decimal Total;

        /// <summary>إجمالي الفواتير الناجحة.</summary>
        public int Invoices;

        /// <summary>متوسط اليوم داخل النطاق.</summary>
        public decimal DayAverage;

        /// <summary>عدد الأيام التي قام عليها المتوسط.</summary>
        public int BasisDays;

        /// <summary>استبعاد اليوم الجاري.</summary>
        public bool TodayExcluded;

        /// <summary>نسبة تغير مقابل الفترة المرجعية.</summary>
        public int? TrendPercent;
    }

    /// <summary>
    /// حالة مبيعات الفترة: أعمدة رسمية ونص إفصاحي.
    /// </summary>
    public sealed class PeriodSalesViewModel : BaseViewModel
    {
        /// <summary>
        /// The range, the cells and the previous total are kept after Apply so that switching View
        /// can rebuild without a new Apply call.
        /// </summary>
        private DateTime? _from;
        private DateTime? _to;
        /// <summary>
        /// Null means there is no previous total; it is passed unchanged to Build, which uses it
        /// for the trend.
        /// </summary>
        private decimal? _previousTotal;
        /// <summary>
        /// Starts at the enum's default member until a view is selected.
        /// </summary>
        private PeriodSalesViewKind _view;
        /// <summary>
        /// Never null: Apply replaces a null argument with an empty array.
        /// </summary>
        private IReadOnlyList<SalesHourCell> _cells = Array.Empty<SalesHourCell>();
        /// <summary>
        /// A fresh empty result lets the bindings read before the first Apply, so every tile shows
        /// its placeholder dash value.
        /// </summary>
        private PeriodSalesResult _result = new();

        /// <summary>الوقت المُحقن للاختبارات.</summary>
        internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

        /// <summary>أعمدة العرض.</summary>
        public System.Collections.ObjectModel.ObservableCollection<PeriodSalesBar> Bars { get; } = new();

        /// <summary>
        /// Sets up three commands. Viewing a bar's sales is not handled here; OpenBarCommand only
        /// raises BarSalesRequested.
        /// </summary>
        public PeriodSalesViewModel()
        {
            // Takes either the enum itself or a numeric string, such as one given as a
            // CommandParameter in XAML.
            SelectViewCommand = new RelayCommand(p =>
            {
                // Any other parameter type is ignored without an error.
                if (p is PeriodSalesViewKind k)
                {
                    // Setting the property, not the field, goes through the setter and so rebuilds
                    // the chart.
                    View = k;
                }
                else if (p is string s && int.TryParse(s, out var i)
                    && Enum.IsDefined(typeof(PeriodSalesViewKind), i))
                {
                    // The string must parse and must be a defined member: "9" or "abc" leaves the
                    // view unchanged when no member has that value.
                    View = (PeriodSalesViewKind)i;
                }
            });
            // The parameter is ignored; Print decides by itself whether there is anything to
            // print.
            PrintCommand = new RelayCommand(_ => Print());
            // CanOpen is checked here as well, so a bar with no positive value or no Slice is
            // ignored even if the UI still lets it be clicked.
            OpenBarCommand = new RelayCommand(p =>
            {
                // A null or non-bar parameter fails the pattern test and does nothing.
                if (p is PeriodSalesBar b && b.CanOpen)
                {
                    // With no subscribers the null-conditional call does nothing.
                    BarSalesRequested?.Invoke(b);
                }
            });
        }

        /// <summary>اختيار وعاء الزمن.</summary>
        public ICommand SelectViewCommand { get; }

        /// <summary>طباعة مخطط الفترة المختارة.</summary>
        public ICommand PrintCommand { get; }

        /// <summary>طلب فتح مبيعات فاصل.</summary>
        public ICommand OpenBarCommand { get; }

        /// <summary>طلب فتح مبيعات فاصل محدد.</summary>
        public event Action<PeriodSalesBar>? BarSalesRequested;

        /// <summary>العرض المختار.</summary>
        public PeriodSalesViewKind View
        {
            // IsPeriodView and the other Is flags below read this same field.
            get => _view;
            set
            {
                // When SetProperty reports no change, such as selecting the current view again, no
                // rebuild runs.
                if (!SetProperty(ref _view, value)) return;
                // The rebuild comes after the field is stored, so Build receives the new view.
                Rebuild();
            }
        }

        /// <summary>
        /// These flags have no setters or notifications of their own; they refresh through the
        /// empty-name notification that Rebuild raises.
        /// </summary>
        public bool IsPeriodView => _view == PeriodSalesViewKind.Period;
        public bool IsDailyAverageView => _view == PeriodSalesViewKind.DailyAverage;
        public bool IsWeekAverageView => _view == PeriodSalesViewKind.WeekAverage;
        public bool IsMonthAverageView => _view == PeriodSalesViewKind.MonthAverage;

        /// <summary>النتيجة الحالية.</summary>
        public PeriodSalesResult Result => _result;

        /// <summary>العنوان.</summary>
        public string Title => _result.Title;

        /// <summary>الشريط يحمل مبيعات.</summary>
        public bool HasData => _result.HasData;

        /// <summary>الرسم يحمل متوسطاً.</summary>
        public bool HasAverage => _result.HasAverage;

        /// <summary>الرسم يحمل فترة جارية مجزأة.</summary>
        public bool HasPartial => _result.HasPartial;

        /// <summary>الرسم يحمل عموداً ضيقاً.</summary>
        public bool HasRare => _result.HasRare;

        /// <summary>ارتفاع خط المتوسط.</summary>
        public double AverageFill => _result.AverageFill;

        /// <summary>الشق التكميلي من الارتفاع.</summary>
        public double AverageRest => 1d - _result.AverageFill;

        /// <summary>نص المتوسط.</summary>
        public string AverageText => _result.AverageText;

        /// <summary>اسم خط المحايد حين لا يكون متوسط فترة.</summary>
        public string AverageName => _result.AverageName;

        /// <summary>رقم المحايد في الشريط الإفصاحي.</summary>
        public string AverageValueText => _result.Average.ToString("N0");

        /// <summary>الرسم يحمل خط متوسط ربح ظاهرياً.</summary>
        public bool HasProfitAverage => _result.HasData && _result.HasProfitAverage;

        /// <summary>ارتفاع خط متوسط الربح ضمن المطلق.</summary>
        public double ProfitAverageFill => _result.ProfitAverageFill;

        /// <summary>الشق التكميلي من ارتفاع محايد الربح.</summary>
        public double ProfitAverageRest => 1d - _result.ProfitAverageFill;

        /// <summary>اسم محايد الربح في الشريطين.</summary>
        public string ProfitAverageName => "متوسط الربح";

        /// <summary>رقم محايد الربح في الشريط الإفصاحي.</summary>
        public string ProfitAverageValueText => _result.ProfitAverage.ToString("N0");

        /// <summary>بطاقة الإجمالي.</summary>
        public PeriodSalesTile TotalTile => _result.TotalTile;

        /// <summary>البطاقة الثانية.</summary>
        public PeriodSalesTile SecondTile => _result.SecondTile;

        /// <summary>بطاقة الأعلى.</summary>
        public PeriodSalesTile HighTile => _result.HighTile;

        /// <summary>بطاقة الأدنى.</summary>
        public PeriodSalesTile LowTile => _result.LowTile;

        /// <summary>بطاقة صافي الربح.</summary>
        public PeriodSalesTile ProfitTile => _result.ProfitTile;

        /// <summary>وجود صافي ربح ظاهر.</summary>
        public bool HasProfit => _result.HasData && _result.HasProfit;

        /// <summary>عدد أعمدة الشريط — خمس حين لا تغيب الربح.</summary>
        public int TileColumns => HasProfit ? 5 : 4;

        /// <summary>نص شريط الإفصاحي عند الغياب.</summary>
        public string EmptyMessage
            => PeriodSalesMath.EmptyMessage;

        /// <summary>اثنا عشر عموداً أو أقل تتسع لتسميات كاملة.</summary>
        public bool IsRoomy => _result.Bars.Count <= 12;

        /// <summary>أكثر من ثلاثين عموداً تضغط التسميات وتطلب تدويراً.</summary>
        public bool IsDense => _result.Bars.Count > 31;

        /// <summary>بين الخمسة والعشرين والواحد والثلاثين عموداً.</summary>
        public bool IsTight => _result.Bars.Count is > 24 and <= 31;

        /// <summary>أحد الأعمدة يحمل تسمية فرعية.</summary>
        public bool ShowSubLabels
            => _result.Bars.Any(b => b.SubLabel.Length > 0);

        /// <summary>
        /// يطبق تجميع صفوف عابرة للأيام.
        /// </summary>
        /// <param name="cells">خلايا المبيعات بالتوقيت المحلي.</param>
        /// <param name="from">بداية الاستعلام.</param>
        /// <param name="to">نهاية الاستعلام.</param>
        /// <param name="previousTotal">إجمالي الفترة المرجعية — فارغ حين لا يقوم المقياس على مبيعات فترات.</param>
        public void Apply(
            IReadOnlyList<SalesHourCell>? cells,
            DateTime? from,
            DateTime? to,
            decimal? previousTotal = null)
        {
            // A null list becomes an empty one, so Build never gets null cells and produces an
            // empty result.
            _cells = cells ?? Array.Empty<SalesHourCell>();
            _from = from;
            _to = to;
            // Stored together with the range so that later view switches reuse the same reference
            // total.
            _previousTotal = previousTotal;
            // Apply always rebuilds, even when the arguments are the same as before.
            Rebuild();
        }

        /// <summary>
        /// Rebuild is the only place where _result is replaced and where Bars is refilled.
        /// </summary>
        private void Rebuild()
        {
            // Now() is read on every rebuild, so a later view switch uses the current time and not
            // the time of Apply; tests can replace it through the Now property.
            _result = PeriodSalesMath.Build(
                _cells,
                _from,
                _to,
                Now(),
                _view,
                _previousTotal);
            // The collection is cleared and refilled in place because Bars is a get-only property
            // that the view binds to once; replacing it would not reach that binding.
            Bars.Clear();
            // Bars are added in the order Build returned them, which the result describes as
            // oldest to newest.
            foreach (var b in _result.Bars) Bars.Add(b);
            // An empty property name tells WPF bindings that every property changed, which
            // refreshes all the pass-through properties such as Title, the tiles, HasProfit and
            // the density flags; for example, 20 bars make IsRoomy, IsTight and IsDense all false.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Prints the current result only and never rebuilds, so it shows whatever view was last
        /// built.
        /// </summary>
        private void Print()
        {
            // Either check is enough to stop: a result with data but no bars still shows the
            // warning.
            if (!_result.HasData || _result.Bars.Count == 0)
            {
                // The user sees a warning dialog here, and nothing is sent to the printer.
                DialogHelper.ShowWarning("لا توجد بيانات للطباعة", "تحذير");
                // Returning here keeps the print helper from ever receiving an empty item list.
                return;
            }

            // Each printed item uses the full TipTitle rather than the short Label, and the
            // tooltip note as its sub-label.
            var items = _result.Bars
                .Where(b => !b.IsFuture)
                .Select(b => new PeriodChartItem
                {
                    Label    = b.TipTitle,
                    SubLabel = b.TipNote,
                    Value    = Math.Round(b.Value, 2)
                })
                .ToList();

            // Every view kind other than the three average views uses the plain sales report
            // title.
            var reportTitle = _view switch
            {
                PeriodSalesViewKind.DailyAverage => "تَقرير المتوسط اليومي للمَبيعات",
                PeriodSalesViewKind.WeekAverage => "تَقرير متوسط الأسبوع للمَبيعات",
                PeriodSalesViewKind.MonthAverage => "تَقرير متوسط الشهر للمَبيعات",
                _ => "تَقرير المَبيعات"
            };
            // The average views add the basis text after a dash, because their title alone does
            // not state the period the average covers.
            var subTitle = _view == PeriodSalesViewKind.Period
                ? _result.Title
                : _result.Title + " — " + _result.Basis;
            // The average views add the daily-average tile value after the total; the Period view
            // prints the total alone.
            var summary = _view == PeriodSalesViewKind.Period
                ? _result.TotalTile.Value
                : _result.TotalTile.Value + " · متوسط اليوم " + _result.SecondTile.Value;
            // Reads the result's flag directly; HasData has already been checked above, so this
            // matches the HasProfit property.
            if (_result.HasProfit)
            {
                // The profit tile value is added as a third part, after the total and any daily
                // average.
                summary += " · صافي الربح " + _result.ProfitTile.Value;
            }

            // The printed range comes from the result's From and To, which the result describes as
            // the shown period after any display adjustment, and not from the raw range passed to
            // Apply.
            PrintHelperExtensions.PrintAccountingPeriodChart(
                items, _result.From, _result.To,
                reportTitle, subTitle, summary);
        }
    }

    /// <summary>
    /// تحويل بطاقة إجمالي إلى متوسط اليوم داخل حالة المبيعات.
    /// </summary>
    public static class ProductStatisticsAverage
    {
        /// <summary>خصائص تُقسم على عدد الأيام.</summary>
        public static readonly string[] DividedProperties =
        {
            nameof(ProductSalesStatistics.QuantitySold),
            nameof(ProductSalesStatistics.TotalSales),
            nameof(ProductSalesStatistics.TotalCost),
            nameof(ProductSalesStatistics.TotalDiscountShare)
        };

        /// <summary>نسخة منه مع قسمة الخصائص المقسومة على days.</summary>
        public static ProductSalesStatistics PerDay(ProductSalesStatistics p, decimal days) => new()
        {
            Barcode = p.Barcode, AllBarcodes = p.AllBarcodes, ProductName = p.ProductName,
            CategoryId = p.CategoryId, SalePrice = p.SalePrice, PurchasePrice = p.PurchasePrice,
            QuantitySold = p.QuantitySold / (double)days, TotalSales = p.TotalSales / days,
            TotalCost = p.TotalCost / days, TotalDiscountShare = p.TotalDiscountShare / days,
            CurrentStock = p.CurrentStock, MinimumQuantity = p.MinimumQuantity,
            HasCatalogProduct = p.HasCatalogProduct, ProductId = p.ProductId, IsGrouped = p.IsGrouped,
            ProfitYear = p.ProfitYear, DailyProfit = p.DailyProfit, PurchasePriority = p.PurchasePriority,
            SaleDaysYear = p.SaleDaysYear, LastSaleDate = p.LastSaleDate,
            ProfitRecent = p.ProfitRecent, SaleDaysRecent = p.SaleDaysRecent,
            FirstSaleRecent = p.FirstSaleRecent,
            ProfitAll = p.ProfitAll, SaleDaysAll = p.SaleDaysAll, FirstSaleAll = p.FirstSaleAll,
            LastPurchaseDate = p.LastPurchaseDate, LastCountDate = p.LastCountDate,
            PulseAsOf = p.PulseAsOf, DeductedRecent = p.DeductedRecent, AvailableDays = p.AvailableDays,
            CoverDays = p.CoverDays, CatalogSalePrice = p.CatalogSalePrice,
            CatalogPurchasePrice = p.CatalogPurchasePrice,
            CreatedAt = p.CreatedAt, IsDeletedProduct = p.IsDeletedProduct, IsShortage = p.IsShortage,
            DisplayIndex = p.DisplayIndex,
            PackName = p.PackName, PackUnits = p.PackUnits
        };
    }
}
