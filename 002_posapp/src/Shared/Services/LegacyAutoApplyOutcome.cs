/*
 * Tallies applied, pending and failed items, plus pending IDs in a list that starts empty.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed class LegacyAutoApplyOutcome
    {
        public int Applied { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }

        public List<int> PendingItemIds { get; } = new();

        public bool ConnectionLost { get; set; }
    }
}
