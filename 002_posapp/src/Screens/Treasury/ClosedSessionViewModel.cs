/*
 * Builds the read-only breakdown of one closed cashier shift from a ClosedSessionSummary. It has
 * fixed plus and minus rows for each movement group, optional rows for adjustments and for amounts
 * counted elsewhere, and the expected, counted and difference figures. Each movement row's command
 * loads that shift's records through the treasury service, covering the summary's After point up
 * to the session's PeriodEnd and capped at one page, then opens a matching details dialog. The
 * late-change rows open a change log built from the summary's Late rows and SessionEdits. Every
 * dialog goes through the static DetailsOverride hook when it is set, or opens modally over the
 * main window. Load failures end as an error message.
 */
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Dialogs.DocumentChanges;
using pos_app.Screens.Treasury.Dialogs;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Services.DocumentChanges;
using System.Windows;

namespace pos_app.Screens.Treasury;

/// <summary>A shift-line drill-down that belongs to the SHIFT: the sales / payments /
/// expenses / purchases inside it, not the current drawer state. Every detail dialog is
/// loaded for the window between the previous close and this shift's PeriodEnd.
/// </summary>
public sealed class ClosedSessionViewModel : BaseViewModel
{
    /// <summary>
    /// The shift summary that every figure, caption and query window below is read from. It is set
    /// once in the constructor.
    /// </summary>
    private readonly ClosedSessionSummary _closed;
    private readonly ITreasuryService _service;

    /// <summary>Tests capture the routed details window instead of showing a modal.</summary>
    internal static Action<Window>? DetailsOverride;

    /// <summary>
    /// showLines and showDifference are permission flags supplied by the caller. print is only
    /// wrapped in a command, so the printing itself stays with the caller.
    /// </summary>
    public ClosedSessionViewModel(ClosedSessionSummary closed, bool showLines,
                                  bool showDifference, ITreasuryService service,
                                  Action print)
    {
        _closed = closed;
        _service = service;
        ShowLines = showLines;
        ShowDifference = showDifference;

        PrintCommand = new RelayCommand(print);
        ShowLateChangesCommand = new RelayCommand(ShowLateChanges);

        var totals = closed.Summary;
        // List order is display order: the three plus groups come first, then the minus groups.
        var lines = new List<ShiftLine>
        {
            Line("مبيعات نقدية",        totals.TotalCashSales,        true,  Kind.CashSales),
            Line("سدادات الزبائن",      totals.TotalCustomerPayments, true,  Kind.CustomerPayments),
            Line("مرتجعات مشتريات",     totals.TotalCashPurchaseReturns, true, Kind.CashPurchaseReturns),
            Line("مرتجعات نقدية",       totals.TotalCashReturns,      false, Kind.CashReturns),
            Line("مصروفات نقدية",       totals.TotalExpenses,         false, Kind.Expenses),
            Line("مشتريات نقدية",       totals.TotalCashPurchases,    false, Kind.CashPurchases),
            Line("سدادات الموردين",     totals.TotalSupplierPayments, false, Kind.SupplierPayments),
            Line("ديون قديمة نقدية",    totals.TotalCashOldDebts,     false, Kind.CashOldDebts)
        };

        // Back-dated edits inside the shift get their own adjustment line that opens the
        // placed-moves log of this shift.
        if (totals.TotalDrawerAdjustments != 0)
        {
            // Only the magnitude is stored and the sign goes to isPlus. For example, an adjustment
            // total of -35.50 becomes a minus row showing 35.50.
            lines.Add(new ShiftLine("تعديلات قديمة",
                Math.Abs(totals.TotalDrawerAdjustments),
                totals.TotalDrawerAdjustments > 0,
                new RelayCommand(async () => await OpenShiftChangesAsync())));
        }

        // Amounts of this shift that were counted in another shift get their own line,
        // which opens the late-change log.
        if (closed.MovedElsewhere != 0)
        {
            // Same sign split as the adjustment row. This row reuses ShowLateChangesCommand, so it
            // opens nothing unless ShowLines is set and late rows exist.
            lines.Add(new ShiftLine("حُسب في وردية أخرى",
                Math.Abs(closed.MovedElsewhere),
                closed.MovedElsewhere > 0,
                ShowLateChangesCommand));
        }

        Lines = lines;
    }

