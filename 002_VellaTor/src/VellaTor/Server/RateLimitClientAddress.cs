#nullable enable

using System.Collections.Concurrent;

using System.Diagnostics.CodeAnalysis;

using System.Net;

using System.Net.Sockets;

using Microsoft.AspNetCore.Http;

using VellaTor.Core.Diagnostics;

using Microsoft.Extensions.Primitives;

namespace VellaTor.Server;

/// <summary>
/// Resolves the network-partitioning identity for every rate limiter and
/// per-client fairness key.
///
/// WHY THIS IS ITS OWN PATH: behind the Cloudflare Tunnel, the socket peer
/// is cloudflared on the same host, so partitioning by the socket peer
/// alone would collapse every client into one partition.
///
/// TRUST MODEL:
/// <list type="bullet">
/// <item><description>Only two request headers are ever consulted —
/// <c>X-Forwarded-For</c>'s RIGHTMOST entry, naming the forwarding hop, and
/// <c>CF-Connecting-IP</c>, naming the client. No other header, no port, no
/// user agent, no session/device id.</description></item>
/// <item><description><c>X-Forwarded-For</c> is read only when the socket
/// peer is loopback or inside the trusted-proxy CIDR set
/// (<c>VELLATOR_TRUSTED_PROXY_CIDRS</c>); otherwise the socket peer itself
/// is the identity. <c>CF-Connecting-IP</c> is honored only when the
/// forwarding hop is inside the trusted set.</description></item>
/// <item><description>IPv6 partitions at /64, so rotating interface
/// identifiers cannot manufacture fresh partitions; loopback keeps its own
/// identity.</description></item>
/// <item><description><see cref="ResolveProxiedAddress(HttpContext)"/> keeps an
/// untrusted, non-loopback socket peer as its own identity.</description></item>
/// </list>
/// </summary>
internal static class RateLimitClientAddress
{
    /// <summary>
    /// Deployment input only: a comma-separated CIDR allowlist of the
    /// proxies permitted to forward client headers. Unset means no proxy is
    /// trusted beyond the local host.
    /// </summary>
    internal const string TrustedProxyEnvironmentVariable = "VELLATOR_TRUSTED_PROXY_CIDRS";

    /// <summary>
    /// Resolution against the process-configured trusted-proxy set.
    /// </summary>
    internal static string Resolve(HttpContext context) =>
        Resolve(context, ConfiguredTrustedProxies.Value);

    /// <summary>
    /// The identity to partition network-level throttles by. When no
    /// address can be resolved, the normalized unknown component is used.
    /// </summary>
    internal static string Resolve(
        HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        // Unlike ResolveAddress, the key is coarsened: 2001:db8:1:2:aaaa::1 becomes
        // 2001:db8:1:2::, while an IPv4 address stays whole.
        var address = ResolveAddress(context, trustedProxies);
        if (address is not null)
        {
            return Describe(address);
        }

        // Reached only when there is no socket peer.
        return ServerHelpers.NormalizeRateLimitComponent(null);
    }

    /// <summary>
    /// Resolution against the process-configured trusted-proxy set.
    /// </summary>
    internal static IPAddress? ResolveAddress(HttpContext context) =>
        ResolveAddress(context, ConfiguredTrustedProxies.Value);

    /// <summary>
    /// Request classification without its coarse rate-limit partition
    /// encoding: the edge-supplied origin when the forwarding hop is a proxy
    /// the deployment TRUSTS, else the hop itself. No address only when no
    /// peer is known.
    /// </summary>
    internal static IPAddress? ResolveAddress(
        HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var peer = ResolvePeer(context, trustedProxies);
        if (peer is null)
        {
            return null;
        }

        // CF-Connecting-IP counts only when the hop from ResolvePeer is in the trusted set.
        // Loopback alone is not enough, and with an empty set the header is never honored. Only
        // its first value is read.
        if (IsTrusted(peer, trustedProxies)
            && TryParseAddress(context.Request.Headers["CF-Connecting-IP"].FirstOrDefault(), out var reported))
        {
            return Canonicalize(reported);
        }

        // Also reached when CF-Connecting-IP is absent or unparseable.
        return Canonicalize(peer);
    }

