/*
 * Lists stock transfers between branches for the current date range, with deleted transfers shown
 * among the live ones. Every load path takes the shared database lock and calls
 * LoadTransfersInternalAsync. That method fetches the live transfers, the deleted documents and
 * the change marks in parallel, caches them, and then runs ApplyFilters. ApplyFilters rebuilds the
 * visible list and the totals from those caches, and ShowRows then merges in the deleted rows it
 * has filtered. The _isDataLoaded and _isDirty flags decide whether a return to the tab reloads or
 * reuses the cache.
 */
using System.Windows.Input;
using pos_app.Shared.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Components;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Screens.Invoices.Models;

namespace pos_app.Screens.Invoices.TransfersTab;

/// <summary>
/// ViewModel لتبويب نقل البضاعة (بين الفروع).
/// </summary>
public class TransfersTabViewModel : BaseInvoicesViewModel
{
    private readonly IStockTransferService _transferService;

    private bool _isDataLoaded;
    private int? _employeeFilterId;

    private decimal _transfersTotal;
    private int _transfersCount;
    private decimal _outgoingTotal;
    // ===== التقرير =====
    protected override string ReportTitle => "تَقرير نَقل البضاعة";
    /// <summary>
    /// The weights add up to 1.00 (0.05+0.15+0.12+0.22+0.18+0.12+0.16), so each one reads as that
    /// column's share of the report width.
    /// </summary>
    protected override (string Header, double Width)[] ReportColumns => new[]
    {
        ("#", 0.05), ("الرقم", 0.15), ("النوع", 0.12), ("الفرع", 0.22),
        ("التاريخ", 0.18), ("المنتجات", 0.12), ("المبلغ", 0.16),
    };
    /// <summary>
    /// Builds the report from Transfers, the filtered live list, so deleted rows never appear in
    /// it. Rows are numbered from 1 in the order they are shown.
    /// </summary>
    protected override IList<string[]> BuildReportRows()
    {
        var rows = new List<string[]>();
        int i = 1;
        foreach (var t in Transfers)
            rows.Add(new[]
            {
                (i++).ToString(),
                t.TransferNumber ?? "",
                t.TransferType ?? "",
                t.BranchName ?? "",
                t.DateTime.ToString("yyyy-MM-dd HH:mm"),
                t.ProductCount.ToString(),
                t.TotalAmount.ToString("N2"),
            });
        return rows;
    }
    // =================== الكشف المالي ===================
    private List<TransferDisplayModel> _allTransfers = new();
    private decimal _incomingTotal;
    private decimal _netTotal;

    public System.Collections.ObjectModel.ObservableCollection<TransferDisplayModel> Transfers { get => _transfers; set => SetProperty(ref _transfers, value); }
    private System.Collections.ObjectModel.ObservableCollection<TransferDisplayModel> _transfers = new();
    public decimal TransfersTotal { get => _transfersTotal; set => SetProperty(ref _transfersTotal, value); }
    public int TransfersCount { get => _transfersCount; set => SetProperty(ref _transfersCount, value); }
    public decimal OutgoingTotal { get => _outgoingTotal; set { if (SetProperty(ref _outgoingTotal, value)) OnPropertyChanged(nameof(OutgoingTotalDisplay)); } }
    /// <summary>
    /// Gives the outgoing sum as a negative number for display, so an outgoing total of 500 shows
    /// as -500. The OutgoingTotal setter raises the change for this property because it has no
    /// setter of its own.
    /// </summary>
    public decimal OutgoingTotalDisplay => -_outgoingTotal;
    public decimal IncomingTotal { get => _incomingTotal; set => SetProperty(ref _incomingTotal, value); }
    public decimal NetTotal { get => _netTotal; set => SetProperty(ref _netTotal, value); }

    // =================== تصفية حسب النوع ===================
    public string SelectedTypeFilter
    {
        get => _selectedTypeFilter;
        set
        {
            // The three Is*Selected flags are derived from this field, so they are re-raised
            // together, and the list is refiltered in memory without touching the database.
            if (SetProperty(ref _selectedTypeFilter, value))
            {
                OnPropertyChanged(nameof(IsAllSelected));
                OnPropertyChanged(nameof(IsOutgoingSelected));
                OnPropertyChanged(nameof(IsIncomingSelected));
                ApplyFilters();
            }
        }
    }
    private string _selectedTypeFilter = "الكل";
    public bool IsAllSelected => _selectedTypeFilter == "الكل";
    public bool IsOutgoingSelected => _selectedTypeFilter == "خروج";
    public bool IsIncomingSelected => _selectedTypeFilter == "دخول";
    public ICommand FilterByTypeCommand { get; }

