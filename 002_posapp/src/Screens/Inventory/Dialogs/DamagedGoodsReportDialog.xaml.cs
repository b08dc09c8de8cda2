/*
 * Backs the damaged-goods report window. The view model loads the period's live records and
 * statistics through a scoped IDamagedGoodsService, then fetches the deleted-document snapshots
 * and change marks for the same range and merges them into one list. Changing FromDate or ToDate
 * queues a reload. Changing SearchText only re-filters the cached live and deleted rows in memory.
 * Counts and totals cover live rows only; deleted rows are listed but cannot be edited, deleted or
 * expanded into items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Models;

namespace pos_app.Screens.Inventory.Dialogs
{
    public partial class DamagedGoodsReportDialog : BaseResponsiveDialog

    {
        /// <summary>
        /// The view model starts its first load from its own constructor, so the window shows data
        /// without any further call.
        /// </summary>
        public DamagedGoodsReportDialog()
        {
            InitializeComponent();
            DataContext = new DamagedGoodsReportViewModel();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public class DamagedGoodsReportViewModel : BaseViewModel
    {
        /// <summary>
        /// Stays set for the whole edit or delete flow, so a second click on any row's button is
        /// ignored until the first flow ends.
        /// </summary>
        private bool _isChangingRow;

        /// <summary>
        /// True while a reload is queued on the dispatcher, so several date changes in a row
        /// collapse into one LoadAsync.
        /// </summary>
        private bool _reloadScheduled;

        public ICommand DeleteMovementCommand { get; private set; } = null!;

        public ICommand EditMovementCommand { get; private set; } = null!;

        private void InitChangeCommands()
        {
            // The grid passes the row as the parameter; anything that is not a DamageDisplayModel
            // becomes null and ChangeRowAsync ignores it.
            DeleteMovementCommand = new RelayCommand(async (_) => await ChangeRowAsync(_ as DamageDisplayModel, true));
            EditMovementCommand = new RelayCommand(async (_) => await ChangeRowAsync(_ as DamageDisplayModel, false));
        }

        /// <summary>
        /// Runs the shared delete or edit flow for one live record, identified by its Id, and
        /// reloads the whole report only when the flow reports success, so totals and the
        /// deleted-row merge stay in step.
        /// </summary>
        private async Task ChangeRowAsync(DamageDisplayModel? row, bool delete)
        {
            // Deleted rows are rejected here as well as having their buttons collapsed in the
            // grid; their Id is always 0 (see ToDeletedRow).
            if (row == null || row.IsDeleted || _isChangingRow) return;
            var target = new DeleteTarget(DeleteTargetKind.Damage, row.Id);
            _isChangingRow = true;
            try
            {
                // The delete flow's result is cast to int and any nonzero value counts as done;
                // the edit flow returns a bool directly.
                bool done = delete
                    ? (int)await DocumentDeleteFlow.RunAsync(target) != 0
                    : await DocumentEditFlow.RunAsync(target);
                if (done) await LoadAsync();
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في " + (delete ? "حذف" : "تعديل") + " عملية التوالف: " + ex.Message, "خطأ");
            }
            finally { _isChangingRow = false; }
        }

        public ObservableCollection<DamageDisplayModel> Operations { get; } = new();

        // أحدث النسخ المحذوفة لرأس المستند من أرشيف الوصول المفتوح — تُدمج مع الصفوف الحيّة.
        private List<DamageDisplayModel> _allDeleted = new();

        /// <summary>
        /// Keeps only DamagedGoods snapshots and looks up creator names for those with a positive
        /// UserId in a single call. It caches the converted rows in _allDeleted for ApplyFilter,
        /// and hands the change strip the marks, the deleted infos and the live damage numbers.
        /// </summary>
        private async Task LoadChangesAsync(DateTime? from, DateTime? to, IReadOnlyCollection<DamageDisplayModel> live, IDamagedGoodsService service)
        {
            var deleted = await DocumentDeleteGateway.DeletedInRangeAsync(from, to);
            var infos = deleted.Where(i => i.Snapshot.Kind == "DamagedGoods").ToList();
            var marks = await DocumentChangeLogGateway.MarksAsync(DamageKinds, from, to);
            var names = await service.GetUserNamesAsync(infos.Where(i => i.Snapshot.UserId is > 0).Select(i => i.Snapshot.UserId!.Value).ToList());
            _allDeleted = infos.Select(i => ToDeletedRow(i, names)).ToList();
            Changes.SetSources(marks, infos, live.Select(o => o.DamageNumber).ToList(), true);
        }

        /// <summary>صف محذوف من لقطة المستند. الرقم = رقم سند التوالف (DamageNumber)، و«بواسطة» = منشئ المستند لا الحاذف.</summary>
        internal static DamageDisplayModel ToDeletedRow(DeletedDocumentInfo info, IReadOnlyDictionary<int, string>? userNames = null)
        {
            // TotalUnits multiplies each line's quantity by its packaging units, counting zero or
            // less as 1: lines of 2×12 and 3×0 give 24 + 3 = 27. A positive UserId missing from
            // the dictionary yields an empty name; no UserId gives a fixed fallback name.
            var snap = info.Snapshot;
            return new DamageDisplayModel
            {
                Id = 0,
                DamageNumber = snap.Number,
                DateTime = snap.Date,
                ItemsCount = snap.Lines.Count,
                TotalUnits = snap.Lines.Sum(l => l.Quantity * (l.PackagingUnits > 0 ? l.PackagingUnits : 1)),
                TotalAmount = snap.Total,
                UserName = snap.UserId is > 0
                    ? (userNames != null && userNames.TryGetValue(snap.UserId.Value, out var n) ? n : "")
                    : "المدير",
                Notes = snap.Notes ?? "",
                ProductNames = string.Join(" ", snap.Lines.Select(l => l.Name).Where(x => !string.IsNullOrWhiteSpace(x))),
                ItemBarcodes = snap.Lines.Select(l => l.Barcode ?? "").Where(b => b.Length > 0).ToArray(),
                IsDeleted = true,
                DeletedTip = info.Tip,
                DeletedArchiveId = info.ArchiveId
            };
        }

        /// <summary>يدمج الصفوف المحذوفة المطابقة للتصفية مع الصفوف الحيّة حسب التاريخ.</summary>
        private List<DamageDisplayModel> WithDeleted(List<DamageDisplayModel> live, Func<DamageDisplayModel, bool> matches)
        {
            // The deleted rows are filtered with the same predicate as the live rows, so a search
            // hides both alike. With no extra rows the live list itself is returned unmerged;
            // otherwise DeletedRows.Merge combines the two by DateTime.
            var extra = _allDeleted.Where(matches).ToList();
            var shown = extra.Count == 0 ? live
                : DeletedRows.Merge(live, extra, o => o.DateTime);
            Changes.Apply(shown);
            return shown;
        }

        #region ===== Properties =====

        /// <summary>
        /// Defaults to the first day of the current month; ToDate defaults to today.
        /// </summary>
        private DateTime? _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        public DateTime? FromDate
        {
            get => _fromDate;
            set { if (SetProperty(ref _fromDate, value)) ScheduleReload(); }
        }

        private DateTime? _toDate = DateTime.Today;
        public DateTime? ToDate
        {
            get => _toDate;
            set { if (SetProperty(ref _toDate, value)) ScheduleReload(); }
        }

        /// <summary>
        /// إعادة تحميل متأخّرة بأولوية Background عند تغيير الفترة، فيكتمل الـlayout قبل قراءة البيانات الجديدة.
        /// </summary>
        private void ScheduleReload()
        {
            if (_reloadScheduled) return;
            _reloadScheduled = true;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without an application dispatcher the load runs at once. The flag is cleared before
            // LoadAsync starts, so a date change made during the load can queue another reload.
            if (dispatcher == null) { _reloadScheduled = false; _ = LoadAsync(); return; }
            dispatcher.BeginInvoke(new Action(() => { _reloadScheduled = false; _ = LoadAsync(); }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // Null is stored as an empty string, so the filter and the binding always see a
            // string.
            set { if (SetProperty(ref _searchText, value ?? string.Empty)) ApplyFilter(); }
        }

        private decimal _totalLoss;
        public decimal TotalLoss
        {
            get => _totalLoss;
            set => SetProperty(ref _totalLoss, value);
        }

        private int _operationsCount;
        public int OperationsCount
        {
            get => _operationsCount;
            set => SetProperty(ref _operationsCount, value);
        }

        private double _totalUnits;
        public double TotalUnits
        {
            get => _totalUnits;
            set => SetProperty(ref _totalUnits, value);
        }

        private string _topReason = "—";
        public string TopReason
        {
            get => _topReason;
            set => SetProperty(ref _topReason, value);
        }

        private bool _hasData;
        public bool HasData
        {
            get => _hasData;
            // HasNoData is computed, so it is raised here whenever HasData actually changes.
            set { if (SetProperty(ref _hasData, value)) OnPropertyChanged(nameof(HasNoData)); }
        }

        public bool HasNoData => !HasData;

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        #endregion

        #region ===== Selected Operation (Details) =====

        public ObservableCollection<DamagedGoodsItem> SelectedOperationItems { get; } = new();

        private DamageDisplayModel? _selectedOperation;
        public DamageDisplayModel? SelectedOperation
        {
            get => _selectedOperation;
            set
            {
                // Any new selection, including null, clears and reloads the detail items.
                // HasSelectedOperation is raised too because it is derived from the field.
                if (SetProperty(ref _selectedOperation, value))
                {
                    OnPropertyChanged(nameof(HasSelectedOperation));
                    _ = LoadSelectedOperationItemsAsync();
                }
            }
        }

        /// <summary>
        /// Deleted rows can be selected, but the details grid stays hidden for them.
        /// </summary>
        public bool HasSelectedOperation => _selectedOperation != null && !_selectedOperation.IsDeleted;

        #endregion

        public ICommand ClearSearchCommand { get; }

        public ChangeStripViewModel Changes { get; } = new("سجل التغييرات — التوالف");
        private static readonly string[] DamageKinds = { "DamagedGoods" };

        public DamagedGoodsReportViewModel()
        {
            ClearSearchCommand = new RelayCommand(_ => SearchText = string.Empty);
            InitChangeCommands();
            // Not awaited; the running load can be awaited through LastLoad.
            _ = LoadAsync();
        }

        private List<DamageDisplayModel> _allOperations = new();

        /// <summary>
        /// بداية الفترة ونهايتها مقتطعتين إلى التاريخ فقط (بدون الوقت).
        /// </summary>
        private (DateTime? from, DateTime? to) GetPeriodRange()
        {
            var from = FromDate?.Date;
            var to = ToDate?.Date;
            return (from, to);
        }

        /// <summary>
        /// Holds the task of the most recent LoadAsync call, including the one started by the
        /// constructor.
        /// </summary>
        public Task? LastLoad { get; private set; }

        public Task LoadAsync() => LastLoad = LoadAfterAsync(LastLoad);

        private async Task LoadAfterAsync(Task? previous)
        {
            if (previous != null) await previous;
            await LoadCoreAsync();
        }

        private async Task LoadCoreAsync()
        {
            IsLoading = true;
            try
            {
                var (from, to) = GetPeriodRange();

                // A fresh scope per load, so the service and anything scoped with it are disposed
                // when the method ends.
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IDamagedGoodsService>();

                var stats = await service.GetStatisticsAsync(from, to);
                var operations = await service.GetDisplayModelsAsync(from, to);
                // Must run before the dispatcher block below: ApplyFilter reads _allDeleted, which
                // this call refills.
                await LoadChangesAsync(from, to, operations, service);

                // Results are applied on the UI thread. The selection and its items are cleared
                // because the row objects are replaced.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _allOperations = operations;
                    TopReason = stats.TopReason;
                    SelectedOperation = null;
                    SelectedOperationItems.Clear();
                    ApplyFilter();
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحميل تقرير التوالف: " + ex.Message, "خطأ");
            }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// Rebuilds the shown list from the cached rows, then recomputes the summary figures and
        /// checks the selection.
        /// </summary>
        private void ApplyFilter()
        {
            // تصفية على صف العرض (قراءات مباشرة) بدلاً من استعلام لكل عملية.
            IEnumerable<DamageDisplayModel> filtered = _allOperations;
            // With a blank search this predicate accepts every row, so all deleted rows in the
            // period are merged in as well.
            Func<DamageDisplayModel, bool> match = _ => true;

            var q = _searchText?.Trim();
            if (!string.IsNullOrWhiteSpace(q))
            {
                var parsed = SmartSearch.Parse(q);
                // The damage number is appended to the item barcodes, so one query can match
                // either.
                match = op => SmartSearch.Matches(parsed, op.ItemBarcodes.Append(op.DamageNumber).ToArray(), op.ProductNames, op.UserName, op.Notes);
                filtered = _allOperations.Where(match);
            }

            var liveList = filtered.ToList();
            var list = WithDeleted(liveList, match);

            Operations.Clear();
            foreach (var op in list) Operations.Add(op);

            OperationsCount = liveList.Count;          // العدّاد والمجاميع للحية فقط
            TotalUnits = liveList.Sum(r => r.TotalUnits);
            TotalLoss = liveList.Sum(r => r.TotalAmount);
            // Counts merged rows, so a period that holds only deleted records still shows the grid
            // while the totals read zero.
            HasData = list.Count > 0;

            // Dropping a selection that is no longer shown also clears its detail items through
            // the SelectedOperation setter.
            if (_selectedOperation != null && !list.Contains(_selectedOperation))
                SelectedOperation = null;
        }

        /// <summary>
        /// تحميل عناصر العملية المختارة من قاعدة البيانات باستعلام واحد.
        /// </summary>
        private async Task LoadSelectedOperationItemsAsync()
        {
            // Cleared at once so the old record's items vanish while the new ones load, or stay
            // empty for null or deleted rows.
            SelectedOperationItems.Clear();
            if (_selectedOperation == null || _selectedOperation.IsDeleted) return;

            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IDamagedGoodsService>();
                var damage = await service.GetByIdWithItemsAsync(_selectedOperation.Id);
                if (damage == null) return;

                // جلب PackagingUnits الأكبر لكل منتج في استعلام واحد (بدلاً من N×requests)
                var productIds = damage.Items
                    .Where(i => i.PackagingUnits <= 1 && i.ProductId.HasValue)
                    .Select(i => i.ProductId!.Value)
                    .ToList();
                // Only items with PackagingUnits of 1 or less and a ProductId are sent, all in one
                // call, before AttachLargest works on the loaded items.
                var packs = await InventoryDialogsBox.LoadPacksAsync(productIds);
                InventoryDialogsBox.AttachLargest(damage.Items, packs);

                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // إعادة التحقق من أن العملية المختارة لم تتغير أثناء await
                    if (_selectedOperation?.Id != damage.Id) return;
                    // Cleared again on the UI thread, so if two loads for the same Id both finish,
                    // the later one replaces the items instead of appending to them.
                    SelectedOperationItems.Clear();
                    foreach (var item in damage.Items)
                        SelectedOperationItems.Add(item);
                });
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تحميل عناصر عملية التوالف: " + ex.Message, "خطأ");
            }
        }
    }
}