    /// <summary>
    /// Resolution against the process-configured trusted-proxy set.
    /// </summary>
    internal static IPAddress? ResolveProxiedAddress(HttpContext context) =>
        ResolveProxiedAddress(context, ConfiguredTrustedProxies.Value);

    /// <summary>
    /// Coarse connection partition origin: a loopback or trusted proxy hop
    /// yields the resolved client address; any other peer yields itself.
    /// </summary>
    internal static IPAddress? ResolveProxiedAddress(
        HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var peer = context.Connection.RemoteIpAddress;
        if (peer is null)
        {
            return null;
        }

        // Canonicalizing first lets a v4-mapped 127.x peer count as loopback. IsTrusted
        // canonicalizes on its own.
        if (!IPAddress.IsLoopback(Canonicalize(peer)) && !IsTrusted(peer, trustedProxies))
        {
            return Canonicalize(peer);
        }

        return ResolveAddress(context, trustedProxies);
    }

    /// <summary>
    /// Whether this request came from a trusted proxy hop or the local host.
    /// </summary>
    internal static bool IsTransportTrusted(HttpContext context) =>
        IsTransportTrusted(context, ConfiguredTrustedProxies.Value);

    /// <summary>
    /// Whether this request arrived over loopback or through a trusted proxy (its
    /// direct hop) without inspecting edge headers.
    /// </summary>
    internal static bool IsTransportTrusted(
        HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var peer = context.Connection.RemoteIpAddress;
        // Looks only at the socket peer, so X-Forwarded-For can never make a request
        // transport-trusted.
        return peer is not null
            && (IPAddress.IsLoopback(Canonicalize(peer)) || IsTrusted(peer, trustedProxies));
    }

    /// <summary>
    /// Authenticity posture for the edge-asserted headers
    /// (<c>CF-Connecting-IP</c>, and <c>X-Forwarded-Proto</c>). With no
    /// trusted set configured they are accepted only from a loopback peer.
    /// </summary>
    internal static bool AreEdgeHeadersTrusted(HttpContext context) =>
        AreEdgeHeadersTrusted(context, ConfiguredTrustedProxies.Value);

    /// <summary>
    /// With a trusted set configured, a non-loopback socket peer must be
    /// inside it; a loopback peer must name a forwarding hop that is inside it.
    /// </summary>
    internal static bool AreEdgeHeadersTrusted(
        HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        // An empty set accepts edge headers from a loopback peer only. ResolveAddress, by contrast, never
        // honors CF-Connecting-IP with an empty set.
        if (trustedProxies.Count == 0)
        {
            return context.Connection.RemoteIpAddress is { } local
                && IPAddress.IsLoopback(Canonicalize(local));
        }

        var peer = context.Connection.RemoteIpAddress;
        if (peer is null)
        {
            return false;
        }

        if (IsTrusted(peer, trustedProxies))
        {
            return true;
        }

        // A same-host reverse proxy reaches us over loopback and forwards for the remote
        // client. If this process itself binds a routable address, an external caller
        // can spoof trusted proxy forwarding just as easily as loopback. Never trust
        // forwarding headers on such an untrusted non-loopback ingress.
        if (!IPAddress.IsLoopback(Canonicalize(peer)))
        {
            return false;
        }

        // Requests that arrive over loopback still must prove the connection is a
        // proxy/local process by resolving one effective forwarding hop as a trusted
        // peer. Otherwise edge headers remain unverified and public admission cannot
        // trust the resulting client identity.
        var forwarded = ResolvePeer(context, trustedProxies);
        // With no usable X-Forwarded-For, forwarded is the loopback socket peer itself. It passes
        // only if the set covers loopback.
        return forwarded is not null && IsTrusted(forwarded, trustedProxies);
    }

