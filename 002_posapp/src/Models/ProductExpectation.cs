/*
 * The expected daily sales of one product (table ProductExpectations, key ProductId).
 */
namespace pos_app.Models
{
    public class ProductExpectation
    {
        public int ProductId { get; set; }
        public decimal ExpectedDailySales { get; set; }
        public int Sources { get; set; }
        public DateTime ComputedAt { get; set; }
    }
}