    public TransfersTabViewModel(
        IStockTransferService transferService,
        IServiceManagementService serviceManagementService,
        IUserService userService)
        : base(serviceManagementService, userService)
    {
        _transferService = transferService;

        pos_app.Shared.Events.TransferEvents.TransferCompleted += OnTransferCompleted;
        // A deleted document of any kind is handled like a finished transfer, which refreshes the
        // list or marks it dirty.
        pos_app.Shared.Events.DocumentEvents.DocumentDeleted += (s, _) => OnTransferCompleted(s, null!);

        // Only a string parameter changes the filter; any other parameter is ignored.
        FilterByTypeCommand = new RelayCommand(param => { if (param is string s) SelectedTypeFilter = s; });
    }

    public async Task EnsureDataLoadedAsync()
    {
        // لا نُفرّغ البيانات عند الخروج: عند العودة نعرض الكاش فوراً ثم نحدّث بالخلفية فقط إن كانت غير محدّثة
        if (_isDataLoaded && !_isDirty) return;
        // Both flags are set before the await, so a second call made while this load is still
        // running returns at once instead of starting another load.
        _isDataLoaded = true;
        _isDirty = false;
        await LoadInvoicesAsync();
    }

    public override void SuppressAutoLoad()
    {
        // Marks the cache as current without loading anything, so the next EnsureDataLoadedAsync
        // skips the load until MarkDirty is called.
        _isDataLoaded = true;
        _isDirty = false;
    }

    public void InvalidateDataCache()
    {
        _isDataLoaded = false;
        _allTransfers.Clear();
        // After the caches are emptied, the next EnsureDataLoadedAsync sees _isDataLoaded false
        // and reloads.
        _allDeleted = new List<TransferDisplayModel>();
        Transfers = new System.Collections.ObjectModel.ObservableCollection<TransferDisplayModel>();
        // Points the merged row list at the same empty collection so the grid does not keep
        // showing old rows.
        TransferRows = Transfers;
    }

    public override void SetEmployeeFilter(int? employeeId)
    {
        _employeeFilterId = employeeId;
        FilterInvoicesAsync();
    }

    public override void SetEmployeeFilterSilent(int? employeeId)
    {
        // Only stores the id; it takes effect on the next load, because GetFilterUserId reads it
        // there.
        _employeeFilterId = employeeId;
    }

    private int? GetFilterUserId()
    {
        // A non-admin user always sees only their own transfers, whatever employee filter is set;
        // only an admin's list follows _employeeFilterId.
        if (App.CurrentUser != null && App.CurrentUser.Role != "Admin")
            return App.CurrentUser.Id;
        return _employeeFilterId;
    }

    private async void OnTransferCompleted(object? sender, TransferCompletedEventArgs? e)
    {
        // حدث من صفحة أخرى والتبويب غير ظاهر: سجّل التغيير وأجّل تحميله للدخول القادم
        // خشية خلط بيانات نسختي الصفحتين الظاهرة والمخفية.
        if (!BaseInvoicesViewModel.IsInvoicesScreenVisible || !IsActiveTab)
        {
            MarkDirty();
            return;
        }
        BeginLoadingOverlay();
        // This path uses no cancellation token, so it waits for any running load to release the
        // lock and then reloads.
        await _dbLock.WaitAsync();
        try { await LoadTransfersInternalAsync(); }
        finally
        {
            _dbLock.Release();
            EndLoadingOverlayAfterRenderAsync();
        }
    }

    public override async Task LoadInvoicesAsync()
    {
        BeginLoadingOverlay();
        // The epoch is captured before waiting, so a cancelled load ends the overlay only through
        // EndLoadingOverlayIfCurrent with the epoch it started with.
        int epoch = LoadingEpoch; _isDirty = false;
        var token = ResetFilterCancellation();
        try { await _dbLock.WaitAsync(token); }
        catch (OperationCanceledException) { EndLoadingOverlayIfCurrent(epoch); return; }
        try
        {
            // Cancellation can arrive between getting the lock and starting the load. Returning
            // here still releases the lock in finally.
            if (token.IsCancellationRequested) return;
            await LoadTransfersInternalAsync(token);
        }
        finally
        {
            _dbLock.Release();
            if (!token.IsCancellationRequested) EndLoadingOverlayAfterRenderAsync();
            else EndLoadingOverlayIfCurrent(epoch);
        }
    }

