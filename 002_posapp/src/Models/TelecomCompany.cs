/*
 * A telecom company whose prepaid cards are sold, in TelecomCompanies.
 */
namespace pos_app.Models
{
    public class TelecomCompany
    {
        public int Id { get; set; }
        public string NameAr { get; set; } = string.Empty;
        public string NameEn { get; set; } = string.Empty;
        /// <summary>
        /// Both colors default to #RRGGBB hex strings, so a new company has colors before any are
        /// chosen.
        /// </summary>
        public string PrimaryColor { get; set; } = "#22C55E";
        public string SecondaryColor { get; set; } = "#16A34A";
        public string IconText { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The three collections start as empty lists, so code can add to them on a new company
        /// without a null check.
        /// </summary>
        public virtual ICollection<CardDenomination> Denominations { get; set; } = new List<CardDenomination>();
        public virtual ICollection<CardBatch> Batches { get; set; } = new List<CardBatch>();
        public virtual ICollection<Card> Cards { get; set; } = new List<Card>();
    }
}
