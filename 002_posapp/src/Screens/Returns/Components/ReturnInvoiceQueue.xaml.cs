/*
 * Shows the invoice cards in a horizontal strip under a new-invoice button and re-raises card
 * events at queue level. Each card handler takes the sending card's DataContext as a
 * ReturnInvoiceViewModel and wraps it in ReturnInvoiceEventArgs. A sender that is not a card, or a
 * card bound to anything else, raises nothing. NewInvoiceRequested carries no invoice.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Returns.Components
{
    /// <summary>
    /// مكون قائمة انتظار فواتير المرتجعات - مثل قائمة الكاشير
    /// </summary>
    public partial class ReturnInvoiceQueue : UserControl
    {
        public event EventHandler? NewInvoiceRequested;
        public event EventHandler<ReturnInvoiceEventArgs>? InvoiceSelected;
        public event EventHandler<ReturnInvoiceEventArgs>? InvoiceDeleted;
        public event EventHandler<ReturnInvoiceEventArgs>? LinkCustomerRequested;

        public ReturnInvoiceQueue()
        {
            InitializeComponent();
        }

        private void NewInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            NewInvoiceRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The card's own event carries no data, so the invoice's identity comes only from the
        /// DataContext that the items template gives each card.
        /// </summary>
        private void InvoiceCard_InvoiceSelected(object? sender, EventArgs e)
        {
            if (sender is ReturnInvoiceCard card)
            {
                var invoice = card.DataContext as ReturnInvoiceViewModel;
                if (invoice != null)
                {
                    InvoiceSelected?.Invoke(this, new ReturnInvoiceEventArgs(invoice));
                }
            }
        }

        private void InvoiceCard_InvoiceDeleted(object? sender, EventArgs e)
        {
            if (sender is ReturnInvoiceCard card)
            {
                var invoice = card.DataContext as ReturnInvoiceViewModel;
                if (invoice != null)
                {
                    InvoiceDeleted?.Invoke(this, new ReturnInvoiceEventArgs(invoice));
                }
            }
        }

        private void InvoiceCard_LinkCustomerRequested(object? sender, EventArgs e)
        {
            if (sender is ReturnInvoiceCard card)
            {
                var invoice = card.DataContext as ReturnInvoiceViewModel;
                if (invoice != null)
                {
                    LinkCustomerRequested?.Invoke(this, new ReturnInvoiceEventArgs(invoice));
                }
            }
        }
    }

    /// <summary>
    /// Carries the invoice the user acted on. The constructor does not check for null, although the
    /// queue's handlers only ever pass non-null invoices.
    /// </summary>
    public class ReturnInvoiceEventArgs : EventArgs
    {
        public ReturnInvoiceViewModel Invoice { get; }

        public ReturnInvoiceEventArgs(ReturnInvoiceViewModel invoice)
        {
            Invoice = invoice;
        }
    }
}