    /// <summary>
    /// Each movement row gets its own command with its kind captured. OpenDetailsAsync catches its
    /// own errors, so the async lambda does not need to.
    /// </summary>
    private ShiftLine Line(string label, decimal amount, bool plus, Kind kind)
        => new(label, amount, plus,
               new RelayCommand(async () => await OpenDetailsAsync(kind)));

    private CashRegisterSession Session => _closed.Session;

    /// <summary>Falls back to the employee id, or to the system admin when the session
    /// has no user.</summary>
    public string UserName
        => Session.User?.Username
           ?? (Session.UserId is int id ? $"موظف {id}" : "مدير النظام");

    public string Title => $"وردية «{UserName}»";

    /// <summary>'من {previous close} إلى {PeriodEnd}', or from the start of the system when
    /// there is no earlier close.</summary>
    public string PeriodText =>
        "من " + (_closed.PreviousClose is { } previous
                    ? Stamp(previous)
                    : "بداية النظام")
        + " إلى " + Stamp(Session.PeriodEnd);

    /// <summary>
    /// Uses a 12-hour clock with ص before noon and م from 12:00 on. For example, 13:05 gives "01:05
    /// م" and 00:30 gives "12:30 ص".
    /// </summary>
    internal static string Stamp(DateTime d)
        => $"{d:yyyy/MM/dd} الساعة {d:hh:mm} {(d.Hour >= 12 ? "م" : "ص")}";
    public bool ShowLines { get; }
    public bool ShowDifference { get; }
    public decimal DrawerFloat => Session.DrawerFloat;

    /// <summary>One row per movement group; the + rows lead.</summary>
    public IReadOnlyList<ShiftLine> Lines { get; }

    /// <summary>
    /// ExpectedNow is the summary's current figure for the shift and ExpectedAtClose is the amount
    /// stored at close. LateChange holds the gap between them as given by the summary.
    /// </summary>
    public decimal ExpectedNow => _closed.ExpectedForShift;
    public decimal ExpectedAtClose => Session.ExpectedAmount;
    public decimal LateChange => _closed.ShiftChange;
    /// <summary>
    /// Rounding to two decimals keeps sub-cent residue from counting as a change. For example,
    /// 0.004 rounds to 0 and gives false.
    /// </summary>
    public bool HasLateChange => Math.Round(LateChange, 2) != 0;
    /// <summary>The big number's caption changes when changes exist: the stored close is
    /// already on the page as ExpectedAtClose.</summary>
    public string ExpectedCaption
        => HasLateChange ? "المتوقّع بحساب اليوم" : "المبلغ المتوقع";

    /// <summary>
    /// The custom format always writes a sign: 12.5 gives "+12.50" and -1234 gives "-1,234.00".
    /// Undocumented late amounts are rounded the same way before they pick the reason text.
    /// </summary>
    public string LateChangeText
        => $"المتوقّع وقت الإغلاق {ExpectedAtClose:N2} — تغيّر بعده "
         + LateChange.ToString("+#,0.00;-#,0.00")
         + " " + DrawerRules.LateReason(_closed.HasCorrection,
                                        Math.Round(_closed.UndocumentedLate, 2) != 0);

    /// <summary>The late rows are offered whenever any exist.</summary>
    public bool HasLateRows => _closed.LateCount > 0;
    public bool HasLateInfo => HasLateRows || HasLateChange;
    public string LateTitle => DrawerRules.LateTitle(_closed.LateCount);

    /// <summary>Needs both the lines permission and late rows.</summary>
    public bool CanOpenLateChanges => ShowLines && HasLateRows;

    public ICommand ShowLateChangesCommand { get; }

    /// <summary>
    /// With a correction, the stored difference is labelled as the difference at close, since the
    /// corrected one is shown beside it.
    /// </summary>
    public string DifferenceCaption => _closed.HasCorrection ? "الفرق عند الإغلاق" : "الفرق";
    public bool ShowCorrectedDifference => ShowDifference && _closed.HasCorrection;
    public decimal CorrectedDifference => _closed.CorrectedDifference;
    public string CorrectedDifferenceText => DrawerRules.DifferenceWords(CorrectedDifference);
    /// <summary>
    /// Rounded like HasLateChange, so -0.004 is not reported as a shortage.
    /// </summary>
    public bool IsCorrectedShortage => Math.Round(CorrectedDifference, 2) < 0;

