/*
 * Holds the before-and-after data for one expense edit. ExpenseState.Of copies the edited fields
 * from an Expense; a null Description becomes an empty string and a null PaymentMethod becomes the
 * cash default. ExpenseEditRecord pairs two such snapshots with a list of change texts and the
 * affected areas.
 */
using System;
using System.Collections.Generic;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    /// <summary>حالة المصروف قبل/بعد التعديل — لقطة مقروءة بحالة مستقرة.</summary>
    public sealed class ExpenseState
    {
        public decimal Amount { get; set; }
        public string Description { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = "نقدي";
        public DateTime ExpenseDate { get; set; }
        public decimal CashAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public int? ServiceId { get; set; }
        public string? ServiceName { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// The service name comes from the caller rather than from the Expense, so the caller
        /// decides which name the snapshot records; a null name stays null.
        /// </summary>
        public static ExpenseState Of(Expense e, string? serviceName)
            => new ExpenseState
            {
                Amount = e.Amount,
                Description = e.Description ?? string.Empty,
                ExpenseDate = e.ExpenseDate,
                PaymentMethod = e.PaymentMethod ?? "نقدي",
                CashAmount = e.CashAmount,
                ServiceAmount = e.ServiceAmount,
                ServiceId = e.ServiceId,
                ServiceName = serviceName,
                UserId = e.UserId,
            };
    }

    /// <summary>
    /// سجل تدقيق تعديل المصروف: الحالة قبل التعديل وبعده، والتغييرات،
    /// والمناطق المتأثرة. العلم PaymentOnly يصف تعديلاً يمسّ الدفعة وحدها.
    /// </summary>
    public sealed class ExpenseEditRecord
    {
        /// <summary>
        /// Kind, Schema and Action start at fixed values, so each new record carries them without
        /// the caller setting them.
        /// </summary>
        public bool PaymentOnly { get; set; }
        public string Kind { get; set; } = "ExpenseEdit";
        public int Schema { get; set; } = 1;
        public string Action { get; set; } = "تعديل";
        public string Number { get; set; } = string.Empty;
        public List<string> Changes { get; set; } = new List<string>();
        public List<DocumentEdit.AreaEffect> Areas { get; set; } = new List<DocumentEdit.AreaEffect>();
        /// <summary>
        /// Old and New start as empty snapshots rather than null, so their fields can be read
        /// before assignment. Until then their PaymentMethod holds the cash default.
        /// </summary>
        public ExpenseState Old { get; set; } = new ExpenseState();
        public ExpenseState New { get; set; } = new ExpenseState();
    }
}
