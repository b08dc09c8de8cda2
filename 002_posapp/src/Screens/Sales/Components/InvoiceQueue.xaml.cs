/*
 * Row of invoice tab cards with a New Invoice button. The card handlers turn each card's plain
 * events into queue events that carry the card's InvoiceViewModel. The button raises
 * NewInvoiceRequested with no data and leaves creating the invoice to the listener.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Sales.Components;

/// <summary>
/// Invoice queue component that displays multiple invoices (Tabs)
/// Handles multi-tab functionality with "New Invoice" and tab switching
/// </summary>
public partial class InvoiceQueue : UserControl
{
    public event EventHandler NewInvoiceRequested;
    public event EventHandler<InvoiceEventArgs> InvoiceSelected;
    public event EventHandler<InvoiceEventArgs> InvoiceDeleted;
    public event EventHandler<InvoiceEventArgs> LinkCustomerRequested;

    public InvoiceQueue()
    {
        InitializeComponent();
    }

    private void NewInvoiceButton_Click(object sender, RoutedEventArgs e)
    {
        NewInvoiceRequested?.Invoke(this, EventArgs.Empty);
    }

    private void InvoiceCard_InvoiceSelected(object sender, EventArgs e)
    {
        // The card comes from sender and its invoice from its DataContext; a card whose
        // DataContext is not an InvoiceViewModel raises nothing.
        if (sender is InvoiceCard card && card.DataContext is InvoiceViewModel invoice)
        {
            InvoiceSelected?.Invoke(this, new InvoiceEventArgs(invoice));
        }
    }

    private void InvoiceCard_InvoiceDeleted(object sender, EventArgs e)
    {
        if (sender is InvoiceCard card && card.DataContext is InvoiceViewModel invoice)
        {
            InvoiceDeleted?.Invoke(this, new InvoiceEventArgs(invoice));
        }
    }

    private void InvoiceCard_LinkCustomerRequested(object sender, EventArgs e)
    {
        if (sender is InvoiceCard card && card.DataContext is InvoiceViewModel invoice)
        {
            LinkCustomerRequested?.Invoke(this, new InvoiceEventArgs(invoice));
        }
    }
}

/// <summary>
/// Event args for invoice events
/// </summary>
public class InvoiceEventArgs : EventArgs
{
    /// <summary>
    /// Set only by the constructor; the handlers here always pass a non-null invoice, since the
    /// pattern match fails on null.
    /// </summary>
    public InvoiceViewModel Invoice { get; }

    public InvoiceEventArgs(InvoiceViewModel invoice)
    {
        Invoice = invoice;
    }
}
