/*
 * Defines what the phone door's host is given: PhoneStocktakeHostOptions carries a factory for
 * PhoneServiceLease objects, plus the data directory, the port lists and switches for tests. Each
 * lease pairs the audit service, and optionally the product service, with the object that owns
 * them. Disposing a lease disposes only that owner, not the services directly.
 */
using System.Net;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// What a disposable host lifetime owns: the service, plus optionally its products repository.
/// Disposing the lease disposes its owner.
/// </summary>
public sealed class PhoneServiceLease : IDisposable
{
    private readonly IDisposable _owner;

    public IInventoryAuditService Service { get; }
    public IProductService? Products { get; }

    public PhoneServiceLease(IInventoryAuditService service, IDisposable owner)
        : this(service, products: null, owner) { }

    public PhoneServiceLease(IInventoryAuditService service, IProductService? products, IDisposable owner)
    {
        Service = service;
        Products = products;
        _owner = owner;
    }

    public void Dispose()
    {
        // Exceptions from the owner's Dispose are swallowed, so releasing a lease never throws.
        try { _owner?.Dispose(); } catch { }
    }
}

/// <summary>Everything the host needs.</summary>
public sealed class PhoneStocktakeHostOptions
{
    /// <summary>Hands out a service lease for a request.</summary>
    public required Func<PhoneServiceLease> Lease { get; init; }
    /// <summary>
    /// Defaults to the per-user data directory, door ports 8365–8370 and HTTP ports 80 and 8371.
    /// Each options instance gets its own arrays because the rule properties build new ones on
    /// every read.
    /// </summary>
    public string DataDir { get; init; } = PhoneStocktakeStore.DefaultDataDir();
    public int[] Ports { get; init; } = PhoneStocktakeRules.PortCandidates;
    public int[] HttpPorts { get; init; } = PhoneStocktakeRules.HttpPortCandidates;

    /// <summary>Tests only: listen on loopback and skip the firewall / LAN-IP propagation entirely.</summary>
    public bool LoopbackOnly { get; init; }

    /// <summary>Tests only: serve the loopback door over plain HTTP.</summary>
    public bool PlainHttpLoopback { get; init; }

    /// <summary>Tests only: the name origin a probe is known to have come from.</summary>
    public string? DemoNameOrigin { get; init; }

    /// <summary>Tests only: whether a usable name is published.</summary>
    public bool PublicName { get; init; }

    /// <summary>Which laptop address to put into the join link, even when the OS lists another first.
    /// `null` keeps the default choice.</summary>
    public IPAddress? PreferredIp { get; init; }

    /// <summary>Tests only: the supervisor's choice. Production reaches it through the service.</summary>
    public bool ByPerson { get; init; }
}
