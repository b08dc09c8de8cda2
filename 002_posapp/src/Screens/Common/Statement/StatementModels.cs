/*
 * Provides the statement screen's row models, view model and binding converters. StatementRow
 * describes one movement and derives its icon, colours, signed amount and remaining text from Kind
 * and RawType. StatementViewModel holds every loaded row in sorted order and exposes one page of
 * the filtered result through PagedRows. LoadData must run first. After that, any change to kinds,
 * sub-kinds, dates or search text filters again, recomputes the page count and totals, and refills
 * the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;

namespace pos_app.Screens.Common.Statement
{
    /// <summary>
    /// Maps true, a positive int and a non-empty string to visible. It maps false, zero or negative
    /// ints, empty strings and null to collapsed. Any other object type counts as visible.
    /// </summary>
    public class StatementBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool visible;
            switch (value)
            {
                case bool b: visible = b; break;
                case int i:  visible = i > 0; break;
                case string s: visible = !string.IsNullOrEmpty(s); break;
                case null: visible = false; break;
                default: visible = true; break;
            }
            // Only the exact string "invert" flips the result, through XOR. For example, value 0
            // with "invert" gives Visible, and true with "invert" gives Collapsed.
            bool invert = (parameter as string) == "invert";
            return (visible ^ invert) ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Converting back throws, so bindings that use these converters must stay one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class ChipBackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Returns the colour as a string rather than a brush object. Only a boxed true picks the
        /// selected colour; null or a non-bool picks the other one.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? "#2563EB" : "#F1F5F9";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class ChipForegroundConverter : IValueConverter
    {
        /// <summary>
        /// Works like ChipBackgroundConverter: a boxed true gives the selected text colour, and
        /// anything else gives the muted one.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? "White" : "#64748B";
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// One line item shown under an expanded statement row, held in StatementRow.Items.
    /// </summary>
    public class StatementItem
    {
        public string ProductName     { get; set; } = "";
        public double Quantity        { get; set; }
        public decimal UnitPrice      { get; set; }
        public decimal Total          { get; set; }

        /// <summary>
        /// Returns the Arabic box name (e.g. "كرتون") if packagingUnits > 1,
        /// otherwise null (meaning the item is sold as a single piece).
        /// </summary>
        public static string? LabelFor(string? packagingName, int packagingUnits)
        {
            // A packaging count of 1, 0 or a negative number means the item is sold by the piece,
            // so no label is returned. Only counts above 1 ask PackQuantity.BoxName for a name.
            if (packagingUnits <= 1) return null;
            return Shared.Helpers.PackQuantity.BoxName(packagingName);
        }

        /// <summary>
        /// Returns Arabic note like "في الكرتون 24",
        /// or null if the item is piece-sold (no packaging info to show).
        /// </summary>
        public static string? NoteFor(string? packagingName, int packagingUnits)
        {
            // Reuses LabelFor, so one packaging-unit rule decides whether a label and a note
            // exist.
            var label = LabelFor(packagingName, packagingUnits);
            if (label == null) return null;
            // Formatting with the invariant culture keeps the count text the same whatever the
            // current culture is.
            var count = packagingUnits.ToString(CultureInfo.InvariantCulture);
            // Adds the definite-article prefix only when the label does not already start with it,
            // using an ordinal check, so the prefix never appears twice. For example, 24 units
            // gives the preposition, the prefixed label, then "24".
            return $"في {(label.StartsWith("ال", StringComparison.Ordinal) ? label : "ال" + label)} {count}";
        }

        /// <summary>
        /// Plain stored values: this class never fills them from LabelFor or NoteFor itself.
        /// </summary>
        public string? PackagingLabel { get; set; }
        public string? PackagingNote  { get; set; }
    }

    /// <summary>
    /// One movement on the statement. Only IsExpanded raises change notifications, so the other
    /// values should be set before the row is bound.
    /// </summary>
    public class StatementRow : INotifyPropertyChanged
    {
        private bool _isExpanded;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// خالص إعلاميّ = حركةٌ من الأنواع النقديّة أو الخدميّة
        /// (مبيعات نقدي/خدمات، مشتريات نقدي/خدمات، مرتجعات نقدي/خدمات).
        /// هذه الأنواع لا تُغيّر ما يدينُ به الزبونُ ولا ما تدينُه للمورد،
        /// لذا لا يُعرض لها المتبقي ويُلوَّن مبلغُها بلونٍ محايد.
        /// </summary>
        public bool IsInformational
        {
            get
            {
                // A null RawType becomes empty, which makes every check below false, so the row
                // counts as non-informational.
                var t = RawType ?? "";
                // Six type prefixes are matched first. A looser fallback then accepts any type
                // that contains the cash word together with a purchase, sale or return word.
                return t.StartsWith("مبيعات نقدي")
                    || t.StartsWith("مبيعات خدمات")
                    || t.StartsWith("مرتجعات نقدي")
                    || t.StartsWith("مرتجعات خدمات")
                    || t.StartsWith("مشتريات نقدي")
                    || t.StartsWith("مشتريات خدمات")
                    || (t.Contains("نقدي") && (t.Contains("شراء") || t.Contains("بيع") || t.Contains("مرتجع")));
            }
        }

        public int      Id            { get; set; }
        public int      RowNumber     { get; set; }
        public DateTime Date          { get; set; }
        public string   TimeText      { get; set; } = "";
        /// <summary>
        /// Sorting key used by LoadData. If it stays at default(DateTime), LoadData sorts by Date
        /// instead.
        /// </summary>
        public DateTime SortDate      { get; set; }
        /// <summary>
        /// Always uses a fixed year-month-day pattern, and ignores the time part.
        /// </summary>
        public string   DateText      => Date.ToString("yyyy-MM-dd");
        public string   DisplayType   { get; set; } = "";
        public string   RawType       { get; set; } = "";
        /// <summary>
        /// Used only by the sub-kind filter; Kind drives the icons, colours, signs and totals.
        /// </summary>
        public StatementSubKind SubKind { get; set; }
        public StatementKind    Kind    { get; set; } = StatementKind.Other;
        public string   InvoiceNumber { get; set; } = "";
        public decimal  Amount        { get; set; }
        public decimal  Remaining     { get; set; }
        /// <summary>
        /// When false, RemainingColor falls back to neutral and RemainingDisplay is left empty.
        /// </summary>
        public bool     ShowRemaining { get; set; } = true;
        public string   Notes         { get; set; } = "";
        public string   ServiceName   { get; set; } = "";
        public bool     IsMulti       { get; set; }
        public int      ItemsCount    { get; set; }

        public bool HasInvoiceBreakdown { get; set; }
        public decimal InvGross    { get; set; }
        public decimal InvDiscount { get; set; }
        public decimal InvCash     { get; set; }
        public decimal InvCredit   { get; set; }
        public decimal InvService  { get; set; }
        /// <summary>True when the row is a sale or a return, or has items.</summary>
        public bool HasDetails => Kind == StatementKind.Sale || Kind == StatementKind.Return
                                || ItemsCount > 0;

        /// <summary>
        /// Every kind not listed, including Other, falls to the last arm.
        /// </summary>
        public string IconText => Kind switch
        {
            StatementKind.Sale    => "🛒",
            StatementKind.Return  => "↩️",
            StatementKind.Payment => "💰",
            StatementKind.OldDebt => "📝",
            _                     => "📋"
        };

        public string AccentColor => Kind switch
        {
            StatementKind.Sale    => "#2563EB",
            StatementKind.Return  => "#DC2626",
            StatementKind.Payment => "#16A34A",
            StatementKind.OldDebt => "#D97706",
            _                     => "#64748B"
        };

        public List<StatementItem> Items { get; set; } = new();
        public bool IsExpanded
        {
            get => _isExpanded;
            // Raises PropertyChanged only on a real change, so setting the same value again stays
            // silent.
            set { if (_isExpanded != value) { _isExpanded = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Colours the amount by how the movement affects what is owed. Sale and OldDebt share one
        /// colour, Return and Payment share another, and other kinds get the neutral colour.
        /// IsInformational is checked first, so a cash sale stays neutral even though its Kind is
        /// Sale.
        /// </summary>
        public string DebtImpactColor
        {
            get
            {
                if (IsInformational) return "#1E293B";
                return Kind switch
                {
                    StatementKind.Sale    => "#DC2626",
                    StatementKind.OldDebt => "#DC2626",
                    StatementKind.Return  => "#16A34A",
                    StatementKind.Payment => "#16A34A",
                    _                     => "#1E293B"
                };
            }
        }

        /// <summary>
        /// Same value as DebtImpactColor, exposed under a second name for bindings.
        /// </summary>
        public string AmountColor => DebtImpactColor;
        public string RemainingColor
        {
            get
            {
                // A positive balance takes the debt-raising colour and a negative one takes the
                // debt-lowering colour. Zero, hidden or informational balances stay neutral. For
                // example, Remaining 150 gives the Sale colour and −20 gives the Payment colour.
                if (IsInformational || !ShowRemaining) return "#1E293B";
                if (Remaining > 0) return "#DC2626";
                if (Remaining < 0) return "#16A34A";
                return "#1E293B";
            }
        }

        /// <summary>
        /// The sign comes only from Kind, and Amount is formatted as stored with N2 in the current
        /// culture. The subtracting kinds use the minus-sign character, not a hyphen.
        /// </summary>
        public string AmountSigned => Kind switch
        {
            StatementKind.Sale    => "+ " + Amount.ToString("N2"),
            StatementKind.OldDebt => "+ " + Amount.ToString("N2"),
            StatementKind.Return  => "− " + Amount.ToString("N2"),
            StatementKind.Payment => "− " + Amount.ToString("N2"),
            _                     => Amount.ToString("N2")
        };

        /// <summary>
        /// Shows empty text instead of 0.00 in the same cases where RemainingColor is neutral, and
        /// also when the balance is exactly zero.
        /// </summary>
        public string RemainingDisplay =>
            (!IsInformational && ShowRemaining && Remaining != 0)
                ? Remaining.ToString("N2")
                : string.Empty;

        /// <summary>
        /// Sale and Return rows show a count only when ItemsCount is above 0. With zero items they
        /// fall through to the empty default, like Other rows.
        /// </summary>
        public string DetailSummary => Kind switch
        {
            StatementKind.Sale or StatementKind.Return
                when ItemsCount > 0
                    => $"{ItemsCount} بَند",
            StatementKind.Payment => "إيصال سَداد",
            StatementKind.OldDebt => "تَسجيل دَين قَديم",
            _ => ""
        };

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class StatementViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced only by LoadData and never reordered by filtering, so every page keeps the
        /// LoadData sort order.
        /// </summary>
        private List<StatementRow> _allRows = new();
        /// <summary>
        /// The same collection instance lasts for the view model's lifetime, so bindings stay
        /// attached. Repaginate clears it and refills it.
        /// </summary>
        public ObservableCollection<StatementRow> PagedRows { get; } = new();
        /// <summary>
        /// An empty set means no kind filter. Changing these sets directly, rather than through the
        /// toggle and clear methods, skips the chip notifications and the new filter pass.
        /// </summary>
        public HashSet<StatementKind> SelectedKinds { get; } = new();
        public HashSet<StatementSubKind> SelectedSubKinds { get; } = new();

        private int _currentPage = 1;
        private int _totalPages = 1;
        private string _searchText = "";
        private DateTime? _fromDate;
        private DateTime? _toDate;
        private decimal _kpiCurrentBalance;

        /// <summary>
        /// Fixed page size: 120 filtered rows give 3 pages, and the last page holds 20.
        /// </summary>
        public const int PageSize = 50;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int CurrentPage
        {
            get => _currentPage;
            // Values outside 1 to TotalPages, and unchanged values, are ignored without any error.
            // A real change refills the page from the current filters but does not recompute
            // TotalPages or the totals.
            set { if (_currentPage != value && value >= 1 && value <= TotalPages)
            { _currentPage = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageInfo));
              OnPropertyChanged(nameof(CanGoPrev)); OnPropertyChanged(nameof(CanGoNext));
              Repaginate(); } }
        }

        public int TotalPages
        {
            get => _totalPages;
            // Only ApplyFiltersAndRepaginate sets this, after counting the filtered rows.
            private set { if (_totalPages != value) { _totalPages = value; OnPropertyChanged(); OnPropertyChanged(nameof(PageInfo)); } }
        }

        public string PageInfo    => $"صَفحة {CurrentPage} من {TotalPages}";
        public bool CanGoPrev     => CurrentPage > 1;
        public bool CanGoNext     => CurrentPage < TotalPages;

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    // A null value is stored as empty. Every change, such as each keystroke, runs
                    // the full filter and page refresh.
                    _searchText = value ?? "";
                    OnPropertyChanged();
                    ApplyFiltersAndRepaginate();
                }
            }
        }

        public DateTime? FromDate
        {
            get => _fromDate;
            // Each date bound also refilters at once. Both bounds compare whole days, so a row's
            // time of day never excludes it.
            set { if (_fromDate != value) { _fromDate = value; OnPropertyChanged(); ApplyFiltersAndRepaginate(); } }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set { if (_toDate != value) { _toDate = value; OnPropertyChanged(); ApplyFiltersAndRepaginate(); } }
        }

        public void ToggleKind(StatementKind kind)
        {
            // A second toggle removes the kind. Rows of any selected kind pass the filter, so
            // selected kinds are combined with OR.
            if (SelectedKinds.Contains(kind))
                SelectedKinds.Remove(kind);
            else
                SelectedKinds.Add(kind);
            // Notifies the chip flags first, then filters again, so the chips and the list reflect
            // the same set.
            NotifyKindFilters();
            ApplyFiltersAndRepaginate();
        }

        public void ToggleSubKind(StatementSubKind sub)
        {
            if (SelectedSubKinds.Contains(sub))
                SelectedSubKinds.Remove(sub);
            else
                SelectedSubKinds.Add(sub);
            NotifyKindFilters();
            ApplyFiltersAndRepaginate();
        }

        public void ClearKindFilter()
        {
            SelectedKinds.Clear();
            NotifyKindFilters();
            ApplyFiltersAndRepaginate();
        }

        public void ClearSubKindFilter()
        {
            SelectedSubKinds.Clear();
            NotifyKindFilters();
            ApplyFiltersAndRepaginate();
        }

        /// <summary>
        /// All chip flags are raised together, because one toggle can change IsFilterAll or
        /// IsSubFilterAll as well as its own flag.
        /// </summary>
        private void NotifyKindFilters()
        {
            OnPropertyChanged(nameof(IsFilterAll));
            OnPropertyChanged(nameof(IsFilterSale));
            OnPropertyChanged(nameof(IsFilterReturn));
            OnPropertyChanged(nameof(IsFilterPayment));
            OnPropertyChanged(nameof(IsFilterOldDebt));
            OnPropertyChanged(nameof(IsSubFilterAll));
            OnPropertyChanged(nameof(IsSubFilterCash));
            OnPropertyChanged(nameof(IsSubFilterCredit));
            OnPropertyChanged(nameof(IsSubFilterService));
        }

        public bool IsFilterAll     => SelectedKinds.Count == 0;
        public bool IsFilterSale    => SelectedKinds.Contains(StatementKind.Sale);
        public bool IsFilterReturn  => SelectedKinds.Contains(StatementKind.Return);
        public bool IsFilterPayment => SelectedKinds.Contains(StatementKind.Payment);
        public bool IsFilterOldDebt => SelectedKinds.Contains(StatementKind.OldDebt);

        public bool IsSubFilterAll     => SelectedSubKinds.Count == 0;
        public bool IsSubFilterCash    => SelectedSubKinds.Contains(StatementSubKind.Cash);
        public bool IsSubFilterCredit  => SelectedSubKinds.Contains(StatementSubKind.Credit);
        public bool IsSubFilterService => SelectedSubKinds.Contains(StatementSubKind.Service);

        /// <summary>
        /// Comes from LoadData and is never derived from the rows, so filters and paging leave it
        /// unchanged.
        /// </summary>
        public decimal KpiCurrentBalance
        {
            get => _kpiCurrentBalance;
            set { if (_kpiCurrentBalance != value) { _kpiCurrentBalance = value; OnPropertyChanged(); OnPropertyChanged(nameof(KpiCurrentBalanceText)); } }
        }
        public string KpiCurrentBalanceText => $"{KpiCurrentBalance:N2} د.ل";
        /// <summary>
        /// Each total runs GetFilteredRows again and sums Amount for one Kind, informational rows
        /// included. For example, sales of 100 and 50 with one return of 30 give 150 in sales and
        /// 30 in returns.
        /// </summary>
        public decimal KpiTotalSales     => GetFilteredRows().Where(r => r.Kind == StatementKind.Sale).Sum(r => r.Amount);
        public decimal KpiTotalReturns   => GetFilteredRows().Where(r => r.Kind == StatementKind.Return).Sum(r => r.Amount);
        public decimal KpiTotalPayments  => GetFilteredRows().Where(r => r.Kind == StatementKind.Payment).Sum(r => r.Amount);
        public decimal KpiTotalOldDebt   => GetFilteredRows().Where(r => r.Kind == StatementKind.OldDebt).Sum(r => r.Amount);
        /// <summary>
        /// Counts the filtered rows of every kind, not just the current page.
        /// </summary>
        public int     KpiCount          => GetFilteredRows().Count;

        public string KpiSalesText       => $"{KpiTotalSales:N2} د.ل";
        public string KpiReturnsText     => $"{KpiTotalReturns:N2} د.ل";
        public string KpiPaymentsText    => $"{KpiTotalPayments:N2} د.ل";
        public string KpiOldDebtText     => $"{KpiTotalOldDebt:N2} د.ل";
        public string KpiCountText       => KpiCount.ToString("N0");

        public void LoadData(List<StatementRow> rows, decimal currentBalance)
        {
            // A null list is treated as empty. Rows are sorted by SortDate, or Date when SortDate
            // is unset, with Id breaking ties. The selected kinds, search text and dates are kept
            // and apply to the new rows.
            var ordered = (rows ?? new List<StatementRow>())
                .OrderBy(r => r.SortDate != default ? r.SortDate : r.Date)
                .ThenBy(r => r.Id)
                .ToList();

            _allRows = ordered;
            KpiCurrentBalance = currentBalance;

            // This assignment goes through the setter, which checks it against the old TotalPages
            // and does nothing if the page is already 1. The next call then recomputes TotalPages,
            // clamps the page and always refills it.
            CurrentPage = 1;
            ApplyFiltersAndRepaginate();
        }

        /// <summary>True when any filter narrows the list beyond just the date range.</summary>
        public bool HasContentFilter =>
            SelectedKinds.Count > 0 ||
            SelectedSubKinds.Count > 0 ||
            !string.IsNullOrWhiteSpace(SearchText);

        public IList<StatementRow> GetFilteredRows()
        {
            // Every filter narrows the same sequence, so all active filters must pass. Nothing
            // runs until ToList at the end.
            IEnumerable<StatementRow> filtered = _allRows;

            if (SelectedKinds.Count > 0)
                filtered = filtered.Where(r => SelectedKinds.Contains(r.Kind));

            if (SelectedSubKinds.Count > 0)
                filtered = filtered.Where(r => SelectedSubKinds.Contains(r.SubKind));

            // Both bounds compare whole days and are inclusive. If FromDate is later than ToDate,
            // no row passes.
            if (FromDate.HasValue)
                filtered = filtered.Where(r => r.Date.Date >= FromDate.Value.Date);
            if (ToDate.HasValue)
                filtered = filtered.Where(r => r.Date.Date <= ToDate.Value.Date);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The query is parsed once per call. The invoice number is passed in its own
                // array, apart from the notes, display type and service name.
                var q = Shared.Helpers.SmartSearch.Parse(SearchText);
                filtered = filtered.Where(r => Shared.Helpers.SmartSearch.Matches(q,
                    new[] { r.InvoiceNumber },
                    new[] { r.Notes, r.DisplayType, r.ServiceName }));
            }

            // Returns a new list on every call; PagedRows and the totals each call this
            // separately.
            return filtered.ToList();
        }

        private void ApplyFiltersAndRepaginate()
        {
            var filtered = GetFilteredRows();
            // Math.Max keeps at least one page even when no rows match. For example, 101 rows give
            // Ceiling(2.02) = 3 pages, and 0 rows give 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(filtered.Count / (double)PageSize));
            // Writes the field directly, so the setter's range check and its Repaginate are
            // skipped. The page number is then raised by the notification below.
            if (_currentPage > TotalPages) _currentPage = TotalPages;
            if (_currentPage < 1) _currentPage = 1;

            // Notifies every derived value at once, because a filter change can change the page
            // state and all totals.
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(PageInfo));
            OnPropertyChanged(nameof(CanGoPrev));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(KpiTotalSales));
            OnPropertyChanged(nameof(KpiTotalReturns));
            OnPropertyChanged(nameof(KpiTotalPayments));
            OnPropertyChanged(nameof(KpiTotalOldDebt));
            OnPropertyChanged(nameof(KpiCount));
            OnPropertyChanged(nameof(KpiSalesText));
            OnPropertyChanged(nameof(KpiReturnsText));
            OnPropertyChanged(nameof(KpiPaymentsText));
            OnPropertyChanged(nameof(KpiOldDebtText));
            OnPropertyChanged(nameof(KpiCountText));

            Repaginate();
        }

        /// <summary>
        /// Runs the filter again, then shows one slice. For example, page 2 skips 50 rows and shows
        /// rows 51 to 100.
        /// </summary>
        private void Repaginate()
        {
            var filtered = GetFilteredRows();

            int skip = (CurrentPage - 1) * PageSize;
            PagedRows.Clear();
            int rowNum = skip + 1;
            foreach (var r in filtered.Skip(skip).Take(PageSize))
            {
                // RowNumber is the position in the filtered list, not in all loaded rows. It is
                // stored on the shared row object itself.
                r.RowNumber = rowNum++;
                PagedRows.Add(r);
            }
        }

        public void GoFirst()  => CurrentPage = 1;
        /// <summary>
        /// The guard keeps CurrentPage from being set to an invalid page. The setter would also
        /// ignore it.
        /// </summary>
        public void GoPrev()   { if (CanGoPrev) CurrentPage--; }
        public void GoNext()   { if (CanGoNext) CurrentPage++; }
        public void GoLast()   => CurrentPage = TotalPages;

        /// <summary>
        /// Writes the backing fields directly, so there is one filter pass instead of one per
        /// property. Notifications follow, then one refresh. The page number is left to the
        /// clamping step.
        /// </summary>
        public void ResetFilters()
        {
            _fromDate = null;
            _toDate   = null;
            _searchText = "";
            SelectedKinds.Clear();
            SelectedSubKinds.Clear();
            OnPropertyChanged(nameof(FromDate));
            OnPropertyChanged(nameof(ToDate));
            OnPropertyChanged(nameof(SearchText));
            NotifyKindFilters();
            ApplyFiltersAndRepaginate();
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
