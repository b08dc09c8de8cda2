/*
 * A record of a deleted document (invoice, return, payment...) in DeletedDocuments; DeletionKey is
 * unique.
 */
namespace pos_app.Models
{
    /// <summary>
    /// Number, party, date, amount and payment details are copied here as plain columns next to
    /// SnapshotJson. No navigation property links this row to the party or to the user.
    /// </summary>
    public class DeletedDocument
    {
        /// <summary>
        /// PartyType, PartyId and PartyName are all optional.
        /// </summary>
        public int Id { get; set; }
        public string DocumentType { get; set; } = string.Empty;
        public int DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string? PartyType { get; set; }
        public int? PartyId { get; set; }
        public string? PartyName { get; set; }
        public DateTime DocumentDate { get; set; }
        public decimal TotalAmount { get; set; }
        public string? PaymentMethod { get; set; }
        public decimal BalanceDelta { get; set; }
        public string SnapshotJson { get; set; } = string.Empty;
        public string? PaymentReference { get; set; }
        /// <summary>
        /// DeletionKey is unique in the table, so the unique index refuses a second row with the
        /// same key.
        /// </summary>
        public string DeletionKey { get; set; } = string.Empty;
        public DateTime DeletedAt { get; set; }
        /// <summary>
        /// The deleter is kept both as an optional user id and as a name.
        /// </summary>
        public int? DeletedByUserId { get; set; }
        public string? DeletedByName { get; set; }
    }
}
