/*
 * Backs the audit log settings tab: it holds the filter, search and paging state, turns it into a
 * parameterised query on the AuditLog table, and fills the bound Entries collection with one page
 * of rows, newest first. Every filter setter, the debounced search text and the paging commands
 * lead to LoadDataAsync. That method builds the WHERE clause once, runs a COUNT to size the pager,
 * clamps the current page, and then fetches the page using SQL Server or SQLite paging syntax.
 * LoadUsersAsync fills the user filter from the names found in the log. Opening a record sets
 * DetailEntry, from which DetailChanges and DetailRawText produce either a field table or readable
 * text, never both.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Data;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Screens.Settings.AuditLog
{
    /// <summary>
    /// ViewModel لتبويب سجل العمليات
    /// </summary>
    public class AuditLogTabViewModel : BaseViewModel
    {
        private bool _isLoading;
        private bool _isEmpty;
        private string _searchText = string.Empty;
        /// <summary>
        /// Source for the pending search delay. It is replaced on every change to SearchText, so
        /// only the newest keystroke can still start a load.
        /// </summary>
        private CancellationTokenSource _searchDebounce;
        /// <summary>
        /// A null date leaves that side of the range open. The constructor and ClearAllFilters both
        /// set these to today.
        /// </summary>
        private DateTime? _fromDate;
        private DateTime? _toDate;
        /// <summary>
        /// Each selected filter item whose Value is empty means no condition for that column.
        /// </summary>
        private AuditFilterItem _selectedAction;
        private AuditFilterItem _selectedSource;
        private AuditFilterItem _selectedUser;
        /// <summary>
        /// One-based page number. LoadDataAsync turns it into a row offset and pulls it back down
        /// when the result set shrinks.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _totalCount;
        /// <summary>
        /// Rows per page. It is used both to compute TotalPages and in the OFFSET/LIMIT clause, so
        /// the pager and the query always agree.
        /// </summary>
        private const int PageSize = 100;
        private int _loadVersion;

        #region Properties

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty reports whether the value changed, so setting the same text again
                // starts no new search.
                if (SetProperty(ref _searchText, value))
                {
                    // Debounce: ينتظر 300ms قبل البحث
                    _searchDebounce?.Cancel();
                    // The previous source was cancelled just above, which aborts its pending
                    // delay. Typing "a", "ab", "abc" within 300 ms therefore runs one load, for
                    // "abc".
                    _searchDebounce = new CancellationTokenSource();
                    var token = _searchDebounce.Token;
                    // ContinueWith also runs when the delay is cancelled, because the delay task
                    // then completes as cancelled. That is why the token is checked inside.
                    // TaskScheduler.Default runs the continuation, and so the start of
                    // LoadDataAsync, on a thread-pool thread.
                    Task.Delay(300, token).ContinueWith(_ =>
                    {
                        if (!token.IsCancellationRequested)
                            _ = LoadDataAsync();
                    }, TaskScheduler.Default);
                }
            }
        }

        public DateTime? FromDate
        {
            get => _fromDate;
            // Like the other filter setters, this reloads only on a real change. The returned task
            // is discarded because LoadDataAsync handles its own errors.
            set { if (SetProperty(ref _fromDate, value)) _ = LoadDataAsync(); }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set { if (SetProperty(ref _toDate, value)) _ = LoadDataAsync(); }
        }

        public AuditFilterItem SelectedAction
        {
            get => _selectedAction;
            set { if (SetProperty(ref _selectedAction, value)) _ = LoadDataAsync(); }
        }

        public AuditFilterItem SelectedSource
        {
            get => _selectedSource;
            set { if (SetProperty(ref _selectedSource, value)) _ = LoadDataAsync(); }
        }

        public AuditFilterItem SelectedUser
        {
            get => _selectedUser;
            set { if (SetProperty(ref _selectedUser, value)) _ = LoadDataAsync(); }
        }

        public int TotalCount { get => _totalCount; set => SetProperty(ref _totalCount, value); }

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // PageInfo and the two CanGo flags are computed from this value, so bindings must
                // be told when it changes.
                if (SetProperty(ref _currentPage, value))
                {
                    OnPropertyChanged(nameof(PageInfo));
                    OnPropertyChanged(nameof(CanGoPrev));
                    OnPropertyChanged(nameof(CanGoNext));
                }
            }
        }

        public int TotalPages
        {
            get => _totalPages;
            set
            {
                // CanGoPrev depends only on CurrentPage, so only PageInfo and CanGoNext are raised
                // here.
                if (SetProperty(ref _totalPages, value))
                {
                    OnPropertyChanged(nameof(PageInfo));
                    OnPropertyChanged(nameof(CanGoNext));
                }
            }
        }

        /// <summary>
        /// For example, page 2 of 3 shows "2 / 3". With no rows it shows "1 / 1", because
        /// TotalPages never drops below 1.
        /// </summary>
        public string PageInfo => $"{CurrentPage} / {TotalPages}";
        public bool CanGoPrev => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;

        /// <summary>
        /// The collection object is kept and only its contents are replaced on the UI dispatcher,
        /// so bindings to it stay valid across loads.
        /// </summary>
        public ObservableCollection<AuditLogEntry> Entries { get; } = new();
        /// <summary>
        /// These lists are filled once in InitializeFilters, except UserFilters, which
        /// LoadUsersAsync refills.
        /// </summary>
        public ObservableCollection<AuditFilterItem> ActionFilters { get; } = new();
        public ObservableCollection<AuditFilterItem> SourceFilters { get; } = new();
        public ObservableCollection<AuditFilterItem> UserFilters { get; } = new();

        // خصائص نافذة التفاصيل
        private bool _isDetailOpen;
        private AuditLogEntry _detailEntry;
        /// <summary>
        /// Drives the detail panel. Closing it leaves DetailEntry set until another record is
        /// opened.
        /// </summary>
        public bool IsDetailOpen
        {
            get => _isDetailOpen;
            set => SetProperty(ref _isDetailOpen, value);
        }
        public AuditLogEntry DetailEntry
        {
            get => _detailEntry;
            set
            {
                // The four detail properties have no backing fields and are computed on read, so
                // they are raised here to make the panel re-read them for the new record.
                if (SetProperty(ref _detailEntry, value))
                {
                    OnPropertyChanged(nameof(DetailChanges));
                    OnPropertyChanged(nameof(HasDetailChanges));
                    OnPropertyChanged(nameof(DetailRawText));
                    OnPropertyChanged(nameof(HasDetailRawText));
                }
            }
        }

        /// <summary>
        /// A new collection is built on every read, and HasDetailChanges and DetailRawText each
        /// trigger another parse. The result depends only on DetailEntry's Action and Details.
        /// </summary>
        public ObservableCollection<DetailChangeItem> DetailChanges
        {
            get
            {
                var list = new ObservableCollection<DetailChangeItem>();
                // With no entry or blank details there is nothing to tabulate, and DetailRawText
                // then returns an empty string as well.
                if (DetailEntry == null || string.IsNullOrWhiteSpace(DetailEntry.Details))
                    return list;

                // تعديل فاتورة شراء (PurchaseEditRecord JSON): يُحوَّل عبر PurchaseEditPlanner
                // إلى نص وصفي مرتب في DetailRawText، لا إلى جدول → فنتخطى التحليل العام.
                if (DetailEntry.Action == "PurchaseEdit")
                    return list;

                // تعديل مستند محفوظ (POS/هدر — DocumentEditRecord JSON): يُحوَّل عبر
                // DocumentEditPlanner إلى نص وصفي مرتب في DetailRawText.
                if (DetailEntry.Action == "DocumentEdit"
                    || DetailEntry.Action == "DocumentMoved")
                    return list;

                // تعديل مصروف: يُحوَّل عبر ExpenseChangeRules إلى نص وصفي في DetailRawText.
                if (DetailEntry.Action == "ExpenseEdit")
                    return list;

                // Trimming lets the brace checks below ignore leading or trailing whitespace.
                var detailsText = DetailEntry.Details.Trim();

                // صيغة الإصدارات الجديدة (الكتالوج ونقل المخزون والتوالف):
                //   "k: a → b"  (فاصل "→") — أو الصيغة القديمة "a ← b" قبل التوحيد.
                if (detailsText.Contains("\u2192") || detailsText.Contains("\u2190"))
                {
                    // Changes are joined with pipes, with or without spaces. For example, "Price:
                    // 10 → 12 | Name: A → B" splits into two parts, and empty pieces are dropped.
                    string[] parts = detailsText.Split(new[] { " | ", "|" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        // Captures "field: old → new". The field is the text before the first
                        // colon, and the old value runs lazily to the first right arrow. So "Note:
                        // a: b → c" gives field "Note", old "a: b" and new "c". A part with only a
                        // left arrow does not match and adds no row.
                        var m = Regex.Match(part.Trim(), @"^(.+?):\s*(.+?)\s*\u2192\s*(.+)$");
                        if (m.Success)
                        {
                            list.Add(new DetailChangeItem
                            {
                                FieldName = m.Groups[1].Value.Trim(),
                                OldValue = m.Groups[2].Value.Trim(),
                                NewValue = m.Groups[3].Value.Trim()
                            });
                        }
                    }
                    // Returns here even if no part matched. The list is then empty, and
                    // DetailRawText falls back to showing the stored text.
                    return list;
                }

                // صيغة الأسعار: {"purchasePrice": 10.5} أو {"barcode": "123", "salePrice": 20}
                if (detailsText.StartsWith("{") && detailsText.EndsWith("}"))
                {
                    try
                    {
                        // Strips the outer braces so the pattern below only sees the key/value
                        // pairs.
                        var inner = detailsText.Substring(1, detailsText.Length - 2);
                        // Matches "key": "quoted text" (group 2) or "key": bare token up to a
                        // comma, brace or whitespace (group 3). For {"barcode": "123",
                        // "salePrice": 20}, this yields barcode=123 and salePrice=20.
                        var kvMatches = Regex.Matches(inner, @"""(\w+)""\s*:\s*(?:""([^""]*)""|([^,}\s]+))");
                        foreach (Match m in kvMatches)
                        {
                            var key = m.Groups[1].Value;
                            // Uses the quoted value when one was captured; otherwise it uses the
                            // bare token, such as a number.
                            var val = !string.IsNullOrEmpty(m.Groups[2].Value) ? m.Groups[2].Value : m.Groups[3].Value;
                            // This format records only the new value, so the old column is left
                            // empty. The key is shown through TranslateFieldName.
                            list.Add(new DetailChangeItem { FieldName = TranslateFieldName(key), OldValue = "", NewValue = val });
                        }
                    }
                    catch { }
                    return list;
                }

                // Details in any other shape produce no table and are shown as text by
                // DetailRawText.
                return list;
            }
        }

        /// <summary>
        /// Each read rebuilds DetailChanges in full; only its count is used here.
        /// </summary>
        public bool HasDetailChanges => DetailChanges.Count > 0;

        /// <summary>
        /// النص الخام للتفاصيل — يُعرض فقط عندما لا تكون صيغة diff (قديمة أو عادية)
        /// </summary>
        public string DetailRawText
        {
            get
            {
                // An empty result here makes HasDetailRawText false, so the text area stays
                // hidden.
                if (DetailEntry == null || string.IsNullOrWhiteSpace(DetailEntry.Details))
                    return "";

                // لو له DetailChanges → لا نعرضه كـ raw
                if (HasDetailChanges) return "";

                // تعديل فاتورة شراء: التفاصيل JSON (PurchaseEditRecord) — حوّله لنص وصفي:
                // الجدول العلوي = الترويسة، وما بعده = سطر لكل صنف (الوحدة/الكمية/السعر).
                if (DetailEntry.Action == "PurchaseEdit")
                {
                    // If the JSON cannot be parsed into a record, the code falls through and the
                    // stored Details are shown as they are.
                    var rec = PurchaseEditPlanner.TryParseRecord(DetailEntry.Details);
                    if (rec != null) return PurchaseEditPlanner.DescribeRecord(rec);
                }

                // تعديل مستند محفوظ (POS/هدر): التفاصيل JSON (DocumentEditRecord) — حوّله لنص
                // وصفي مرتب (العنوان يُعرض فوق المستند في الواجهة، وهنا التفاصيل فقط).
                if (DetailEntry.Action == "DocumentEdit")
                {
                    // A record that fails to parse drops through to the later checks and finally
                    // to the raw Details.
                    var drec = DocumentEditPlanner.TryParseRecord(DetailEntry.Details);
                    if (drec != null) return DocumentEditPlanner.DescribeRecord(drec);
                }
                // نقل مستند (POS/هدر): المستند انتقل إلى صاحب آخر → وصف بسيط.
                if (DetailEntry.Action == "DocumentMoved")
                {
                    // A move uses the same record parser as an edit, but it is described with
                    // DescribeMoved instead of DescribeRecord.
                    var drec = DocumentEditPlanner.TryParseRecord(DetailEntry.Details);
                    if (drec != null) return DocumentEditPlanner.DescribeMoved(drec);
                }
                // تعديل مصروف: الصفوف التي تغيّرت قيمتها فقط + الخزن المتأثرة بها.
                if (DetailEntry.Action == "ExpenseEdit")
                {
                    // If parsing fails, the stored Details are returned unchanged at the end.
                    var erec = ExpenseChangeRules.TryParse(DetailEntry.Details);
                    if (erec != null)
                    {
                        // Layout: a heading line with the expense number, then one "•" line per
                        // changed value, then one "◦" line per affected area, joined with the
                        // platform newline.
                        var lines = new System.Collections.Generic.List<string>
                        {
                            "المصروف " + erec.Number
                        };
                        lines.AddRange(erec.Changes.Select(c => "• " + c));
                        lines.AddRange(erec.Areas.Select(a => "◦ " + a.Text));
                        return string.Join(Environment.NewLine, lines);
                    }
                }

                // باقي الأحداث (البيع والمرتجع والمصروف والجرد...) → تظهر كما هي المحفوظة
                return DetailEntry.Details;
            }
        }

        /// <summary>
        /// Runs the whole DetailRawText getter, including the DetailChanges parse, on every read.
        /// </summary>
        public bool HasDetailRawText => !string.IsNullOrWhiteSpace(DetailRawText);

        /// <summary>
        /// Maps the known JSON keys to Arabic labels for the change table. Any unknown key is shown
        /// unchanged.
        /// </summary>
        private static string TranslateFieldName(string key)
        {
            switch (key)
            {
                case "barcode": return "الباركود";
                case "salePrice": return "سعر البيع";
                case "purchasePrice": return "سعر الشراء";
                case "quantity": return "الكمية";
                case "name": return "الاسم";
                case "total": return "الإجمالي";
                case "invoiceNumber": return "رقم الفاتورة";
                case "items": return "عدد الأصناف";
                case "discount": return "الخصم";
                case "tax": return "الضريبة";
                case "paid": return "المدفوع";
                case "change": return "الباقي";
                case "paymentMethod": return "طريقة الدفع";
                default: return key;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// All commands are created in the constructor. The paging commands change CurrentPage
        /// first and then reload.
        /// </summary>
        public ICommand ClearSearchCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand FirstPageCommand { get; }
        public ICommand LastPageCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand ShowDetailCommand { get; }
        public ICommand CloseDetailCommand { get; }

        #endregion

        /// <summary>
        /// Dates are written to their backing fields so that no load starts before the filter lists
        /// exist.
        /// </summary>
        public AuditLogTabViewModel()
        {
            // افتراضياً: عمليات اليوم
            _fromDate = DateTime.Today;
            _toDate = DateTime.Today;

            // Goes through the SearchText setter, so clearing the search also takes the 300 ms
            // debounced reload.
            ClearSearchCommand = new RelayCommand(() => { SearchText = string.Empty; });
            // Refresh and First behave the same way: back to page 1, then reload with the current
            // filters.
            RefreshCommand = new RelayCommand(async () => { CurrentPage = 1; await LoadDataAsync(); });
            // The CanGo guards keep the page inside 1..TotalPages even if the command runs while
            // its button should be disabled.
            PrevPageCommand = new RelayCommand(async () => { if (CanGoPrev) { CurrentPage--; await LoadDataAsync(); } });
            NextPageCommand = new RelayCommand(async () => { if (CanGoNext) { CurrentPage++; await LoadDataAsync(); } });
            FirstPageCommand = new RelayCommand(async () => { CurrentPage = 1; await LoadDataAsync(); });
            // Jumps to the TotalPages value from the last count. LoadDataAsync clamps the page
            // again if the count has since shrunk.
            LastPageCommand = new RelayCommand(async () => { CurrentPage = TotalPages; await LoadDataAsync(); });
            ClearFiltersCommand = new RelayCommand(ClearAllFilters);
            // Ignores any parameter that is not an AuditLogEntry. Setting DetailEntry before
            // opening ensures the panel shows the new record's data.
            ShowDetailCommand = new RelayCommand(param =>
            {
                if (param is AuditLogEntry entry)
                {
                    DetailEntry = entry;
                    IsDetailOpen = true;
                }
            });
            CloseDetailCommand = new RelayCommand(() => { IsDetailOpen = false; });

            // SelectedAction and SelectedSource are assigned through their setters inside this
            // call, so each of those assignments also starts a load.
            InitializeFilters();

            // تحميل المستخدمين والبيانات
            _ = LoadUsersAsync();
            // Both loads are started without awaiting. Each catches its own failures and posts its
            // results through the dispatcher.
            _ = LoadDataAsync();
        }

        #region Methods

        /// <summary>
        /// تهيئة فلاتر الإجراء والمصدر
        /// </summary>
        private void InitializeFilters()
        {
            // فلاتر الإجراء - كل أنواع العمليات الموحدة بالعربي
            ActionFilters.Add(new AuditFilterItem("", "كل العمليات"));
            // Each Value must equal the text stored in the AuditLog Action column, because it is
            // compared with Action = @Action. "PurchaseEdit", "DocumentEdit", "DocumentMoved" and
            // "ExpenseEdit" also select the special detail rendering. The first item, with an
            // empty Value, means all actions.
            ActionFilters.Add(new AuditFilterItem("Login", "تسجيل دخول"));
            ActionFilters.Add(new AuditFilterItem("Logout", "تسجيل خروج"));
            ActionFilters.Add(new AuditFilterItem("Sale", "بيع"));
            ActionFilters.Add(new AuditFilterItem("SaleVoid", "إلغاء فاتورة"));
            ActionFilters.Add(new AuditFilterItem("SalePriceEdit", "تعديل سعر بيع (فاتورة)"));
            ActionFilters.Add(new AuditFilterItem("Return", "مرتجع"));
            ActionFilters.Add(new AuditFilterItem("ReturnPriceEdit", "تعديل سعر مرتجع"));
            ActionFilters.Add(new AuditFilterItem("ProductCreate", "إضافة منتج"));
            ActionFilters.Add(new AuditFilterItem("ProductEdit", "تعديل منتج"));
            ActionFilters.Add(new AuditFilterItem("ProductEditNoChange", "حفظ بدون تعديل"));
            ActionFilters.Add(new AuditFilterItem("ProductDelete", "حذف منتج"));
            ActionFilters.Add(new AuditFilterItem("PurchasePriceChange", "تغيير سعر شراء"));
            ActionFilters.Add(new AuditFilterItem("SalePriceChange", "تغيير سعر بيع"));
            ActionFilters.Add(new AuditFilterItem("QuantityChange", "تعديل كمية"));
            ActionFilters.Add(new AuditFilterItem("ExpiryChange", "تغيير صلاحية"));
            ActionFilters.Add(new AuditFilterItem("MinimumQtyChange", "تغيير حد أدنى"));
            ActionFilters.Add(new AuditFilterItem("ProductNameChange", "تغيير اسم منتج"));
            ActionFilters.Add(new AuditFilterItem("ProductQuickMenuUpdate", "تحديث القائمة السريعة"));
            ActionFilters.Add(new AuditFilterItem("GroupedProductCreate", "إنشاء منتج مجمع"));
            ActionFilters.Add(new AuditFilterItem("GroupedProductUpdate", "تعديل منتج مجمع"));
            ActionFilters.Add(new AuditFilterItem("ProductMergeToGroup", "دمج منتج في مجموعة"));
            ActionFilters.Add(new AuditFilterItem("ProductConvertToNormal", "تحويل لمنتج عادي"));
            ActionFilters.Add(new AuditFilterItem("ProductVariantsDelete", "حذف تنويعات"));
            ActionFilters.Add(new AuditFilterItem("ProductPackagingSave", "حفظ تعبئات"));
            ActionFilters.Add(new AuditFilterItem("Purchase", "مشتريات"));
            ActionFilters.Add(new AuditFilterItem("PurchaseEdit", "تعديل فاتورة شراء"));
            ActionFilters.Add(new AuditFilterItem("PurchaseReturn", "مرتجع مشتريات"));
            ActionFilters.Add(new AuditFilterItem("DocumentDelete", "حذف مستند محفوظ"));
            ActionFilters.Add(new AuditFilterItem("DocumentEdit", "تعديل مستند محفوظ"));
            ActionFilters.Add(new AuditFilterItem("DocumentMoved", "نقل مستند إلى صاحب آخر"));
            ActionFilters.Add(new AuditFilterItem("Expense", "مصروف"));
            ActionFilters.Add(new AuditFilterItem("ExpenseEdit", "تعديل مصروف"));
            ActionFilters.Add(new AuditFilterItem("ExpenseDelete", "حذف مصروف"));
            ActionFilters.Add(new AuditFilterItem("CustomerCreate", "إضافة عميل"));
            ActionFilters.Add(new AuditFilterItem("CustomerEdit", "تعديل عميل"));
            ActionFilters.Add(new AuditFilterItem("CustomerDelete", "حذف عميل"));
            ActionFilters.Add(new AuditFilterItem("CustomerDebt", "دين عميل"));
            ActionFilters.Add(new AuditFilterItem("CustomerPayment", "دفعة عميل"));
            ActionFilters.Add(new AuditFilterItem("SupplierCreate", "إضافة مورد"));
            ActionFilters.Add(new AuditFilterItem("SupplierEdit", "تعديل مورد"));
            ActionFilters.Add(new AuditFilterItem("SupplierDelete", "حذف مورد"));
            ActionFilters.Add(new AuditFilterItem("SupplierPayment", "دفعة مورد"));
            ActionFilters.Add(new AuditFilterItem("UserCreate", "إنشاء مستخدم"));
            ActionFilters.Add(new AuditFilterItem("UserEdit", "تعديل مستخدم"));
            ActionFilters.Add(new AuditFilterItem("UserDelete", "حذف مستخدم"));
            ActionFilters.Add(new AuditFilterItem("PermissionChange", "تغيير صلاحيات"));
            ActionFilters.Add(new AuditFilterItem("BranchCreate", "إضافة فرع"));
            ActionFilters.Add(new AuditFilterItem("BranchEdit", "تعديل فرع"));
            ActionFilters.Add(new AuditFilterItem("BranchDelete", "حذف فرع"));
            ActionFilters.Add(new AuditFilterItem("CardDenominationCreate", "إضافة فئة كرت"));
            ActionFilters.Add(new AuditFilterItem("CardDenominationEdit", "تعديل فئة كرت"));
            ActionFilters.Add(new AuditFilterItem("CardDenominationDelete", "حذف فئة كرت"));
            ActionFilters.Add(new AuditFilterItem("CardImport", "استيراد كروت"));
            ActionFilters.Add(new AuditFilterItem("CardSale", "بيع كرت"));
            ActionFilters.Add(new AuditFilterItem("CardReservationCancel", "إلغاء حجز كرت"));
            ActionFilters.Add(new AuditFilterItem("CardPrint", "طباعة كرت"));
            ActionFilters.Add(new AuditFilterItem("AuditStart", "بدء جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditUpdate", "تعديل جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditDelete", "حذف جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditItemSave", "حفظ بند جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditItemDelete", "حذف بند جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditApply", "مطابقة جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditCountReplaced", "استبدال عدّة جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditCountRepriced", "تعديل سعر عدّة جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditPhonePaired", "اقتران هاتف جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditPhoneRevoked", "فصل هاتف جرد"));
            ActionFilters.Add(new AuditFilterItem("AuditComplete", "إتمام جرد"));
            ActionFilters.Add(new AuditFilterItem("ServiceCreate", "إضافة خدمة"));
            ActionFilters.Add(new AuditFilterItem("ServiceEdit", "تعديل خدمة"));
            ActionFilters.Add(new AuditFilterItem("ServiceDelete", "حذف خدمة"));
            ActionFilters.Add(new AuditFilterItem("CatalogCreate", "إضافة للكتالوج"));
            ActionFilters.Add(new AuditFilterItem("CatalogEdit", "تعديل الكتالوج"));
            ActionFilters.Add(new AuditFilterItem("CatalogDelete", "حذف من الكتالوج"));
            ActionFilters.Add(new AuditFilterItem("CustomShortageAdd", "إضافة نقص محدد"));
            ActionFilters.Add(new AuditFilterItem("CustomShortageRemove", "إزالة نقص محدد"));
            ActionFilters.Add(new AuditFilterItem("LowStockRemove", "إزالة من نواقص عامة"));
            ActionFilters.Add(new AuditFilterItem("StockTransfer", "تحويل مخزون"));
            ActionFilters.Add(new AuditFilterItem("DamagedGoods", "توالف"));
            ActionFilters.Add(new AuditFilterItem("MobileProductSync", "مزامنة منتجات (موبايل)"));
            ActionFilters.Add(new AuditFilterItem("MobileSaleSync", "مزامنة مبيعات (موبايل)"));
            ActionFilters.Add(new AuditFilterItem("MobileReturnSync", "مزامنة مرتجعات (موبايل)"));
            ActionFilters.Add(new AuditFilterItem("SessionOpen", "فتح صندوق"));
            ActionFilters.Add(new AuditFilterItem("SessionClose", "إغلاق صندوق"));
            ActionFilters.Add(new AuditFilterItem("SessionEdit", "تعديل وردية"));
            ActionFilters.Add(new AuditFilterItem("DrawerFloatUpdate", "تحديث عهدة صرف"));
            ActionFilters.Add(new AuditFilterItem("SettingsUpdate", "تحديث إعدادات"));
            // Defaults to the all-actions entry at index 0.
            SelectedAction = ActionFilters[0];

            // فلاتر المصدر
            SourceFilters.Add(new AuditFilterItem("", "كل المصادر"));
            // "Desktop" is matched exactly through the @Source parameter. "Mobile" is
            // special-cased in LoadDataAsync to cover two source values.
            SourceFilters.Add(new AuditFilterItem("Desktop", "النظام"));
            SourceFilters.Add(new AuditFilterItem("Mobile", "الموبايل"));
            SelectedSource = SourceFilters[0];
        }

        /// <summary>
        /// تحميل قائمة المستخدمين الذين سجلوا عمليات
        /// </summary>
        private async Task LoadUsersAsync()
        {
            try
            {
                // A new DI scope gives this load its own AppDbContext, which is disposed with the
                // scope when the method returns.
                using var scope = App.ServiceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // The raw connection is opened by hand because the commands below bypass EF Core's
                // query pipeline.
                var connection = context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                // جلب قائمة الموظفين النشطين/الموجودين حالياً
                var currentUserIds = new System.Collections.Generic.HashSet<int>();
                // Stays false when the Users query fails. In that case no name is marked as
                // deleted, rather than marking every name.
                bool usersTableAccessible = false;
                try
                {
                    using var cmdUsers = connection.CreateCommand();
                    // Only positive Ids are collected, matching the userId > 0 condition used when
                    // marking names below.
                    cmdUsers.CommandText = "SELECT Id FROM Users WHERE Id > 0";
                    using var readerUsers = await cmdUsers.ExecuteReaderAsync();
                    while (await readerUsers.ReadAsync())
                    {
                        if (!readerUsers.IsDBNull(0))
                            currentUserIds.Add(readerUsers.GetInt32(0));
                    }
                    usersTableAccessible = true;
                }
                catch
                {
                    // في حالة فشل الاستعلام عن Users، سنفترض أن الكل موجودين لتجنب خطأ عرض في الفلتر
                    usersTableAccessible = false;
                }

                using var cmd = connection.CreateCommand();
                // Returns one row per distinct (UserId, UserName) pair, sorted by name. A name
                // logged under two Ids therefore appears twice, once per Id.
                cmd.CommandText = @"
                    SELECT DISTINCT UserId, UserName
                    FROM AuditLog
                    WHERE UserName IS NOT NULL AND UserName <> ''
                    ORDER BY UserName";

                var users = new System.Collections.Generic.List<AuditFilterItem>();
                // The "all users" item with an empty Value is always first, even when the query
                // below fails.
                users.Add(new AuditFilterItem("", "كل المستخدمين"));

                try
                {
                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // The filter Value is the UserId as text; LoadDataAsync later parses it
                        // back with int.Parse. A null UserId gives an empty Value.
                        string id = reader.IsDBNull(0) ? "" : reader.GetInt32(0).ToString();
                        string name = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        int? userId = reader.IsDBNull(0) ? null : reader.GetInt32(0);

                        if (!string.IsNullOrEmpty(name))
                        {
                            string displayName = name;
                            // A name is marked only when the Users table was read, the log row has
                            // a positive UserId, and that Id is no longer in Users.
                            if (usersTableAccessible && userId.HasValue && userId.Value > 0 && !currentUserIds.Contains(userId.Value))
                            {
                                displayName = name + " (محذوف)";
                            }
                            users.Add(new AuditFilterItem(id, displayName));
                        }
                    }
                }
                catch
                {
                    // في حال عدم وجود العمود أو حدوث خطأ، سنعرض الخيار الافتراضي فقط
                }

                // UserFilters is bound to the view, so it is rebuilt on the UI dispatcher.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UserFilters.Clear();
                    foreach (var u in users)
                    {
                        UserFilters.Add(u);
                    }
                    // Assigned through the setter, so a change of selection also triggers a data
                    // load.
                    SelectedUser = UserFilters[0];
                });
            }
            catch (Exception ex)
            {
                // On any failure the list falls back to the single "all users" item, so the combo
                // box always has a selection.
                _ = ex;
                // في حال فشل تحميل المستخدمين، نعرض خيار "كل المستخدمين" فقط
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UserFilters.Clear();
                    UserFilters.Add(new AuditFilterItem("", "كل المستخدمين"));
                    SelectedUser = UserFilters[0];
                });
            }
        }

        /// <summary>
        /// تحميل بيانات السجل من قاعدة البيانات مع دعم الفلاتر والبحث
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Cleared in the finally block, so the indicator turns off on both success and
            // failure.
            int version = Interlocked.Increment(ref _loadVersion);
            IsLoading = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();

                // استخدام ADO.NET المباشر
                var connection = context.Database.GetDbConnection();
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();

                // بناء شروط WHERE عبر ADO.NET مباشر
                var whereClauses = new System.Collections.Generic.List<string>();
                // Conditions and parameters are collected once and then applied to both the count
                // and the page query, so both always see the same filter.
                var parameters = new System.Collections.Generic.List<DbParameter>();

                if (FromDate.HasValue)
                {
                    whereClauses.Add("CreatedAt >= @DateFrom");
                    // The command is used only to create a parameter of the provider's type. Only
                    // the name and value are kept.
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@DateFrom";
                    // Uses .Date so the range starts at midnight even if the picker carries a
                    // time.
                    p.Value = FromDate.Value.Date;
                    parameters.Add(p);
                }

                if (ToDate.HasValue)
                {
                    whereClauses.Add("CreatedAt < @DateTo");
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@DateTo";
                    // The end bound is exclusive at the next midnight. From and To both set to the
                    // same day match every CreatedAt from 00:00 up to, but not including, 00:00
                    // the next day, so late entries on the last day are kept.
                    p.Value = ToDate.Value.Date.AddDays(1);
                    parameters.Add(p);
                }

                if (SelectedAction != null && !string.IsNullOrEmpty(SelectedAction.Value))
                {
                    whereClauses.Add("Action = @Action");
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@Action";
                    p.Value = SelectedAction.Value;
                    parameters.Add(p);
                }

                // "Mobile" also covers rows whose Source is 'API'. Those two fixed literals are
                // inlined, so no parameter is added.
                if (SelectedSource != null && SelectedSource.Value == "Mobile")
                {
                    whereClauses.Add("Source IN ('Mobile', 'API')");
                }
                else if (SelectedSource != null && !string.IsNullOrEmpty(SelectedSource.Value))
                {
                    whereClauses.Add("Source = @Source");
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@Source";
                    p.Value = SelectedSource.Value;
                    parameters.Add(p);
                }

                if (SelectedUser != null && !string.IsNullOrEmpty(SelectedUser.Value))
                {
                    whereClauses.Add("UserId = @UserId");
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@UserId";
                    // Relies on the Value being numeric text, which LoadUsersAsync produces from
                    // UserId.
                    p.Value = int.Parse(SelectedUser.Value);
                    parameters.Add(p);
                }

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // One @Search parameter is used in all three LIKE tests. For example, "abc"
                    // becomes "%abc%" and matches anywhere in the entity name, details or user
                    // name.
                    whereClauses.Add("(EntityName LIKE @Search OR Details LIKE @Search OR UserName LIKE @Search)");
                    var p = connection.CreateCommand().CreateParameter();
                    p.ParameterName = "@Search";
                    p.Value = "%" + SearchText.Trim() + "%";
                    parameters.Add(p);
                }

                // With no conditions the queries run over the whole table.
                string whereClause = whereClauses.Count > 0 ? "WHERE " + string.Join(" AND ", whereClauses) : "";

                // حساب العدد الكلي
                int count;
                using (var countCmd = connection.CreateCommand())
                {
                    countCmd.CommandText = $"SELECT COUNT(*) FROM AuditLog {whereClause}";
                    foreach (var p in parameters)
                    {
                        // Each command gets its own copies, because a provider parameter object
                        // can belong to only one command's parameter collection at a time.
                        var pDb = countCmd.CreateParameter();
                        pDb.ParameterName = p.ParameterName;
                        pDb.Value = p.Value;
                        countCmd.Parameters.Add(pDb);
                    }
                    // A failed count is treated as zero rows, which gives one empty page.
                    try { count = Convert.ToInt32(await countCmd.ExecuteScalarAsync()); } catch { count = 0; }
                }

                if (version != Volatile.Read(ref _loadVersion)) return;
                TotalCount = count;
                // Rounds up to whole pages, with a minimum of 1. For example, 250 rows gives 3
                // pages, 100 rows gives 1, and 0 rows gives 1.
                TotalPages = Math.Max(1, (int)Math.Ceiling((double)count / PageSize));
                // Keeps the page in range when a narrower filter leaves fewer pages. For example,
                // being on page 5 when the new count gives 2 pages moves to page 2.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;

                // جلب الصفحة الحالية
                int skip = (CurrentPage - 1) * PageSize;
                // skip is (CurrentPage − 1) × 100, so page 3 skips 200 rows. The two branches
                // differ only in paging syntax, because SQL Server uses OFFSET/FETCH while SQLite
                // uses LIMIT/OFFSET.
                bool isSqlServer = context.Database.IsSqlServer();
                using var dataCmd = connection.CreateCommand();
                // OFFSET/FETCH requires an ORDER BY in SQL Server. Id DESC puts the newest entries
                // first on both databases.
                if (isSqlServer)
                {
                    // SQL Server: استخدام OFFSET...FETCH
                    dataCmd.CommandText = $@"
                        SELECT Id, Action, EntityType, EntityId, EntityName, Details,
                               UserId, UserName, Source, DeviceInfo, CreatedAt
                        FROM AuditLog
                        {whereClause}
                        ORDER BY Id DESC
                        OFFSET {skip} ROWS FETCH NEXT {PageSize} ROWS ONLY";
                }
                else
                {
                    // SQLite: استخدام LIMIT...OFFSET
                    dataCmd.CommandText = $@"
                        SELECT Id, Action, EntityType, EntityId, EntityName, Details,
                               UserId, UserName, Source, DeviceInfo, CreatedAt
                        FROM AuditLog
                        {whereClause}
                        ORDER BY Id DESC
                        LIMIT {PageSize} OFFSET {skip}";
                }

                // The same filter values are copied a second time, this time for the page query.
                foreach (var p in parameters)
                {
                    var pDb = dataCmd.CreateParameter();
                    pDb.ParameterName = p.ParameterName;
                    pDb.Value = p.Value;
                    dataCmd.Parameters.Add(pDb);
                }

                // Rows are gathered off the UI thread and only handed to Entries later, inside the
                // dispatcher call.
                var entries = new System.Collections.Generic.List<AuditLogEntry>();
                try
                {
                    // A read error is swallowed by the empty catch below. Rows already read stay
                    // in the list and are still shown.
                    using var reader = await dataCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Stays DateTime.MinValue if the column is null or cannot be read as a
                        // date.
                        DateTime createdAt = DateTime.MinValue;
                        if (!reader.IsDBNull(10))
                        {
                            // If the provider cannot return the value as a DateTime, the stored
                            // text is parsed instead.
                            try { createdAt = reader.GetDateTime(10); }
                            catch { if (DateTime.TryParse(reader.GetString(10), out var dt)) createdAt = dt; }
                        }

                        // The ordinals follow the SELECT column order, 0 for Id through 10 for
                        // CreatedAt. Reordering the SELECT requires updating these indexes.
                        entries.Add(new AuditLogEntry
                        {
                            Id = reader.GetInt64(0),
                            Action = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            EntityType = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            EntityId = reader.IsDBNull(3) ? null : reader.GetInt32(3),
                            EntityName = reader.IsDBNull(4) ? "" : reader.GetString(4),
                            Details = reader.IsDBNull(5) ? "" : reader.GetString(5),
                            UserId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                            UserName = reader.IsDBNull(7) ? "" : reader.GetString(7),
                            Source = reader.IsDBNull(8) ? "" : reader.GetString(8),
                            DeviceInfo = reader.IsDBNull(9) ? "" : reader.GetString(9),
                            CreatedAt = createdAt
                        });
                    }
                }
                catch { }

                // Entries is bound to the view, so it is replaced on the UI dispatcher.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    Entries.Clear();
                    foreach (var e in entries) Entries.Add(e);
                    IsEmpty = entries.Count == 0;
                    // Raised again because a load that keeps the same page and page count changes
                    // neither property, so their setters raise nothing.
                    OnPropertyChanged(nameof(PageInfo));
                    OnPropertyChanged(nameof(CanGoPrev));
                    OnPropertyChanged(nameof(CanGoNext));
                });
            }
            catch (Exception ex)
            {
                // Any failure, including opening the connection or building the query, leaves an
                // empty list and the empty-state flag set.
                _ = ex;
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (version != Volatile.Read(ref _loadVersion)) return;
                    Entries.Clear();
                    IsEmpty = true;
                });
            }
            finally
            {
                if (version == Volatile.Read(ref _loadVersion)) IsLoading = false;
            }
        }

        /// <summary>
        /// مسح جميع الفلاتر
        /// </summary>
        private void ClearAllFilters()
        {
            // Writing the backing fields skips the setters, so clearing search and dates neither
            // starts the debounce nor a separate load. The change is still announced to the view.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));

            _fromDate = DateTime.Today;
            OnPropertyChanged(nameof(FromDate));

            _toDate = DateTime.Today;
            OnPropertyChanged(nameof(ToDate));

            // These go through their setters and reload only when the selection actually changes.
            // The explicit load at the end covers the case where none of them changed.
            SelectedAction = ActionFilters.FirstOrDefault();
            SelectedSource = SourceFilters.FirstOrDefault();
            SelectedUser = UserFilters.FirstOrDefault();

            // Back to the first page before loading with the cleared filters.
            CurrentPage = 1;
            _ = LoadDataAsync();
        }

        #endregion
    }
}
