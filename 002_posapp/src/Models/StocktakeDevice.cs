/*
 * A phone paired to an inventory audit in StocktakeDevices.
 */
namespace pos_app.Models
{
    /// <summary>
    /// A phone's pairing row for one audit; TokenHash and Name default to empty strings, so a new
    /// instance never carries null in them.
    /// </summary>
    public class StocktakeDevice
    {
        public int Id { get; set; }
        public int InventoryAuditId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string TokenHash { get; set; } = string.Empty;
        public string? DeviceLabel { get; set; }
        public string? UserAgent { get; set; }
        public string? IpAddress { get; set; }
        /// <summary>
        /// PairedAt is required, while LastSeenAt and RevokedAt are nullable, so a phone never seen
        /// again or never revoked keeps null there.
        /// </summary>
        public DateTime PairedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public int CountsSaved { get; set; }
        public bool IsRevoked { get; set; }
        public DateTime? RevokedAt { get; set; }
        public bool IsSupervisor { get; set; }
    }
}
