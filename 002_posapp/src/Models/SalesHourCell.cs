/*
 * Sales of one hour of one day: amount, invoice count and profit.
 */
namespace pos_app.Models
{
    public record SalesHourCell(DateTime Day, int Hour, decimal Amount, int Invoices, decimal Profit);
}
