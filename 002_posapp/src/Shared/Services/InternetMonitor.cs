/*
 * Tells the app whether this PC can reach the internet, and when that changes. The first check
 * runs when Instance is first read, then every 30 seconds and whenever Windows reports a network
 * change. A check counts as online when a network is up and the maker's cloud address
 * (ConfigurationService.CloudAddress) answers an HTTP request within five seconds, whatever the
 * status code. StatusChanged fires only on a change, from a thread-pool thread.
 */
using System.Net.Http;
using System.Net.NetworkInformation;

namespace pos_app.Shared.Services;

public sealed class InternetMonitor
{
    private static readonly Lazy<InternetMonitor> _instance = new(() => new InternetMonitor());
    public static InternetMonitor Instance => _instance.Value;

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly Timer _timer;
    private int _checking;
    private volatile bool _online;

    /// <summary>The last check's answer; until the first check ends, whether a network is up.</summary>
    public bool IsOnline => _online;

    /// <summary>Raised with the new state each time it changes.</summary>
    public event EventHandler<bool>? StatusChanged;

    private InternetMonitor()
    {
        try { _online = NetworkInterface.GetIsNetworkAvailable(); } catch { _online = true; }
        try { NetworkChange.NetworkAvailabilityChanged += (_, _) => _ = CheckNowAsync(); } catch { }
        _timer = new Timer(_ => _ = CheckNowAsync(), null, TimeSpan.Zero, Interval);
    }

    /// <summary>Runs one check (skipped while another is running) and returns the state.</summary>
    public async Task<bool> CheckNowAsync()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return _online;
        try
        {
            bool now = await ProbeAsync().ConfigureAwait(false);
            if (now != _online)
            {
                _online = now;
                try { StatusChanged?.Invoke(this, now); } catch { }
            }
            return now;
        }
        finally { Volatile.Write(ref _checking, 0); }
    }

    private static async Task<bool> ProbeAsync()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable()) return false;
            using var req = new HttpRequestMessage(HttpMethod.Head, pos_app.Services.ConfigurationService.CloudAddress());
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }
}
