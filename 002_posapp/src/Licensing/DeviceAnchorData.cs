using System;

namespace pos_app.Licensing
{
    /// <summary>
    /// In-memory copy of this device's anchor row.
    /// </summary>
    internal sealed class DeviceAnchorData
    {
        internal DateTime? FirstRunUtc { get; set; }

        internal DateTime? MaxSeenUtc { get; set; }

        internal string? TrialId { get; set; }

        internal DateTime? TrialExpiresUtc { get; set; }
    }
}
