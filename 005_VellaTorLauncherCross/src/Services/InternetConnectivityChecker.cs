/*
 * Probes run concurrently under one shared deadline. The public overload wires in the operating
 * system's network flag and the real probes, while the internal overload takes them as delegates
 * so each can be replaced. HTTPS results are read as they finish, and the DNS answers, started at
 * the same time, are consulted only once every HTTPS probe has failed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Checks outbound Internet reachability outside the VellaTor relay boundary.
/// The endpoints below are unrelated to VellaTor and are probed with ordinary
/// outbound HTTPS. The first concurrent successful response proves the boundary
/// without requiring any inbound connection; failing that, a DNS answer tells
/// an unreachable Internet from no network at all.
/// </summary>
internal static class InternetConnectivityChecker
{
    private static readonly Uri[] ProbeUris =
    [
        new("https://connectivitycheck.gstatic.com/generate_204"),
        new("https://www.cloudflare.com/cdn-cgi/trace"),
        new("https://www.msftconnecttest.com/connecttest.txt")
    ];

    private static readonly string[] DnsProbeHosts =
    [
        "one.one.one.one",
        "dns.google",
        "www.microsoft.com"
    ];

    /// <summary>
    /// The whole-request timeout is turned off because each probe is bounded by the caller's
    /// deadline token; only connecting is capped, at three seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(3),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    public static Task<InternetConnectivityStatus> CheckAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
        => CheckAsync(timeout, NetworkInterface.GetIsNetworkAvailable, ProbeAsync, ProbeDnsAsync, cancellationToken);

    internal static async Task<InternetConnectivityStatus> CheckAsync(
        TimeSpan timeout,
        Func<bool> networkAvailable,
        Func<Uri, CancellationToken, Task<bool>> httpsProbe,
        Func<string, CancellationToken, Task<bool>> dnsProbe,
        CancellationToken cancellationToken = default)
    {
        // With no network interface up, no probe is started at all.
        if (!networkAvailable())
        {
            return InternetConnectivityStatus.Unavailable;
        }

        // One linked source serves every probe, so either the caller's token or the elapsed
        // timeout stops them together.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        var httpsProbes = ProbeUris
            .Select(uri => RunProbeAsync(ct => httpsProbe(uri, ct), timeoutSource.Token))
            .ToList();
        // DNS lookups start now rather than after HTTPS fails, so their answer is usually ready by
        // the time the fallback needs it.
        var dnsProbes = DnsProbeHosts
            .Select(host => RunProbeAsync(ct => dnsProbe(host, ct), timeoutSource.Token))
            .ToList();

        while (httpsProbes.Count > 0)
        {
            // Results are taken in completion order; a false result only drops that probe and the
            // loop waits for the next.
            var probe = await Task.WhenAny(httpsProbes);
            httpsProbes.Remove(probe);
            if (await probe)
            {
                // The remaining HTTPS and DNS probes are cancelled and never awaited.
                timeoutSource.Cancel();
                return InternetConnectivityStatus.Reachable;
            }
        }

        var dnsProbeResults = await Task.WhenAll(dnsProbes);
        var dnsAnswered = dnsProbeResults.Any(result => result);
        // Lookups cut off by the timeout simply count as no answer, but a cancellation by the
        // caller is thrown rather than reported as a status.
        cancellationToken.ThrowIfCancellationRequested();
        return dnsAnswered
            ? InternetConnectivityStatus.Unreachable
            : InternetConnectivityStatus.Unavailable;
    }

    private static async Task<bool> ProbeAsync(Uri uri, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri)
        {
            Version = System.Net.HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        using var response = await Client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Any HTTP status counts, since receiving response headers already proves the outbound
        // path works; a failed send throws instead.
        return true;
    }

    private static async Task<bool> ProbeDnsAsync(string host, CancellationToken cancellationToken)
        => (await Dns.GetHostAddressesAsync(host, cancellationToken)).Length > 0;

    private static async Task<bool> RunProbeAsync(
        Func<CancellationToken, Task<bool>> probe,
        CancellationToken cancellationToken)
    {
        try
        {
            return await probe(cancellationToken);
        }
        catch
        {
            // Every exception, cancellation included, becomes false, so the Task.WhenAny loop
            // never sees a faulted probe.
            return false;
        }
    }
}
