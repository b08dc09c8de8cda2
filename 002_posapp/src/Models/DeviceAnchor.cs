/*
 * The first-run and latest-seen clock of a device in DeviceAnchors (key DeviceKey), with its
 * trial.
 */
namespace pos_app.Models
{
    public class DeviceAnchor
    {
        public string DeviceKey { get; set; } = string.Empty;
        public DateTime FirstRunUtc { get; set; }
        public DateTime MaxSeenUtc { get; set; }
        public string? TrialId { get; set; }
        public DateTime? TrialExpiresUtc { get; set; }
    }
}
