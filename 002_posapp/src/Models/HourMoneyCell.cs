/*
 * Money of one hour of one day: an amount and the cost that goes with it (sales and their cost,
 * or returns and their purchase value).
 */
namespace pos_app.Models
{
    public record HourMoneyCell(DateTime Day, int Hour, decimal Amount, decimal Cost);
}
