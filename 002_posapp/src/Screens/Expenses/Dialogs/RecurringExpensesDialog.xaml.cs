/*
 * A dialog hosting a `RecurringExpensesViewModel` as its `DataContext`, whose `IsFormOpen` flag
 * switches the XAML between the list panel and the edit form. Each list row wraps a
 * `RecurringExpense` model and builds its schedule, paid status and next posting text from
 * `RecurringExpenseRule` helpers against the current clock. Escape backs out of the form before it
 * closes the window.
 */
using System;
using System.Windows;
using pos_app.Models;
using pos_app.Services;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Expenses.Dialogs
{
    /// <summary>سجل المصروفات المتكرّرة: مصروف بثمن محدّد يعاود تسجيل نفسه في الموعد.</summary>
    public partial class RecurringExpensesDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Created once per dialog and shared with the bindings through `DataContext`.
        /// </summary>
        public RecurringExpensesViewModel ViewModel { get; }

        public RecurringExpensesDialog()
        {
            InitializeComponent();
            ViewModel = new RecurringExpensesViewModel();
            DataContext = ViewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnEscapePressed()
        {
            // While the form is open, Escape returns to the list instead of closing the dialog.
            if (ViewModel.IsFormOpen) ViewModel.BackCommand.Execute(null);
            else base.OnEscapePressed();
        }
    }

    /// <summary>عنصر اختيار: قيمة ونص للعرض.</summary>
    public sealed record RecurringChoice(int Value, string Label);

    /// <summary>صف في قائمة المتكرّرات.</summary>
    public class RecurringExpenseRowViewModel : BaseViewModel
    {
        public RecurringExpense Model { get; }
        /// <summary>
        /// The row only reads `Model`; every text property is recomputed from it on each get.
        /// </summary>
        public RecurringExpenseRowViewModel(RecurringExpense model) => Model = model;

        public int Id => Model.Id;
        public string Name => Model.Name;
        public bool IsActive => Model.IsActive;
        public string AmountText => NumberHelper.FormatCurrency(Model.Amount, "د.ل");
        public string ScheduleText =>
            "كل شهر · " + RecurringExpenseRule.DayLabel(Model.DayOfMonth) + " · " + RecurringExpenseRule.HourLabel(Model.PostHour);

        /// <summary>الدفعة الجاهزة الآن ويمكن تسجيلها دون انتظار الموعد التلقائي.</summary>
        public DateTime PayMonth => RecurringExpenseRule.PayNowMonth(DateTime.Now, Model.LastPostedPeriod);

        /// <summary>مسجّل عن الشهر الحالي (مدفوع).</summary>
        public bool PaidThisMonth =>
            Model.LastPostedPeriod != null &&
            string.CompareOrdinal(Model.LastPostedPeriod, RecurringExpenseRule.Period(DateTime.Today)) >= 0;

        /// <summary>«دُفع» عند تسجيل الشهر الحالي؛ أو «دُفع حتى» شهرٍ لاحقٍ سُجّل مسبقاً.</summary>
        public string PaidText
        {
            get
            {
                // Requires `Period` strings whose ordinal order follows calendar order. An
                // unparsable period yields empty text, hiding the green line.
                if (!PaidThisMonth || !RecurringExpenseRule.TryParsePeriod(Model.LastPostedPeriod, out var p)) return string.Empty;
                // `MonthNames` is indexed from zero, so January is entry 0.
                var name = RecurringExpenseRule.MonthNames[p.Month - 1];
                // Example: a period for the current month reads as "paid"; a period for a later
                // month that was already posted reads as "paid up to" that month.
                return p.Month == DateTime.Today.Month && p.Year == DateTime.Today.Year
                    ? "دُفع " + name + " ✓"
                    : "دُفع حتى " + name + " ✓";
            }
        }

        public string NextText
        {
            get
            {
                // Inactive rows skip `NextDue` entirely and show the paused text.
                if (!Model.IsActive) return "موقوف — لا يُسجَّل تلقائياً";
                var next = RecurringExpenseRule.NextDue(Model, DateTime.Now, Model.LastPostedPeriod);
                // A due time at or before now means the period is due but not yet posted. Because
                // the time is read on each get, the text reflects the moment the binding last read
                // it.
                return next <= DateTime.Now ? "حان موعده — يُسجَّل تلقائياً خلال دقائق" : "التلقائي القادم: " + RecurringExpenseRule.DateLabel(next);
            }
        }
    }
}
