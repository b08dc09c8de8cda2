/*
 * Finalizes a sale that is already saved: the credit part of a customer's sale becomes a ledger
 * row ("بيع آجل", linked by SaleId, numbered with the invoice number) and raises the customer's
 * balance. Changes are only tracked here; SalesService's next SaveChangesAsync writes them.
 */
using pos_app.Data;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public static class SaleFinalizationService
    {
        /// <summary>Tracks the customer ledger row and balance change for the sale's credit part.</summary>
        public static void Finalize(AppDbContext context, Sale sale, IEnumerable<SaleItem> items)
        {
            // A walk-in sale (no customer) has no ledger.
            if (sale.CustomerId is not int customerId || customerId <= 0) return;
            // The credit part: the split's credit amount, or the whole net total for a plain credit sale.
            var credit = sale.CreditAmount > 0 ? sale.CreditAmount
                : sale.PaymentMethod == "آجل" ? sale.TotalAmount - sale.DiscountAmount : 0m;
            if (credit <= 0) return;

            context.CustomerTransactions.Add(new CustomerTransaction
            {
                TransactionNumber = sale.InvoiceNumber,
                CustomerId = customerId,
                TransactionType = "بيع آجل",
                Amount = credit,
                PaymentMethod = sale.PaymentMethod,
                Notes = sale.Notes,
                ServiceId = sale.ServiceId,
                TransactionDate = sale.SaleDate,
                CreatedAt = sale.CreatedAt,
                SaleId = sale.Id,
                UserId = sale.UserId,
            });
            var customer = context.Customers.Find(customerId);
            if (customer != null) customer.Balance += credit;
        }
    }
}