    private static IPAddress? ResolvePeer(HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var socketPeer = context.Connection.RemoteIpAddress;
        if (socketPeer is null
            || (!IPAddress.IsLoopback(Canonicalize(socketPeer)) && !IsTrusted(socketPeer, trustedProxies)))
        {
            return socketPeer;
        }

        var forwarded = context.Request.Headers["X-Forwarded-For"];
        // Walks header values from the last one. Blank values are skipped, and the first non-blank
        // one decides.
        for (var i = forwarded.Count - 1; i >= 0; i--)
        {
            var candidate = forwarded[i];
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var entries = candidate.Split(
                ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An unparseable rightmost entry ends the search and falls back to the socket peer;
            // earlier entries and values are never tried.
            if (entries.Length == 0 || !TryParseAddress(entries[^1], out var peer))
            {
                break;
            }

            return peer;
        }

        return socketPeer;
    }

    private static bool IsTrusted(IPAddress peer, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var candidate = Canonicalize(peer);
        foreach (var network in trustedProxies)
        {
            if (network.BaseAddress.AddressFamily == candidate.AddressFamily
                && network.Contains(candidate))
            {
                return true;
            }
        }

        return false;
    }

    internal static IReadOnlyList<IPNetwork> ParseTrustedProxies(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return Array.Empty<IPNetwork>();
        }

        var networks = new List<IPNetwork>();
        foreach (var entry in configured.Split(
                     ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IPNetwork.TryParse(entry, out var network))
            {
                networks.Add(network);
            }
            else
            {
                // A malformed entry means an operator INTENDED some proxy to be
                // trusted, so it is reported rather than dropped silently.
                Telemetry.CaptureNotice(
                    "Ignoring malformed VELLATOR_TRUSTED_PROXY_CIDRS entry — forwarded client "
                    + "addresses from it will not be trusted",
                    "ratelimit",
                    new[] { "ratelimit.trusted_proxy.malformed_cidr" });
            }
        }

        return networks;
    }

    private static bool TryParseAddress(string? value, out IPAddress address)
    {
        // Placeholder only; callers read address only when this returns true.
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // X-Forwarded-For entries may carry a bracketed IPv6 ("[::1]") or an
        // IPv4 port ("192.0.2.1:8080"); neither form is a partitionable IP as-is.
        var candidate = value.Trim();
        // "[2001:db8::1]:443" becomes 2001:db8::1, and anything after the bracket is dropped. A
        // missing ']' is rejected.
        if (candidate.StartsWith('['))
        {
            var bracket = candidate.IndexOf(']');
            if (bracket < 0)
            {
                return false;
            }

            candidate = candidate[1..bracket];
        }
        else if (candidate.AsSpan().Count(':') == 1)
        {
            candidate = candidate[..candidate.IndexOf(':')];
        }

        if (!IPAddress.TryParse(candidate, out var parsed))
        {
            return false;
        }

        address = parsed;
        return true;
    }

    private static string Describe(IPAddress address)
    {
        var canonical = Canonicalize(address);

        return ServerHelpers.NormalizeRateLimitComponent(
            PartitionPrefix(canonical).ToString());
    }

    /// <summary>
    /// IPv6 clients have 2^64 addresses. Treat the customer /64 as one
    /// throttle/backpressure tenant so interface-identifier churn cannot
    /// manufacture fresh budget while still leaving IPv4 addresses
    /// independent. IPv6 loopback keeps its distinct identity.
    /// </summary>
    private static IPAddress PartitionPrefix(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetworkV6
            || IPAddress.IsLoopback(address))
        {
            return address;
        }

        // Keeps the first 8 bytes, the /64 prefix, and zeroes the interface identifier. The new
        // address carries no scope id.
        var bytes = address.GetAddressBytes();
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes);
    }

    /// <summary>
    /// Family-canonical form: an IPv4-mapped-IPv6 peer (seen when a
    /// dual-stack listener accepts IPv4 over its v6 socket) is the same
    /// physical tenant as its plain IPv4 form, not a distinct partition.
    /// </summary>
    private static IPAddress Canonicalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// Parsed once per process on first use. Later changes to the variable have no effect, and
    /// malformed-entry notices are sent only once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<IPNetwork>> ConfiguredTrustedProxies =
        new(() => ParseTrustedProxies(
            Environment.GetEnvironmentVariable(TrustedProxyEnvironmentVariable)));
}