    /// <summary>The late-change log dialog for one closed-shift summary. Internal so it can
    /// be built without opening a WPF window.</summary>
    internal static DocumentChangesDialog LateChangesDialog(ClosedSessionSummary closed)
    {
        // Repeats the UserName fallback because this static builder has no instance to call it on.
        string who = closed.Session.User?.Username
                     ?? (closed.Session.UserId is int id ? $"موظف {id}" : "مدير النظام");
        // Late drawer adjustments and the session's own edits share one card list.
        return new DocumentChangesDialog(
            $"سجل التغييرات — بعد إغلاق وردية «{who}»",
            closed.Late.Select(DrawerRules.ToCard)
                .Concat(closed.SessionEdits)
                .ToList());
    }

    private void ShowLateChanges()
    {
        // Also guards the command itself: with no late rows, or without the lines permission,
        // nothing opens.
        if (_closed.LateCount == 0 || !ShowLines)
        {
            return;
        }
        Show(LateChangesDialog(_closed));
    }

    /// <summary>The placed-moves log scoped to THIS shift: drawer changes up to PeriodEnd,
    /// keeping only the moves that landed as 'نقداً الآن'.</summary>
    private async Task OpenShiftChangesAsync()
    {
        try
        {
            // Fetches at most 500 changes up to PeriodEnd, then keeps only CashNow landings. The
            // filter runs after the fetch, so fewer than 500 cards may remain.
            var rows = (await TreasuryScreenViewModel.InScopeAsync(
                _service, s => s.GetSessionDrawerChangesAsync(Session.UserId,
                    Session.PeriodEnd, 500, _closed.After)))
                .Where(r => r.Landing == Models.DrawerLanding.CashNow).ToList();
            // With no CashNow rows the click does nothing and no empty dialog appears.
            if (rows.Count == 0)
            {
                return;
            }
            Show(new DocumentChangesDialog("سجل التغييرات — تعديلات قديمة",
                rows.Select(DrawerRules.ToCard).ToList()));
        }
        catch (Exception ex)
        {
            // The error is shown rather than rethrown, so a failed load ends as a message instead
            // of escaping the command.
            DialogHelper.ShowError("تعذّر تحميل التفاصيل: " + ex.Message, "خطأ");
        }
    }

    /// <summary>Shows the dialog owned by the main window, or hands it to the test hook.</summary>
    private static void Show(Window window)
    {
        // When the hook is set, it receives the window unshown and no owner is assigned.
        if (DetailsOverride != null)
        {
            DetailsOverride(window);
            return;
        }

        // Owner may be null when there is no application or main window. ShowDialog blocks until
        // the dialog closes.
        window.Owner = Application.Current?.MainWindow;
        window.ShowDialog();
    }
    public decimal ActualAmount => Session.ActualAmount;
    public decimal Difference => Session.Difference;
    public bool IsShortage => Difference < 0;

    /// <summary>
    /// Positive values are a surplus and negative values a shortage shown without sign. For
    /// example, 25 gives "فائض 25.00" and -7.5 gives "عجز 7.50".
    /// </summary>
    public string DifferenceText
        => Difference == 0 ? "مطابق"
           : Difference > 0 ? $"فائض {Difference:N2}"
           : $"عجز {Math.Abs(Difference):N2}";

    public string Notes => Session.Notes ?? string.Empty;
    /// <summary>
    /// Whitespace-only notes count as no notes, although Notes still returns them.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Session.Notes);

    public ICommand PrintCommand { get; }

    /// <summary>Opens one dialog per shift line.</summary>
    private async Task OpenDetailsAsync(Kind kind)
    {
        try
        {
            // A null result means the shift has no records of this kind, so clicking the row does
            // nothing.
            var window = await PrepareDetailsAsync(kind);
            if (window == null)
            {
                return; // nothing in the shift
            }
            // The shift heading is applied before the hook check, so both test captures and real
            // dialogs carry it.
            Dialogs.TreasuryDetailsHeading.ForShift(window, UserName);
            if (DetailsOverride != null)
            {
                DetailsOverride(window);
                return;
            }
            window.Owner = Application.Current?.MainWindow;
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            DialogHelper.ShowError("تعذّر تحميل التفاصيل: " + ex.Message, "خطأ");
        }
    }

