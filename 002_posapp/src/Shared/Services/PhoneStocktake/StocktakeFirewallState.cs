namespace pos_app.Shared.Services.PhoneStocktake
{
    /// <summary>
    /// The host's observed state of the Windows Firewall rule protecting the
    /// web server.
    /// </summary>
    public enum StocktakeFirewallState
    {
        /// <summary>The probe could not run.</summary>
        Unknown,

        /// <summary>The effective rule is enabled and allowing.</summary>
        Allowed,

        /// <summary>No rule covers the local port.</summary>
        Missing,

        /// <summary>A disabled rule or one that does not allow connections covers it.</summary>
        BlockedByRule,

        /// <summary>The broad block-all-incoming policy prevails over every rule.</summary>
        BlockAllInbound,
    }
}
