/*
 * A damaged-goods write-off in DamagedGoods with its items.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    /// <summary>
    /// Header of one write-off. TotalAmount is a stored column of its own and is not derived from
    /// Items anywhere in this class.
    /// </summary>
    public class DamagedGoods
    {
        public int Id { get; set; }
        public string DamageNumber { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public DateTime DamageDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? Notes { get; set; }
        public int? UserId { get; set; }
        public virtual ICollection<DamagedGoodsItem> Items { get; set; } = new List<DamagedGoodsItem>();
        public virtual User? User { get; set; }


        /// <summary>
        /// ItemsCount and TotalQuantity count only the lines present in Items and are not saved.
        /// For example, lines of 2 boxes of 12 and 3 single pieces give ItemsCount 2 and
        /// TotalQuantity 2×12 + 3×1 = 27.
        /// </summary>
        [NotMapped]
        public int ItemsCount => Items?.Count ?? 0;

        /// <summary>Pieces written off over all lines.</summary>
        [NotMapped]
        public double TotalQuantity => Items?.Sum(i => i.DamagedUnits) ?? 0;
    }
}
