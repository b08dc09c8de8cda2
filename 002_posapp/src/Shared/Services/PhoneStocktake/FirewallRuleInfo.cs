/*
 * Holds an immutable snapshot of one firewall rule's settings.
 */
namespace pos_app.Shared.Services.PhoneStocktake;

#region Models

/// <summary>
/// As a record, rules with identical field values compare equal.
/// </summary>
public sealed record FirewallRuleInfo(
    string Name,
    bool Inbound,
    bool Enabled,
    bool Allow,
    int Profiles,
    string LocalPorts,
    string ApplicationName);

#endregion
