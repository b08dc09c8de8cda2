/*
 * One row of the encrypted product catalogue (table ProductCatalog); Name and the prices are the
 * decrypted values, not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models
{
    public class ProductCatalog
    {
        public int Id { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public string EncryptedName { get; set; } = string.Empty;
        public string EncryptedPurchasePrice { get; set; } = string.Empty;
        public string EncryptedSalePrice { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }


        /// <summary>Decrypted name; not stored.</summary>
        [NotMapped]
        public string Name { get; set; } = string.Empty;

        /// <summary>Decrypted purchase price; not stored.</summary>
        [NotMapped]
        public decimal PurchasePrice { get; set; }

        /// <summary>Decrypted sale price; not stored.</summary>
        [NotMapped]
        public decimal SalePrice { get; set; }
    }
}
