/*
 * Holds the results of a sale and a cash-drawer shift, and compares a closed shift's recorded
 * expected cash with what its entries add up to now. SessionSummary sums the cash in and out of
 * the drawer into an expected amount. ClosedSessionSummary sets that recount against the closed
 * session, splits the gap into late adjustment records and later document edits, and separates
 * entries meant only as corrections from those that landed as cash in another shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentChanges;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// One prepaid card sold in a sale, carried back to the caller in SaleResult.SoldCards.
    /// </summary>
    public class SoldCardInfo
    {
        public long CardId { get; set; }
        public decimal Value { get; set; }
        public decimal SalePrice { get; set; }
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyCode { get; set; } = string.Empty;
        public string PIN { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of a sale: Sale and SoldCards are filled on success, and Message carries the text
    /// shown to the user.
    /// </summary>
    public class SaleResult
    {
        public bool Success { get; set; }
        public Sale Sale { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<SoldCardInfo> SoldCards { get; set; } = new List<SoldCardInfo>();
    }

    /// <summary>
    /// Cash totals for one shift. ExpectedAmount adds cash in and subtracts cash out: a float of
    /// 100, cash sales of 500, expenses of 50 and adjustments of −10 give 540.
    /// </summary>
    public class SessionSummary
    {
        public decimal TotalCashSales { get; set; }
        public decimal TotalCashReturns { get; set; }
        public decimal TotalCustomerPayments { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalCashPurchases { get; set; }
        public decimal TotalCashPurchaseReturns { get; set; }
        public decimal TotalCashOldDebts { get; set; }
        public decimal TotalSupplierPayments { get; set; }
        public decimal TotalDrawerAdjustments { get; set; }
        /// <summary>
        /// Cash left in the drawer at the start; it is part of ExpectedAmount like any other cash
        /// in.
        /// </summary>
        public decimal DrawerFloat { get; set; }

        /// <summary>What the drawer should hold: the float plus cash in, minus cash out, plus adjustments.</summary>
        public decimal ExpectedAmount =>
            DrawerFloat + TotalCashSales + TotalCustomerPayments + TotalCashPurchaseReturns
            - TotalCashReturns - TotalExpenses - TotalCashPurchases - TotalCashOldDebts - TotalSupplierPayments
            + TotalDrawerAdjustments;

        public DateTime PeriodStart { get; set; }
    }

    /// <summary>
    /// A closed shift, its summary as counted now, and the entries made after it closed.
    ///
    /// <para>
    /// A close taken flat when there is nothing to report still sets the start of the next shift,
    /// so a later voucher or sale on that occasion is counted with this one. That is right: the
    /// money belongs to the shift that receives it. It is also why this shift cannot be compared to
    /// expected on its own. The figures here make the gap visible instead of leaving it as a single
    /// difference that changes for no reason anyone can see.
    /// </para>
    /// </summary>
    public sealed record ClosedSessionSummary(
        CashRegisterSession Session,
        DateTime? PreviousClose,
        SessionSummary Summary)
    {
        /// <summary>
        /// Today's recount minus the amount recorded at close: a recount of 1,200 against 1,150
        /// recorded gives 50 that arrived after the shift closed.
        /// </summary>
        public decimal LateChange => Summary.ExpectedAmount - Session.ExpectedAmount;

        /// <summary>
        /// Adjustment records entered after the close; empty unless the caller sets it.
        /// </summary>
        public IReadOnlyList<DrawerAdjustment> Late { get; init; } = Array.Empty<DrawerAdjustment>();

        /// <summary>
        /// Edits made while the shift was already closed.
        ///
        /// <para>
        /// An adjustment record is always entered later, but a person may also fix a document
        /// itself afterwards, with no record at all. Both change what the shift received.
        /// They are reported from the trail the service keeps itself, so the number adds up
        /// without any action from whoever entered the document.
        /// </para>
        /// </summary>
        public IReadOnlyList<DocumentChange> SessionEdits { get; init; } = Array.Empty<DocumentChange>();

        /// <summary>
        /// Counts entries, not money, so records and document edits each add one whatever their
        /// amounts.
        /// </summary>
        public int LateCount => Late.Count + SessionEdits.Count;

        /// <summary>
        /// Sums every late record, whatever its landing.
        /// </summary>
        public decimal DocumentedLate => Late.Sum(a => a.Amount);

        /// <summary>
        /// The part of LateChange not explained by records: 50 changed with 30 recorded leaves 20
        /// from document edits made without a record.
        /// </summary>
        public decimal UndocumentedLate => LateChange - DocumentedLate;

        /// <summary>
        /// Entries made so far that go only to the session receiving the correction.
        /// </summary>
        public decimal CorrectionTotal => Late
            .Where(a => a.Landing == DrawerLanding.CorrectionOnly)
            .Sum(a => a.Amount);

        /// <summary>
        /// True whenever a correction-only record exists, even if those amounts sum to zero and
        /// CorrectionTotal is 0.
        /// </summary>
        public bool HasCorrection => Late.Any(a => a.Landing == DrawerLanding.CorrectionOnly);

        /// <summary>
        /// The late entries that landed as cash now, with their sign reversed. Zero when there are none.
        /// </summary>
        public decimal MovedElsewhere => -Late
            .Where(a => a.Landing == DrawerLanding.CashNow)
            .Sum(a => a.Amount);

        /// <summary>What the shift should have held on its own, counting the entries moved away.</summary>
        public decimal ExpectedForShift => Summary.ExpectedAmount + MovedElsewhere;

        /// <summary>
        /// Like LateChange, but counting the late cash-now entries as still in this shift: with
        /// none, it equals LateChange.
        /// </summary>
        public decimal ShiftChange => ExpectedForShift - Session.ExpectedAmount;

        /// <summary>
        /// The difference this shift would report with today's entries and any corrections.
        ///
        /// <para>
        /// A correction lands in this total but satisfies nothing: the drawer is just as short or
        /// long as it was when the shift closed. No adjustments means this equals the recorded
        /// difference, so older shifts are unchanged.
        /// </para>
        /// </summary>
        public decimal CorrectedDifference => Session.Difference - CorrectionTotal;

        /// <summary>The start of the period shown: the previous close, or the earliest date when there is none.</summary>
        public DateTime After => PreviousClose ?? DateTime.MinValue;
    }
}