    private async Task LoadTransfersInternalAsync(CancellationToken token = default)
    {
        try
        {
            int? filterUserId = GetFilterUserId();
            var from = FromDate; var to = ToDate;

            // الحركات الحيّة والمحذوفة بتزامن (تنفيذ DB متسلسل لكل جلسة)
            var transfersTask = OffUiAsync(_transferService, t =>
                t.GetTransferDisplayModelsAsync(filterUserId, from, to));
            var deletedTask = Shared.Services.DocumentDelete.DocumentDeleteGateway.DeletedInRangeAsync(from, to);
            var marksTask = LoadChangeMarksAsync(from, to);
            // The three queries run at the same time, and the results are used only after all of
            // them finish.
            await Task.WhenAll(transfersTask, deletedTask, marksTask);

            var all = transfersTask.Result;
            // Checked before any cache is assigned, so a cancelled load never replaces data that a
            // newer load may have set.
            if (token.IsCancellationRequested) return;
            _allTransfers = all;
            // Deleted rows get the same user restriction as live rows, so a non-admin sees only
            // their own deleted transfers.
            _allDeleted = DeletedInvoiceRows.Transfers(deletedTask.Result, filterUserId);
            // The set of live transfer numbers and the last flag (true only when no user filter
            // applies) are passed to Changes with the marks and the deleted documents.
            Changes.SetSources(marksTask.Result, deletedTask.Result, _allTransfers.Select(t => t.TransferNumber).ToHashSet(), !filterUserId.HasValue);
            ApplyFilters();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
                DialogHelper.SafeShow($"خطأ في تحميل نقل البضاعة: {ex.Message}", "خطأ",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    protected override void ApplyInMemoryFilters() { ApplyFilters(); }

    private void ApplyFilters()
    {
        // تطبيق الفلتر والبحث على الحركات الحيّة
        IEnumerable<TransferDisplayModel> filtered = _allTransfers;
        // The type filter compares with the same literals as the selection flags, so a
        // TransferType that matches neither drops out under either direction filter.
        if (_selectedTypeFilter == "خروج") filtered = filtered.Where(t => t.TransferType == "خروج");
        else if (_selectedTypeFilter == "دخول") filtered = filtered.Where(t => t.TransferType == "دخول");

        var q = SmartSearch.Parse(SearchText);
        if (!q.IsEmpty)
            filtered = filtered.Where(t => SmartSearch.Matches(q,
                new[] { t.TransferNumber },
                new[] { t.BranchName, t.Notes }));

        var live = filtered.OrderByDescending(t => t.DateTime).ToList();
        // Transfers must be set before ShowRows, which reuses this collection when there are no
        // deleted rows to merge.
        Transfers = new System.Collections.ObjectModel.ObservableCollection<TransferDisplayModel>(live);
        ShowRows(live, q);

        TransfersTotal = live.Sum(t => t.TotalAmount);
        TransfersCount = live.Count;

        // العملية على الكاش الحي (بدون السلة)
        IEnumerable<TransferDisplayModel> dataset = _allTransfers.AsEnumerable();
        if (!q.IsEmpty)
            dataset = dataset.Where(t => SmartSearch.Matches(q,
                new[] { t.TransferNumber }, new[] { t.BranchName, t.Notes }));
        var list = dataset.ToList();
        OutgoingTotal = list.Where(t => t.TransferType == "خروج").Sum(t => t.TotalAmount);
        IncomingTotal = list.Where(t => t.TransferType == "دخول").Sum(t => t.TotalAmount);
        // Example: outgoing 500 and incoming 200 give a NetTotal of 300, which is also copied to
        // TotalAmount.
        NetTotal = OutgoingTotal - IncomingTotal;

        TotalAmount = NetTotal;

        // ملخص النقل المالي — عمليتان: خروج ودخول. الخروج مبلغ صاف سالب.
        SummaryItems = new System.Collections.ObjectModel.ObservableCollection<SummaryItem>
        {
            new() { Label = "خروج", Amount = -OutgoingTotal, IsTotal = false, IsLast = false },
            new() { Label = "دخول", Amount = IncomingTotal, IsTotal = false, IsLast = false },
            new() { Label = "الصافي", Amount = NetTotal, IsTotal = true, IsLast = true },
        };
    }

    protected override async void FilterInvoicesAsync()
    {
        BeginLoadingOverlay();
        int epoch = LoadingEpoch;
        var token = ResetFilterCancellation();
        try { await _dbLock.WaitAsync(token); }
        catch (OperationCanceledException) { EndLoadingOverlayIfCurrent(epoch); return; }
        // The flags are updated inside the lock so that EnsureDataLoadedAsync does not reload
        // right after this explicit filter load.
        try { if (token.IsCancellationRequested) return; _isDataLoaded = true; _isDirty = false; await LoadTransfersInternalAsync(token); }
        catch (OperationCanceledException) { }
        finally
        {
            _dbLock.Release();
            if (!token.IsCancellationRequested) EndLoadingOverlayAfterRenderAsync();
            else EndLoadingOverlayIfCurrent(epoch);
        }
    }

    /// <summary>
    /// The span is taken from the filtered live rows only; an empty list gives no dates.
    /// </summary>
    protected override (DateTime? From, DateTime? To) ReportDataSpan() =>
        Transfers.Count == 0 ? (null, null) :
            (Transfers.Min(t => t.DateTime), Transfers.Max(t => t.DateTime));

    /// <summary>
    /// Transfers have no invoice view or print, so both overrides do nothing.
    /// </summary>
    protected override void ViewInvoice(InvoiceDisplayModel invoice) { /* لا تحويل */ }
    protected override void PrintInvoice(InvoiceDisplayModel invoice) { /* لا طباعة */ }

    // ===== دمج المحذوفات: التسلسل يميّز الحيّة من المحذوفة (ليست رقم فاتورة) =====
    private List<TransferDisplayModel> _allDeleted = new();
    private IReadOnlyList<TransferDisplayModel> _transferRows = Array.Empty<TransferDisplayModel>();

    protected override IReadOnlyCollection<string> ChangeKinds { get; } = new[] { "StockTransfer" };

    /// <summary>التسلسل المباشر الموازي للجدول (الحيّ والمحذوف).</summary>
    public IReadOnlyList<TransferDisplayModel> TransferRows
    {
        get => _transferRows;
        private set => SetProperty(ref _transferRows, value);
    }

    /// <summary>تطبيق الفلاتر على المحذوفات ودمجها مع الحيّة.</summary>
    private void ShowRows(List<TransferDisplayModel> live, SmartSearch.Query q)
    {
        IEnumerable<TransferDisplayModel> del = _allDeleted;
        if (_selectedTypeFilter == "خروج") del = del.Where(t => t.TransferType == "خروج");
        else if (_selectedTypeFilter == "دخول") del = del.Where(t => t.TransferType == "دخول");
        if (!q.IsEmpty)
            del = del.Where(t => SmartSearch.Matches(q,
                new[] { t.TransferNumber }, new[] { t.BranchName, t.Notes }));
        var delList = del.ToList();
        // When no deleted row passes the filters, the live collection is used as it stands.
        // Otherwise DeletedRows.Merge combines live and deleted rows, keyed by DateTime.
        IReadOnlyList<TransferDisplayModel> rows = delList.Count == 0
            ? Transfers
            : Shared.Services.DocumentDelete.DeletedRows.Merge(live, delList, t => t.DateTime);
        // Change marks are applied to the final rows before they are published, so the grid binds
        // to rows that are already marked.
        Changes.Apply(rows);
        TransferRows = rows;
    }

    protected override string ChangesLogTitle => "سجل التغييرات — نقل بضاعة";

    /// <summary>
    /// Only a live transfer yields a delete target; an already deleted row, or a row of another
    /// type, yields null.
    /// </summary>
    protected override Shared.Services.DocumentDelete.DeleteTarget? DeleteTargetOf(object row) =>
        row is TransferDisplayModel t && !t.IsDeleted
            ? new Shared.Services.DocumentDelete.DeleteTarget(
                Shared.Services.DocumentDelete.DeleteTargetKind.StockTransfer, t.Id)
            : null;
}
