/*
 * Prefills a register session's expected amount, counted amount and notes. On save it checks the
 * counted amount and exposes the results as properties for the caller to read after ShowDialog
 * returns true.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using System;
using System.Windows;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class SessionEditDialog : BaseResponsiveDialog
    {
        [Obsolete("XAML self-test only")]
        public SessionEditDialog() => InitializeComponent();

        public SessionEditDialog(CashRegisterSession session)
        {
            InitializeComponent();

            ExpectedAmountText.Text = session.ExpectedAmount.ToString("N2");
            ActualAmountTextBox.Text = session.ActualAmount.ToString("N2");
            NotesTextBox.Text = session.Notes ?? "";
        }

        /// <summary>
        /// Both stay at their defaults, 0 and null, unless a save passes validation, so read them
        /// only after a true dialog result.
        /// </summary>
        public decimal ActualAmount { get; private set; }
        public string? Notes { get; private set; }
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate actual amount
            if (string.IsNullOrWhiteSpace(ActualAmountTextBox.Text))
            {
                DialogHelper.ShowWarning("الرجاء إدخال المبلغ الفعلي", "تحذير");
                ActualAmountTextBox.Focus();
                return;
            }

            // Zero is accepted and negatives are rejected. The prefill uses N2 format, so saving
            // an unchanged value relies on MoneyInput.TryParse reading that form.
            if (!MoneyInput.TryParse(ActualAmountTextBox.Text, out decimal actualAmount) || actualAmount < 0)
            {
                DialogHelper.ShowWarning("الرجاء إدخال مبلغ صحيح", "تحذير");
                ActualAmountTextBox.Focus();
                return;
            }

            ActualAmount = actualAmount;
            // Blank or whitespace-only notes are stored as null, and other notes lose leading and
            // trailing spaces.
            Notes = string.IsNullOrWhiteSpace(NotesTextBox.Text) ? null : NotesTextBox.Text.Trim();

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