    /// <summary>Test hook — the routed shift-line window without opening it.</summary>
    internal Task<Window?> PrepareDetailsAsync(int kind)
        => PrepareDetailsAsync((Kind)kind);

    /// <summary>
    /// The user, window start and end are copied into locals so each loader lambda captures fixed
    /// values. Any kind not matched, including an out-of-range int from the internal overload,
    /// falls to the CashOldDebts arm.
    /// </summary>
    private Task<Window?> PrepareDetailsAsync(Kind kind)
    {
        int? uid = Session.UserId;
        var after = _closed.After;
        var upTo = Session.PeriodEnd;
        var s = _closed.Summary;
        return kind switch
        {
            Kind.CashSales => Prepare(
                (svc, take) => svc.GetSessionCashSalesAsync(uid, upTo, take, after),
                s.TotalCashSales, l => new CashSalesDialog(l)),
            Kind.CustomerPayments => Prepare(
                (svc, take) => svc.GetSessionCustomerPaymentsAsync(uid, upTo, take, after),
                s.TotalCustomerPayments, l => new CustomerPaymentsDialog(l)),
            Kind.CashPurchaseReturns => Prepare(
                (svc, take) => svc.GetSessionCashPurchaseReturnsAsync(uid, upTo, take, after),
                s.TotalCashPurchaseReturns, l => new CashPurchaseReturnsDialog(l)),
            Kind.CashReturns => Prepare(
                (svc, take) => svc.GetSessionCashReturnsAsync(uid, upTo, take, after),
                s.TotalCashReturns, l => new CashReturnsDialog(l)),
            Kind.Expenses => Prepare(
                (svc, take) => svc.GetSessionExpensesAsync(uid, upTo, take, after),
                s.TotalExpenses, l => new ExpensesDialog(l)),
            Kind.CashPurchases => Prepare(
                (svc, take) => svc.GetSessionCashPurchasesAsync(uid, upTo, take, after),
                s.TotalCashPurchases, l => new CashPurchasesDialog(l)),
            Kind.SupplierPayments => Prepare(
                (svc, take) => svc.GetSessionSupplierPaymentsAsync(uid, upTo, take, after),
                s.TotalSupplierPayments, l => new SupplierPaymentsDialog(l)),
            _ => Prepare(
                (svc, take) => svc.GetSessionCashOldDebtsAsync(uid, upTo, take, after),
                s.TotalCashOldDebts, l => new CashOldDebtsDialog(l))
        };
    }

    /// <summary>Loads one page plus one row (TreasuryScreenViewModel.DetailsPageSizeForTest,
    /// 500 by default) and creates the dialog for THIS shift only. When the page was cut
    /// short, the dialog is told the shift line's total and the number of rows shown.</summary>
    private async Task<Window?> Prepare<T>(
        Func<ITreasuryService, int, Task<List<T>>> load,
        decimal lineTotal,
        Func<System.Collections.ObjectModel.ObservableCollection<T>, Window> create)
    {
        // One extra row is requested to detect overflow. With a page of 500, the load asks for
        // 501; if 501 come back, the list is trimmed to 500 and marked truncated.
        var page = TreasuryScreenViewModel.DetailsPageSizeForTest ?? 500;
        var rows = await TreasuryScreenViewModel.InScopeAsync(_service, s => load(s, page + 1));
        bool truncated = rows.Count > page;
        if (truncated)
        {
            rows.RemoveRange(page, rows.Count - page);
        }
        // Emptiness is checked after trimming, and an empty result opens no dialog.
        if (rows.Count == 0)
        {
            return null;
        }
        var window = create(new System.Collections.ObjectModel.ObservableCollection<T>(rows));
        // Only dialogs that implement ITreasuryDetailsDialog are told the line total and the shown
        // count. Other dialogs show the trimmed rows without that note.
        if (truncated && window is ITreasuryDetailsDialog dialog)
        {
            dialog.ShowShiftTotal(lineTotal, rows.Count);
        }
        return window;
    }

    /// <summary>
    /// The internal int overload casts to these members by position, so reordering them changes
    /// which dialog a given int opens.
    /// </summary>
    private enum Kind
    {
        CashSales,
        CustomerPayments,
        CashPurchaseReturns,
        CashReturns,
        Expenses,
        CashPurchases,
        SupplierPayments,
        CashOldDebts
    }
}
