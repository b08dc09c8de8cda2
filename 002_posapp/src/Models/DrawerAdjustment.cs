/*
 * One manual correction of the cash drawer in DrawerAdjustments, caused by editing or deleting a
 * document.
 */
namespace pos_app.Models
{
    /// <summary>
    /// Each correction names the document that caused it by type, id, number and date rather than
    /// through a navigation property.
    /// </summary>
    public class DrawerAdjustment
    {
        /// <summary>
        /// There are three separate optional user references: UserId on the row itself,
        /// DocumentUserId for the document's own user, and PerformedByUserId with PerformedByName
        /// for whoever made the change.
        /// </summary>
        public int Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? UserId { get; set; }
        public DrawerLanding Landing { get; set; }
        public decimal Amount { get; set; }
        public string ChangeKind { get; set; } = string.Empty;
        public string DocumentType { get; set; } = string.Empty;
        public int DocumentId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; }
        public int? DocumentUserId { get; set; }
        /// <summary>
        /// SessionId is optional and may be left null.
        /// </summary>
        public int? SessionId { get; set; }
        public string? PartyName { get; set; }
        public string? Summary { get; set; }
        public int? PerformedByUserId { get; set; }
        public string? PerformedByName { get; set; }
    }
}
