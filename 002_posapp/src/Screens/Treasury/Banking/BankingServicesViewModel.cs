/*
 * Builds the state of the treasury banking screen. LoadAsync turns the chosen period into a
 * half-open date range and fetches the movements for it. Apply then groups them into one card per
 * service, ordered by volume, and change marks for the same range are loaded last. Selecting a
 * card fills Rows from its movements, filtered by Direction, while ticking cards drives the footer
 * totals and the printed report. Every period edit and every load bumps the shared counter
 * _loadGen, so an older request that finishes late drops its results instead of overwriting newer
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Components;
using pos_app.Shared.Services.Banking;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Helpers.Printing;

namespace pos_app.Screens.Treasury.Banking
{
    public sealed class BankingServicesViewModel : BaseViewModel
    {
        public const string ChangesLogTitle = "سجل التغييرات — الخدمات المصرفية";
        ChangeLogBadge _serviceBadge;
        /// <summary>
        /// Created on first read. Its command opens the service changes kept by the latest accepted
        /// load, so before any load it shows an empty list.
        /// </summary>
        public ChangeLogBadge ServiceBadge => _serviceBadge ??= new ChangeLogBadge(new RelayCommand(_ =>
            DocumentChangesFlow.ShowCards(ChangesLogTitle, _serviceChanges)));

        // تغييرات الخدمات للفترة الظاهرة، وعلامات الأثر تُرسَم على الصفوف المعروضة.
        internal Func<DateTime, DateTime, Task<(List<DocumentChange> service, ChangeMarks lost)>> ChangesLoaderForTest { get; set; }
        /// <summary>
        /// Holds whatever the last non-superseded LoadChangesAsync stored, or an empty list after a
        /// failed fetch.
        /// </summary>
        internal IReadOnlyList<DocumentChange> ServiceChanges => _serviceChanges;

        /// <summary>
        /// Gets service changes and marks through ChangesLoaderForTest when it is set, otherwise
        /// through the gateway. Only the service changes are limited to the range; the gateway's
        /// marks request covers every kind in AllKinds. A failure in either fetch falls back to an
        /// empty list and empty marks, so it never reaches LoadAsync's error path.
        /// </summary>
        async Task LoadChangesAsync(DateTime from, DateTime toExclusive, int generation)
        {
            List<DocumentChange> service;
            ChangeMarks lost;
            try
            {
                if (ChangesLoaderForTest != null)
                {
                    (service, lost) = await ChangesLoaderForTest(from, toExclusive);
                }
                else
                {
                    service = await DocumentChangeLogGateway.ServiceChangesAsync(from, toExclusive);
                    lost = await DocumentChangeLogGateway.MarksAsync(AllKinds);
                }
            }
            catch { service = new List<DocumentChange>(); lost = ChangeMarks.Empty; }
            if (generation != _loadGen) return;       // فترة أقدم انتهت بعد الآن — لا تمحُ الأحدث
            _serviceChanges = service;
            // Only changes whose key is not none feed the badge. The full list, including keyless
            // changes, is kept for the change cards.
            ServiceBadge.Set(service.Where(c => !c.Key.IsNone).Select(c => c.Key).ToList());
            Changes.SetSources(lost);
            MarkRows();                               // الصفوف ظهرت من التحميل الأولي — علّمها
        }

        // علامات الأثر ترسَّم على الصفوف المعروضة
        void MarkRows() => Changes.MarkOnly(Rows.Cast<IChangeMarkedRow>().ToList());

        IReadOnlyList<DocumentChange> _serviceChanges = Array.Empty<DocumentChange>();
        public ChangeStripViewModel Changes { get; } = new ChangeStripViewModel(ChangesLogTitle);
        /// <summary>
        /// Direction accepts only these three values, and its setter turns any other string into
        /// DirAll.
        /// </summary>
        public const string DirAll = "all";
        public const string DirIn = "in";
        public const string DirOut = "out";

        /// <summary>
        /// Passed to TreasuryScreenViewModel.InScopeAsync on every load. It is null when the
        /// constructor gets no argument.
        /// </summary>
        readonly IBankingServicesService _fallback;
        /// <summary>
        /// Keys of cards the user unticked. They are kept across loads, so a card that Apply
        /// rebuilds comes back unticked. An empty set means every card starts ticked.
        /// </summary>
        readonly HashSet<string> _unchecked = new HashSet<string>();
        /// <summary>
        /// Key of the last selected card. Apply uses it to reselect the same service after a reload
        /// if that service still has movements.
        /// </summary>
        string _selectedKey;
        /// <summary>
        /// Generation counter shared by PeriodChanged and LoadAsync. A pending step compares the
        /// value it captured with this field and drops its work if a newer step has started.
        /// </summary>
        int _loadGen;
        BankingCard _selectedCard;
        bool _isLoading;
        // %x — الافتراضي يومٌ واحد: عند الدخول تُعرض حركات اليوم، والحقلان قابلان للتغيير.
        DateTime? _fromDate = DateTime.Today;
        DateTime? _toDate = DateTime.Today;

        public ObservableCollection<BankingCard> Cards { get; } = new ObservableCollection<BankingCard>();
        string _errorText = "";
        public ObservableCollection<BankingRow> Rows { get; } = new ObservableCollection<BankingRow>();
        string _direction = DirAll;

        /// <summary>
        /// The commands go through Select and the Direction setter. A card that is not in Cards is
        /// therefore ignored, and an unknown direction string is turned into DirAll.
        /// </summary>
        public BankingServicesViewModel(IBankingServicesService fallback = null)
        {
            _fallback = fallback;
            SelectCardCommand = new RelayCommand(p => { if (p is BankingCard c) Select(c); });
            SetDirectionCommand = new RelayCommand(p => { if (p is string d) Direction = d; });
            RefreshCommand = new RelayCommand(async () => await LoadAsync());
        }

        public ICommand SelectCardCommand { get; }
        public ICommand SetDirectionCommand { get; }
        public ICommand RefreshCommand { get; }

        // ═══════════ الفترة ═══════════

        public bool IsActive { get; set; }

        /// <summary>
        /// Debounces period edits. Each call takes a new generation and waits, and only the last
        /// call inside that window starts LoadAsync, which then takes its own generation. Dates
        /// changed while IsActive is false are picked up only by the next explicit load.
        /// </summary>
        private async void PeriodChanged()
        {
            if (!IsActive) return;                    // لا تحميل وهي مخفية
            int gen = ++_loadGen;
            await Task.Delay(120);                    // مهلة قصيرة قبل التحميل
            if (gen == _loadGen) await LoadAsync();
        }

        /// <summary>من تاريخ — فارغ يعني «كل الفترات».</summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            // SetProperty returns false for an unchanged value, so assigning the same date again
            // triggers no reload.
            set { if (SetProperty(ref _fromDate, value)) PeriodChanged(); }
        }

        /// <summary>إلى تاريخ — فارغ يعني «كل الفترات».</summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set { if (SetProperty(ref _toDate, value)) PeriodChanged(); }
        }

        // ═══════════ المفردات المشتقّة ═══════════

        /// <summary>البطاقة المختارة التي تُعرض حركاتها — فاضية قبل التحميل أو إن لم توجد خدمات.</summary>
        public BankingCard SelectedCard
        {
            get => _selectedCard;
            private set => SetProperty(ref _selectedCard, value);
        }

        public bool HasCards => Cards.Count > 0;
        /// <summary>
        /// The empty and loading placeholders apply only when there are no cards, so a reload over
        /// existing cards keeps them on screen.
        /// </summary>
        public bool ShowEmpty => !IsLoading && Cards.Count == 0;
        public bool ShowLoading => IsLoading && Cards.Count == 0;
        /// <summary>تحميل الخدمات جارٍ.</summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // ShowEmpty and ShowLoading are re-raised only when the flag really changes.
                if (SetProperty(ref _isLoading, value))
                {
                    OnPropertyChanged(nameof(ShowEmpty));
                    OnPropertyChanged(nameof(ShowLoading));
                }
            }
        }

        /// <summary>
        /// آخر استثناء على مسار التحميل — «الفشل مرئيّ»: لا يُبتلع استثناء إلى شاشة فارغة.
        /// </summary>
        internal Exception LastError { get; private set; }

        /// <summary>نصّ الخطأ المعروض — لا رسالة تقنية: تحديث يعيد المحاولة.</summary>
        public string ErrorText
        {
            get => _errorText;
            private set => SetProperty(ref _errorText, value);
        }

        /// <summary>نصّ الفترة — «يوم …» أو «من … إلى …» من النطاق الفعليّ المُحمَّل.</summary>
        public string PeriodText
        {
            get
            {
                string D(DateTime d) => d.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                if (IsAllTime) return "كل الفترات";
                var (from, toEx) = Range();
                var last = toEx.AddDays(-1);          // النطاق [من, إلى+1) — اليوم المعروض الأخير = toEx − يوم
                // For boxes on the 3rd and the 5th, Range returns [3rd, 6th) and last is the 5th,
                // so the text uses the from–to form. Equal days give the single-day form.
                return from.Date == last.Date ? "يوم " + D(from) : "من " + D(from) + " إلى " + D(last);
            }
        }

        public string Direction
        {
            get => _direction;
            set
            {
                // Unknown values, null included, become DirAll before SetProperty runs, so Rows
                // are never filtered by an unexpected direction.
                if (value != DirAll && value != DirIn && value != DirOut) value = DirAll;
                if (SetProperty(ref _direction, value)) { RaiseDirection(); FillRows(); }
            }
        }

        public bool IsDirAll => _direction == DirAll;
        public bool IsDirIn => _direction == DirIn;
        public bool IsDirOut => _direction == DirOut;

        // عدّادات أزرار الاتجاه تُحسب من حركات البطاقة المختارة
        public string AllButtonText => $"الكل ({SelectedCard?.Count ?? 0})";
        /// <summary>
        /// A movement with both In and Out above zero is counted in both the In and the Out button.
        /// </summary>
        public string InButtonText => $"الداخل ({SelectedCard?.Movements.Count(m => m.In > 0) ?? 0})";
        public string OutButtonText => $"الخارج ({SelectedCard?.Movements.Count(m => m.Out > 0) ?? 0})";

        public string DetailsTitle => SelectedCard != null ? $"عمليات {SelectedCard.Name}" : "";
        public bool HasRows => Rows.Count > 0;
        /// <summary>
        /// Under DirAll the text is empty.
        /// </summary>
        public string NoRowsText => _direction switch
        {
            DirIn => "لا داخل في هذه الفترة",
            DirOut => "لا خارج في هذه الفترة",
            _ => "",
        };
        /// <summary>
        /// The footer shows only with two or more services. FooterIn and FooterOut sum ticked cards
        /// only, so they read zero when every card is unticked.
        /// </summary>
        public bool ShowFooter => Cards.Count > 1;
        public decimal FooterIn => Cards.Where(c => c.IsChecked).Sum(c => c.In);
        public decimal FooterOut => Cards.Where(c => c.IsChecked).Sum(c => c.Out);
        /// <summary>
        /// For ticked totals In 500 and Out 800, net is −300 and IsFooterNetNegative is true.
        /// </summary>
        public decimal FooterNet => FooterIn - FooterOut;
        public string FooterInText => BankingFormat.Money(FooterIn);
        public string FooterOutText => BankingFormat.Money(FooterOut);
        public string FooterNetText => BankingFormat.Money(FooterNet);
        public bool IsFooterNetNegative => FooterNet < 0;
        public string FooterCountText => $"المحدّد {Cards.Count(c => c.IsChecked)} من {Cards.Count}";

        public bool AreAllChecked
        {
            // Reads false when there are no cards, so an empty screen never shows select-all
            // ticked.
            get => Cards.Count > 0 && Cards.All(c => c.IsChecked);
            set
            {
                // Loops over a copy of Cards, and RaiseFooter refreshes the totals once after
                // every card is set.
                foreach (var c in Cards.ToList()) c.IsChecked = value;
                RaiseFooter();
            }
        }

        // ═══════════ النطاق الزمني ═══════════

        /// <summary>صندوقا الفترة فارغان — كل الفترات.</summary>
        public bool IsAllTime => !_fromDate.HasValue && !_toDate.HasValue;

        // الصندوقان تاريخان (لا توقيت) فالنطاق [بدء اليوم الأول، بدء اليوم التالي للأخير)
        // فيقع كلّ توقيتٍ من النهار الأخير داخل الفترة
        // — وإن تساوى الصندوقان/انعكسا فاليوم واحد تحديداً (lo+1، عريض لا نطاق صفريّ).
        internal (DateTime from, DateTime toExclusive) Range()
        {
            if (IsAllTime) return (AllFrom, AllToExclusive);   // «كل الفترات» فعلاً: حركة عمرها شهر تظهر (لا 31 يوماً منزلقاً)
            // A missing To falls back to From, and a missing From falls back to today. With From
            // on the 10th and To empty, lo and hi are both the 10th and the range is [10th, 11th).
            var lo = (_fromDate ?? DateTime.Today).Date;
            var hi = (_toDate ?? _fromDate ?? DateTime.Today).Date;
            var from = lo;
            var toEx = hi.AddDays(1);
            // With From on the 10th and To on the 8th, toEx is the 9th, which is not after from.
            // The range becomes [10th, 11th), so reversed boxes show only the From day.
            if (toEx <= from) toEx = from.AddDays(1);          // يومٌ واحد عريض لا نطاقٌ صفريّ
            return (from, toEx);
        }

        // ═══════════ التحميل ═══════════

        /// <summary>تحميل الخدمات وحركاتها دفعة واحدة.</summary>
        public async Task LoadAsync()
        {
            // Takes a new generation first, so a pending debounce or an earlier load still in
            // flight discards its results. Each await below is followed by a generation check.
            int gen = ++_loadGen;
            var (from, to) = Range();
            IsLoading = true;
            ErrorText = "";
            // العنوان «الفترة» يتجدّد مع كل تحميل
            OnPropertyChanged(nameof(PeriodText));
            try
            {
                var moves = await TreasuryScreenViewModel.InScopeAsync(
                    _fallback, s => s.GetMovementsAsync(from, to));
                // A load overtaken during the fetch leaves cards, loading flag and error
                // untouched, because the newer load owns them.
                if (gen != _loadGen) return;
                Apply(moves);
                // Runs after Apply so that the MarkRows call inside LoadChangesAsync marks the
                // rows just built. Gateway failures are absorbed inside LoadChangesAsync.
                await LoadChangesAsync(from, to, gen);
            }
            catch (Exception ex)
            {
                if (gen != _loadGen) return;
                // The exception is kept in LastError, while the user sees only the fixed
                // ErrorText.
                LastError = ex;
                ErrorText = "تعذّر تحميل الخدمات المصرفية — اضغط «تحديث» للمحاولة من جديد.";
                Apply(new List<BankingMovement>());   // الشاشة لا تبقى على بطاقاتٍ قديمة إزاء خطأٍ مرئيّ
            }
            finally
            {
                // Only the current generation clears IsLoading, so an older load finishing late
                // cannot hide the loading state of a newer one.
                if (gen == _loadGen) IsLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds Cards from scratch. Movements are grouped by ServiceId, each card takes its
        /// name from its group's first movement, and cards are ordered by total In plus Out,
        /// highest first, with ties broken by ordinal name. Totals 900, 400 and 400 put the 900
        /// service first, then the two 400 services by name.
        /// </summary>
        internal void Apply(IReadOnlyList<BankingMovement> moves)
        {
            Cards.Clear();
            // التجميع بمعرّف الخدمة لا بالاسم — خدمتان مكرّرتا الاسم تبقيان بطاقتين مستقلّتين.
            // المفتاح Nullable<int> لا int — حركات بلا ServiceId تُجمَّع في بطاقة واحدة.
            foreach (var g in moves.GroupBy(m => m.ServiceId)
                                  .Select(g => (g.Key, Name: g.First().ServiceName, List: g.ToList()))
                                  .OrderByDescending(g => g.List.Sum(m => m.In + m.Out))
                                  .ThenBy(g => g.Name, StringComparer.Ordinal))
            {
                // The lookup in the unticked set uses the invariant id text, or "-" for the group
                // without a ServiceId.
                var id = g.Key?.ToString(CultureInfo.InvariantCulture) ?? "-";
                Cards.Add(new BankingCard(g.Key, g.Name, g.List, !_unchecked.Contains(id), OnCardChecked));
            }
            // الاستعادة تُقصر على ما يحوي حركات في الفترة المحمَّلة؛ وإلا فأوّل خدمة (الأكثر حركة)
            // كما في بدء التشغيل. وإن لم توجد أيّ خدمة فلا اختيار.
            var restore = Cards.FirstOrDefault(c => c.Key == _selectedKey)
                       ?? Cards.FirstOrDefault();
            // Gets null when there are no cards, which clears the selection and resets the
            // direction.
            SelectCore(restore);
            OnPropertyChanged(nameof(HasCards));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowLoading));
            OnPropertyChanged(nameof(ShowFooter));
            RaiseFooter();
        }

        /// <summary>
        /// Rebuilds _unchecked from every unticked card on each tick change rather than toggling
        /// one key. Keys of services missing from the current load drop out of the set.
        /// </summary>
        void OnCardChecked()
        {
            _unchecked.Clear();
            foreach (var c in Cards.Where(c => !c.IsChecked)) _unchecked.Add(c.Key);
            RaiseFooter();
        }

        internal void Select(BankingCard card)
        {
            // Ignores a card that is not in the current Cards, such as one left over from before a
            // reload.
            if (!Cards.Contains(card)) return;
            SelectCore(card);
        }

        void SelectCore(BankingCard card)
        {
            // At most one card, the given one, ends with IsSelected true.
            foreach (var c in Cards) c.IsSelected = ReferenceEquals(c, card);
            SelectedCard = card;
            // A card with a null Key keeps the previous _selectedKey. With no card, the direction
            // is reset through the field, not the setter, so RaiseDirection below announces the
            // change.
            if (card != null) _selectedKey = card.Key ?? _selectedKey;
            else _direction = DirAll;
            RaiseDirection();
            FillRows();
            OnPropertyChanged(nameof(DetailsTitle));
        }

        /// <summary>
        /// Rows always mirror SelectedCard's movements under the current direction, and stay empty
        /// when no card is selected. A movement with both In and Out positive appears under both
        /// filters.
        /// </summary>
        void FillRows()
        {
            Rows.Clear();
            if (SelectedCard != null)
            {
                foreach (var m in SelectedCard.Movements)
                {
                    if (_direction == DirAll
                        || (_direction == DirIn && m.In > 0)
                        || (_direction == DirOut && m.Out > 0))
                        Rows.Add(new BankingRow(m));
                }
            }
            MarkRows();    // صفوف جديدة من الخدمة المختارة — العلامات ترسَّم عليها
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(NoRowsText));
        }

        void RaiseDirection()
        {
            OnPropertyChanged(nameof(Direction));
            OnPropertyChanged(nameof(IsDirAll));
            OnPropertyChanged(nameof(IsDirIn));
            OnPropertyChanged(nameof(IsDirOut));
            OnPropertyChanged(nameof(AllButtonText));
            OnPropertyChanged(nameof(InButtonText));
            OnPropertyChanged(nameof(OutButtonText));
        }

        /// <summary>
        /// AreAllChecked is raised here too, because any tick change can alter it.
        /// </summary>
        void RaiseFooter()
        {
            OnPropertyChanged(nameof(FooterIn));
            OnPropertyChanged(nameof(FooterOut));
            OnPropertyChanged(nameof(FooterNet));
            OnPropertyChanged(nameof(FooterInText));
            OnPropertyChanged(nameof(FooterOutText));
            OnPropertyChanged(nameof(FooterNetText));
            OnPropertyChanged(nameof(IsFooterNetNegative));
            OnPropertyChanged(nameof(FooterCountText));
            OnPropertyChanged(nameof(AreAllChecked));
        }

        // ═══════════ الطباعة ═══════════

        public ICommand PrintCommand => _printCommand ??= new RelayCommand(Print);
        ICommand _printCommand;

        /// <summary>
        /// When these are set, tests receive the preview or the warning instead of a dialog.
        /// </summary>
        internal static Action<ReportPreviewContent> PreviewForTest;
        internal static Action<string> WarnForTest;          // المنع مرئيّ

        /// <summary>المعروض مُجمَّداً — التقرير من الحركات الحيّة كان يضيع عند تحديث لاحق.</summary>
        internal BankingReport BuildReport(DateTime printedAt, out string why)
        {
            // Returns null and sets why in two cases: there are no cards, or the built report
            // contains no services. Otherwise why stays empty.
            why = "";
            if (Cards.Count == 0)
            {
                why = "لا عمليات بالخدمات المصرفية في هذه الفترة — لا شيء يُطبع";
                return null;
            }
            // Built from the current Cards, ShowFooter, Direction and PeriodText, with the print
            // time passed in by the caller.
            var report = BankingReport.Build(Cards, ShowFooter, Direction, PeriodText, printedAt);
            if (report.Services.Count == 0)
            {
                why = "لم تُحدَّد أي خدمة — حدّد خدمةً واحدة على الأقل بمربّعها ثم اطبع";
                return null;
            }
            return report;
        }

        void Print()
        {
            // On refusal the reason goes to WarnForTest when it is set, otherwise to a warning
            // dialog, and no preview is attempted.
            var report = BuildReport(DateTime.Now, out var why);
            if (report == null)
            {
                if (WarnForTest != null) WarnForTest(why);
                else DialogHelper.ShowWarning(why);
                return;
            }
            // Errors from building or opening the preview are shown as an error dialog with the
            // exception message instead of leaving the command.
            try
            {
                var preview = BankingReportBuilder.Content(report);
                if (PreviewForTest != null) PreviewForTest(preview);
                else PrintHelperExtensions.PreviewReport(preview.Source, preview.DocName, preview.WhatsAppCaption);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّر فتح معاينة الطباعة:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Every kind in this list is requested from the gateway for change marks.
        /// </summary>
        static readonly string[] AllKinds = { "Sale", "SaleReturn", "Purchase",
            "PurchaseReturn", "CustomerEntry", "SupplierEntry" };

        // كل الفترات تغطّي كل التاريخ لا 31 يوماً منزلقة
        internal static readonly DateTime AllFrom = new DateTime(1900, 1, 1);
        /// <summary>
        /// Bounds Range uses when both boxes are empty, wide enough that any movement date falls
        /// inside them.
        /// </summary>
        internal static readonly DateTime AllToExclusive = new DateTime(9000, 1, 1);
    }
}
