/*
 * Keeps a From/To date range as two bindable nullable dates and lets the user step it by day,
 * month or year, clear it to all dates, or edit a custom range. Each button handler moves its own
 * cursor, writes FromDate and ToDate, marks itself with Tag "Active", refreshes labels and arrow
 * enablement, then raises DateRangeChanged. Outside writes to the dates run OnDateChanged, which
 * copies them into the pickers and infers the matching button from the shape of the range.
 * _suppressDatePickerSync must wrap internal writes that should skip that callback or the picker
 * handler, so the two directions don't feed each other.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Shared.Components
{
    /// <summary>
    /// DateRangeFilter — أدوات تحديد نطاق التاريخ.
    /// </summary>
    public partial class DateRangeFilter : UserControl
    {
        /// <summary>
        /// Defaults to today and binds two-way by default, so a host binding receives whatever
        /// range the control picks; the all-dates button writes null to both ends.
        /// </summary>
        public static readonly DependencyProperty FromDateProperty =
            DependencyProperty.Register(
                nameof(FromDate),
                typeof(DateTime?),
                typeof(DateRangeFilter),
                new FrameworkPropertyMetadata(
                    DateTime.Today,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnDateChanged));

        /// <summary>
        /// Shares OnDateChanged with FromDate, so writing From then To runs the callback twice,
        /// once with a mixed intermediate range; the handlers set the active button again after
        /// both writes.
        /// </summary>
        public static readonly DependencyProperty ToDateProperty =
            DependencyProperty.Register(
                nameof(ToDate),
                typeof(DateTime?),
                typeof(DateRangeFilter),
                new FrameworkPropertyMetadata(
                    DateTime.Today,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnDateChanged));

        // ===== Events =====

        /// <summary>
        /// Raised when user selects a date range filter or modifies custom dates
        /// </summary>
        public event EventHandler? DateRangeChanged;

        // ===== Tracking =====
        private DateTime _lastKnownToday;
        /// <summary>
        /// First day of the month the month arrows step from; kept on day 1 so AddMonths never has
        /// to clamp a day.
        /// </summary>
        private DateTime _currentMonth;
        /// <summary>
        /// Year the year arrows step from; it is separate from the dates and is only reset by the
        /// year button, ResetButtonTexts or button inference.
        /// </summary>
        private int _currentYear;
        /// <summary>
        /// Range captured when All is pressed; Custom restores it only while both dates are still
        /// null, so All then Custom returns to the previous range.
        /// </summary>
        private DateTime? _savedFromDate;
        private DateTime? _savedToDate;
        /// <summary>منع انعكاس FromDate/ToDate → DatePicker ثمّ الحلقة العكسيّة.</summary>
        private bool _suppressDatePickerSync;

        private static void OnDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skipped only while the suppress flag is set; handlers that write without it still
            // get picker sync and button inference, then override the inferred button themselves.
            if (d is DateRangeFilter filter && !filter._suppressDatePickerSync)
            {
                filter.SyncDatePickersFromProperties();
                filter.UpdateActiveButtonFromDates();
            }
        }

        public DateTime? FromDate
        {
            get => (DateTime?)GetValue(FromDateProperty);
            set => SetValue(FromDateProperty, value);
        }

        public DateTime? ToDate
        {
            get => (DateTime?)GetValue(ToDateProperty);
            set => SetValue(ToDateProperty, value);
        }

        public DateRangeFilter()
        {
            // Cursors are set before the XAML loads, so the label updates at the end of the
            // constructor read valid values.
            _lastKnownToday = DateTime.Today;
            _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _currentYear = DateTime.Today.Year;

            InitializeComponent();

            FromDatePicker.SelectedDateChanged += OnDatePickerChanged;
            ToDatePicker.SelectedDateChanged += OnDatePickerChanged;

            IsVisibleChanged += DateRangeFilter_IsVisibleChanged;

            // The flag is raised so OnDatePickerChanged ignores these seeding assignments.
            _suppressDatePickerSync = true;
            FromDatePicker.SelectedDate = FromDate ?? DateTime.Today;
            ToDatePicker.SelectedDate = ToDate ?? DateTime.Today;
            _suppressDatePickerSync = false;

            // Every new instance starts on the single-day range of today, replacing any value the
            // dates held.
            ApplyTodayFilter();
            UpdateDayNavigation();
            UpdateMonthButtonText();
            UpdateYearButtonText();
        }

        private void DateRangeFilter_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-checking when shown refreshes a single-day label and arrows if midnight passed
            // while the control was hidden.
            if (e.NewValue is bool isVisible && isVisible)
            {
                CheckAndHandleDayChange();
            }
        }

        private void PreviousDayButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs first so the checks below compare against the current day rather than a stale
            // one.
            CheckAndHandleDayChange();
            if (!FromDate.HasValue || !ToDate.HasValue)
            {
                return;
            }

            // Day stepping only applies to a single-day range; with a month, year or custom range
            // this is a no-op. For example 2024-03-01 becomes 2024-02-29.
            if (FromDate.Value.Date != ToDate.Value.Date)
            {
                return;
            }

            var previousDay = FromDate.Value.AddDays(-1);
            FromDate = previousDay;
            ToDate = previousDay;
            // The range is still a single day, so the day button stays the active one.
            SetActiveButton(TodayButton);
            UpdateDayNavigation();
            OnDateRangeChanged();
        }

        private void TodayButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the day tracker so the next day check compares against now.
            _lastKnownToday = DateTime.Today;
            SetActiveButton(TodayButton);
            ApplyTodayFilter();
        }

        private void NextDayButton_Click(object sender, RoutedEventArgs e)
        {
            CheckAndHandleDayChange();
            if (!FromDate.HasValue || !ToDate.HasValue)
            {
                return;
            }

            if (FromDate.Value.Date != ToDate.Value.Date)
            {
                return;
            }

            // Never steps past today: from today itself this returns with no change.
            if (ToDate.Value.Date >= DateTime.Today)
            {
                return;
            }

            var nextDay = FromDate.Value.AddDays(1);
            FromDate = nextDay;
            ToDate = nextDay;
            SetActiveButton(TodayButton);
            UpdateDayNavigation();
            OnDateRangeChanged();
        }

        private void UpdateDayNavigation()
        {
            if (!FromDate.HasValue || !ToDate.HasValue)
            {
                PreviousDayButton.IsEnabled = false;
                NextDayButton.IsEnabled = false;
                return;
            }

            // Previous is enabled for any single day; Next only while that day is before today, so
            // yesterday can move forward once and today cannot.
            bool isSingleDay = FromDate.Value.Date == ToDate.Value.Date;

            PreviousDayButton.IsEnabled = isSingleDay;

            bool canGoForward = isSingleDay && ToDate.Value.Date < DateTime.Today;

            NextDayButton.IsEnabled = canGoForward;

            UpdateTodayButtonText();
        }

        private void UpdateTodayButtonText()
        {
            // Any multi-day or open range shows the today text; a single day shows the today text,
            // the yesterday text, or the date as yyyy/MM/dd.
            if (!FromDate.HasValue || !ToDate.HasValue || FromDate.Value.Date != ToDate.Value.Date)
            {
                TodayButton.Content = "اليوم";
                return;
            }

            var displayedDate = FromDate.Value.Date;
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            if (displayedDate == today)
            {
                TodayButton.Content = "اليوم";
            }
            else if (displayedDate == yesterday)
            {
                TodayButton.Content = "أمس";
            }
            else
            {
                TodayButton.Content = displayedDate.ToString("yyyy/MM/dd");
            }
        }

        private void MonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Brings the month cursor back to the current month wherever the arrows had left it.
            _lastKnownToday = DateTime.Today;
            var today = DateTime.Today;
            _currentMonth = new DateTime(today.Year, today.Month, 1);
            SetActiveButton(MonthButton);
            ApplyMonthFilter(_currentMonth);
        }

        private void PreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // The Previous arrow is always enabled by UpdateMonthNavigation, so the cursor can
            // keep moving back.
            _currentMonth = _currentMonth.AddMonths(-1);
            SetActiveButton(MonthButton);
            ApplyMonthFilter(_currentMonth);
        }

        private void NextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            var nextMonth = _currentMonth.AddMonths(1);
            var today = DateTime.Today;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);

            // Allows stepping up to and including the current month, e.g. from last month into
            // this month, but never beyond it.
            if (nextMonth <= currentMonthStart)
            {
                _currentMonth = nextMonth;
                SetActiveButton(MonthButton);
                ApplyMonthFilter(_currentMonth);
            }
        }

        private void ApplyMonthFilter(DateTime monthStart)
        {
            var today = DateTime.Today;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);

            FromDate = monthStart;

            // The current month ends at today; any other month ends on its last day, e.g.
            // 2023-02-01 gives 2023-02-01 to 2023-02-28 through AddMonths(1).AddDays(-1).
            if (monthStart == currentMonthStart)
            {
                ToDate = today;
            }
            else
            {
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                ToDate = monthEnd;
            }

            SetActiveButton(MonthButton);
            UpdateMonthButtonText();
            UpdateMonthNavigation();
            OnDateRangeChanged();
        }

        private void UpdateMonthButtonText()
        {
            var today = DateTime.Today;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);
            var previousMonthStart = currentMonthStart.AddMonths(-1);

            if (_currentMonth == currentMonthStart)
            {
                MonthButton.Content = "هذا الشهر";
            }
            else if (_currentMonth == previousMonthStart)
            {
                MonthButton.Content = "شهر سابق";
            }
            else
            {
                // Older months show as month-year with a two-digit year, e.g. March 2023 as 3-23.
                MonthButton.Content = $"{_currentMonth.Month}-{_currentMonth.Year % 100}";
            }
        }

        private void UpdateMonthNavigation()
        {
            PreviousMonthButton.IsEnabled = true;

            var today = DateTime.Today;
            var currentMonthStart = new DateTime(today.Year, today.Month, 1);
            // Next is disabled once the cursor reaches the current month.
            NextMonthButton.IsEnabled = _currentMonth < currentMonthStart;
        }

        private void YearButton_Click(object sender, RoutedEventArgs e)
        {
            _lastKnownToday = DateTime.Today;
            // Brings the year cursor back to the current year.
            _currentYear = DateTime.Today.Year;
            SetActiveButton(YearButton);
            ApplyYearFilter(_currentYear);
        }

        private void PreviousYearButton_Click(object sender, RoutedEventArgs e)
        {
            _currentYear--;
            SetActiveButton(YearButton);
            ApplyYearFilter(_currentYear);
        }

        private void NextYearButton_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the current year.
            if (_currentYear < DateTime.Today.Year)
            {
                _currentYear++;
                SetActiveButton(YearButton);
                ApplyYearFilter(_currentYear);
            }
        }

        private void ApplyYearFilter(int year)
        {
            var today = DateTime.Today;

            FromDate = new DateTime(year, 1, 1);

            // The current year runs from 1 January to today; any past year covers 1 January to 31
            // December.
            if (year == today.Year)
            {
                ToDate = today;
            }
            else
            {
                ToDate = new DateTime(year, 12, 31);
            }

            SetActiveButton(YearButton);
            UpdateYearButtonText();
            UpdateYearNavigation();
            OnDateRangeChanged();
        }

        private void UpdateYearButtonText()
        {
            var today = DateTime.Today;

            if (_currentYear == today.Year)
            {
                YearButton.Content = "هذه السنة";
            }
            else if (_currentYear == today.Year - 1)
            {
                YearButton.Content = "سنة سابقة";
            }
            else
            {
                // Years older than last year show as a plain number.
                YearButton.Content = _currentYear.ToString();
            }
        }

        private void UpdateYearNavigation()
        {
            // Previous stays enabled for any year; Next only while the cursor is before the
            // current year.
            PreviousYearButton.IsEnabled = true;
            NextYearButton.IsEnabled = _currentYear < DateTime.Today.Year;
        }

        private void AllYearsButton_Click(object sender, RoutedEventArgs e)
        {
            _lastKnownToday = DateTime.Today;
            // Keeps the present range so a later Custom press can restore it.
            _savedFromDate = FromDate;
            _savedToDate = ToDate;

            SetActiveButton(AllYearsButton);

            // Nulls are written under suppression, so OnDateChanged skips picker sync and button
            // inference and the pickers keep their old dates.
            _suppressDatePickerSync = true;
            FromDate = null;
            ToDate = null;
            _suppressDatePickerSync = false;

            OnDateRangeChanged();
            // Resets the month and year cursors and their labels, so the next arrow press starts
            // from the current period.
            ResetButtonTexts();
        }

        private void CustomButton_Click(object sender, RoutedEventArgs e)
        {
            _lastKnownToday = DateTime.Today;
            SetActiveButton(CustomButton);
            EnableCustomDatePickers(true);

            // The saved range comes back only after All has cleared both dates; otherwise the
            // current range becomes the starting custom range.
            if (!FromDate.HasValue && !ToDate.HasValue && _savedFromDate.HasValue)
            {
                _suppressDatePickerSync = true;
                FromDate = _savedFromDate;
                ToDate = _savedToDate;
                _suppressDatePickerSync = false;
            }

            OnDateRangeChanged();
            ResetButtonTexts();
        }

        private void OnDatePickerChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDatePickerSync)
            {
                return;
            }

            // Picker edits only count while Custom is active; under any other button the pickers
            // are disabled and their changes are ignored.
            if (CustomButton.Tag?.ToString() == "Active")
            {
                // Suppression stops OnDateChanged from re-inferring the button, which would switch
                // away from Custom when the typed range happens to match a day, month or year.
                _suppressDatePickerSync = true;
                if (sender == FromDatePicker)
                {
                    FromDate = FromDatePicker.SelectedDate;
                }
                else if (sender == ToDatePicker)
                {
                    ToDate = ToDatePicker.SelectedDate;
                }
                _suppressDatePickerSync = false;

                OnDateRangeChanged();
            }
        }

        private void SyncDatePickersFromProperties()
        {
            _suppressDatePickerSync = true;
            // Null ends are not copied, so a cleared date leaves its picker on the last shown
            // value.
            if (FromDate.HasValue)
            {
                FromDatePicker.SelectedDate = FromDate;
            }

            if (ToDate.HasValue)
            {
                ToDatePicker.SelectedDate = ToDate;
            }
            _suppressDatePickerSync = false;
        }

        private void ApplyTodayFilter()
        {
            // The dates are written and the change raised before the arrows and today label are
            // recomputed.
            FromDate = DateTime.Today;
            ToDate = DateTime.Today;
            OnDateRangeChanged();
            UpdateDayNavigation();
        }

        private void CheckAndHandleDayChange()
        {
            var currentToday = DateTime.Today;
            // Nothing happens until the calendar day differs from the one last recorded; e.g. a
            // single day D shown as today switches to the yesterday label, with Next enabled,
            // after midnight.
            if (_lastKnownToday == currentToday)
            {
                return;
            }

            if (FromDate.HasValue && ToDate.HasValue)
            {
                if (FromDate.Value.Date == ToDate.Value.Date)
                {
                    UpdateTodayButtonText();
                    UpdateDayNavigation();
                }
            }

            // Recorded even when the range isn't a single day, so the refresh runs only once per
            // day change.
            _lastKnownToday = currentToday;
        }

        private void OnDateRangeChanged()
        {
            DateRangeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetActiveButton(Button activeButton)
        {
            // Exactly one button carries Tag "Active"; OnDatePickerChanged reads this tag to tell
            // whether Custom is on.
            TodayButton.Tag = null;
            MonthButton.Tag = null;
            YearButton.Tag = null;
            AllYearsButton.Tag = null;
            CustomButton.Tag = null;

            activeButton.Tag = "Active";

            // Any choice other than Custom disables and dims the pickers.
            if (activeButton != CustomButton)
            {
                EnableCustomDatePickers(false);
            }
        }

        private void ResetButtonTexts()
        {
            // Puts every label back to its current-period text and resets both cursors; used after
            // All and Custom, whose ranges the arrows don't step.
            TodayButton.Content = "اليوم";
            _currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _currentYear = DateTime.Today.Year;
            UpdateMonthButtonText();
            UpdateYearButtonText();
        }

        private void EnableCustomDatePickers(bool enable)
        {
            FromDatePicker.IsEnabled = enable;
            ToDatePicker.IsEnabled = enable;

            // Disabled pickers and their labels drop to 0.3 opacity.
            double opacity = enable ? 1.0 : 0.3;
            FromDatePicker.Opacity = opacity;
            ToDatePicker.Opacity = opacity;
            FromLabel.Opacity = opacity;
            ToLabel.Opacity = opacity;
        }

        /// <summary>
        /// يزامن الزر النشط مع قيم FromDate/ToDate الحالية.
        /// يعالج الحالات التي يُعاد فيها ضبط FromDate/ToDate بدون التفاعل مع الزر.
        /// </summary>
        private void UpdateActiveButtonFromDates()
        {
            // قد تتغيّر القيم قبل ربط عناصر الـ XAML.
            if (TodayButton == null)
            {
                return;
            }

            var from = FromDate;
            var to = ToDate;
            var today = DateTime.Today;

            // Both ends null is the all-dates state.
            if (!from.HasValue && !to.HasValue)
            {
                SetActiveButton(AllYearsButton);
                return;
            }

            if (!from.HasValue || !to.HasValue)
            {
                return; // حالة غير مكتملة
            }

            var fromDate = from.Value.Date;
            var toDate = to.Value.Date;

            // Checks run from most to least specific: single day, current month to date, any whole
            // month, current year to date, whole calendar year, then Custom.
            if (fromDate == toDate)
            {
                SetActiveButton(TodayButton);
                UpdateDayNavigation();
                return;
            }

            var currentMonthStart = new DateTime(today.Year, today.Month, 1);
            // In January, 1 January to today matches here first, so it is marked as Month rather
            // than Year.
            if (fromDate == currentMonthStart && toDate == today)
            {
                _currentMonth = currentMonthStart;
                SetActiveButton(MonthButton);
                UpdateMonthButtonText();
                UpdateMonthNavigation();
                return;
            }

            if (fromDate.Day == 1)
            {
                var expectedMonthEnd = new DateTime(fromDate.Year, fromDate.Month, 1)
                    .AddMonths(1).AddDays(-1);
                // A range starting on day 1 counts as a month if it ends on that month's last day,
                // e.g. 2023-02-01 to 2023-02-28, or on today when it starts this month.
                if (toDate == expectedMonthEnd ||
                    (fromDate.Year == today.Year && fromDate.Month == today.Month && toDate == today))
                {
                    _currentMonth = new DateTime(fromDate.Year, fromDate.Month, 1);
                    SetActiveButton(MonthButton);
                    UpdateMonthButtonText();
                    UpdateMonthNavigation();
                    return;
                }
            }

            var currentYearStart = new DateTime(today.Year, 1, 1);
            if (fromDate == currentYearStart && toDate == today)
            {
                _currentYear = today.Year;
                SetActiveButton(YearButton);
                UpdateYearButtonText();
                UpdateYearNavigation();
                return;
            }

            // Whole past years, e.g. 2022-01-01 to 2022-12-31, select the year button and move the
            // year cursor to that year.
            if (fromDate.Month == 1 && fromDate.Day == 1 &&
                toDate.Month == 12 && toDate.Day == 31 &&
                fromDate.Year == toDate.Year)
            {
                _currentYear = fromDate.Year;
                SetActiveButton(YearButton);
                UpdateYearButtonText();
                UpdateYearNavigation();
                return;
            }

            // Any other shape counts as custom, and the pickers are enabled for editing.
            SetActiveButton(CustomButton);
            EnableCustomDatePickers(true);
        }
    }
}
