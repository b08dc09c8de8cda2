/*
 * A product category in Categories, ordered by SortOrder.
 */
namespace pos_app.Models
{
    /// <summary>
    /// A product category record that groups products through its Products collection and takes its
    /// place in lists from SortOrder.
    /// </summary>
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new category never has a null collection.
        /// </summary>
        public virtual ICollection<Product> Products { get; set; } = new List<Product>();
    }
}
