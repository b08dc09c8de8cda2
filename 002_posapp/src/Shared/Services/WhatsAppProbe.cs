/*
 * Plain data holders for one poll of the local WhatsApp bridge: a status reply, a pairing-QR
 * reply, and a probe that bundles the status with the other results of the same poll. No logic
 * runs here, and nullable members let an absent value stay apart from a real zero or false.
 */
#nullable enable

namespace pos_app.Shared.Services
{
    /// <summary>Status reported by the local WhatsApp bridge.</summary>
    public class WhatsAppStatus
    {
        public bool ok { get; set; }
        public string? state { get; set; }
        public string? phoneNumber { get; set; }
        /// <summary>
        /// Nullable, so a missing connection time stays distinct from zero, whereas uptime,
        /// reconnectAttempts and qrAvailable fall back to 0 or false when unset.
        /// </summary>
        public long? connectedAt { get; set; }
        public long uptime { get; set; }
        public int reconnectAttempts { get; set; }
        public string? lastDisconnectReason { get; set; }
        public bool qrAvailable { get; set; }
        public int? qrAgeSeconds { get; set; }
        public bool? hasSession { get; set; }
        public bool? relinkAdvised { get; set; }
    }

    /// <summary>The pairing QR served by the local WhatsApp bridge.</summary>
    public class WhatsAppQr
    {
        public bool ok { get; set; }
        public string? qr { get; set; }
        public string? text { get; set; }
        public int ageSeconds { get; set; }
    }

    /// <summary>Aggregate of a single WhatsApp bridge poll.</summary>
    public sealed class WhatsAppProbe
    {
        /// <summary>
        /// Init-only, so a probe is filled once when built and then passed around unchanged.
        /// </summary>
        public WhatsAppStatus? Status { get; init; }
        public WhatsAppSilence Silence { get; init; }
        public string? ServerIp { get; init; }
        public bool RepairPending { get; init; }
    }
}
