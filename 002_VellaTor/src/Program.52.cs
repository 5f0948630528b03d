using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Server;
using Npgsql;
using Microsoft.Extensions.Primitives;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Storage;

internal partial class Program
{
}
internal sealed record GhostMergeOutcome(bool Merged, IReadOnlyList<RetiredFolderMapping> RetiredFolders)
{
    /// <summary>
    /// A shared instance with an empty mapping list, so callers can compare or return it without
    /// allocating.
    /// </summary>
    public static readonly GhostMergeOutcome NotMerged = new(false, Array.Empty<RetiredFolderMapping>());
}
internal sealed class DeviceOwnershipChangedException : Exception
{
    public DeviceOwnershipChangedException()
        : base("Device ownership changed before the identity mutation committed.")
    {
    }
}
internal sealed record DeviceJoinCancelRequest(string DeviceId, string PollToken);
internal static class DeviceJoinDenyIntent
{
    internal const string CodeMismatchReason = "code_mismatch";
    private const int MaxBodyBytes = 1024;

    // A malformed, oversized or missing body counts as a generic deny.
    internal static async Task<bool> IsCodeMismatchAsync(HttpRequest request)
    {
        try
        {
            var body = await JsonRequestReader.ReadJsonAsync<Body>(request, MaxBodyBytes);
            // The reason must match exactly, with ordinal and case-sensitive comparison. Any other
            // or missing reason is a generic deny.
            return string.Equals(body.Reason, CodeMismatchReason, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Every failure from reading or parsing the body maps to false, so a deny is never
            // rejected for a bad body.
            return false;
        }
    }

    private sealed record Body(string Reason);
}
internal sealed record DeviceRevokeOutcome(string Status, string? KeyScope)
{
    public const string DeviceScope = "device";
    public const string AccountScope = "account";

    public static DeviceRevokeOutcome Revoked(string keyScope) => new("revoked", keyScope);
    /// <summary>
    /// Escalation reports the same "revoked" status as a plain revoke. Only the scope string tells
    /// them apart.
    /// </summary>
    public static DeviceRevokeOutcome Escalated() => new("revoked", "account-escalated");
    public static DeviceRevokeOutcome AlreadyRevoked(string keyScope) => new("already_revoked", keyScope);
    public static readonly DeviceRevokeOutcome NotFound = new("not_found", null);
    /// <summary>
    /// Found is false only for the not_found status. Escalated and already_revoked both count as
    /// found.
    /// </summary>
    public bool Found => !string.Equals(Status, NotFound.Status, StringComparison.Ordinal);
}
internal sealed class FolderMemberActorNotOwnerException : Exception
{
    public FolderMemberActorNotOwnerException()
    {
    }
}
internal static class RateLimitClientAddress
{
    // Comma-separated proxy addresses or CIDRs whose CF-Connecting-IP
    // header may rewrite the rate-limit identity.
    internal const string TrustedProxyEnvironmentVariable = "VELLATOR_TRUSTED_PROXY_CIDRS";

    internal static string Resolve(HttpContext context)
        => Resolve(context, ConfiguredTrustedProxies.Value);

    internal static string Resolve(HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var address = ResolveAddress(context, trustedProxies);
        // With no socket peer, all such requests share the normalized null component as one
        // rate-limit identity.
        return address is null
            ? ServerHelpers.NormalizeRateLimitComponent(null)
            : Describe(address);
    }

    internal static IPAddress? ResolveAddress(HttpContext context)
        => ResolveAddress(context, ConfiguredTrustedProxies.Value);

    internal static IPAddress? ResolveAddress(HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        // The peer may already be an X-Forwarded-For hop. Whether CF-Connecting-IP is honored then
        // depends on that hop being trusted, not on the socket peer.
        var peer = ResolvePeer(context, trustedProxies);
        if (peer is null)
        {
            return null;
        }

        // CF-Connecting-IP is honored only when the peer is a trusted proxy.
        if (IsTrusted(peer, trustedProxies)
            && TryParseAddress(context.Request.Headers["CF-Connecting-IP"].FirstOrDefault(), out var cfAddress))
        {
            return Canonicalize(cfAddress);
        }

        return Canonicalize(peer);
    }

    internal static IPAddress? ResolveProxiedAddress(HttpContext context)
        => ResolveProxiedAddress(context, ConfiguredTrustedProxies.Value);

    internal static IPAddress? ResolveProxiedAddress(HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var directPeer = context.Connection.RemoteIpAddress;
        if (directPeer is null)
        {
            return null;
        }

        // A loopback or trusted socket peer is a forwarder; resolve the
        // client it forwards. Any other socket peer is the client itself.
        var canonical = Canonicalize(directPeer);
        if (IPAddress.IsLoopback(canonical) || IsTrusted(directPeer, trustedProxies))
        {
            return ResolveAddress(context, trustedProxies);
        }

        return Canonicalize(directPeer);
    }

    // The last hop of the last non-blank X-Forwarded-For value when the
    // socket peer is a loopback or trusted forwarder, else the socket peer.
    private static IPAddress? ResolvePeer(HttpContext context, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var socketPeer = context.Connection.RemoteIpAddress;
        if (socketPeer is null
            || !(IPAddress.IsLoopback(Canonicalize(socketPeer)) || IsTrusted(socketPeer, trustedProxies)))
        {
            return socketPeer;
        }

        var forwarded = context.Request.Headers["X-Forwarded-For"];
        // Walks header values from last to first, because the last value is the one the nearest
        // forwarder appended. Within that value only the final hop is used.
        for (var index = forwarded.Count - 1; index >= 0; index--)
        {
            var value = forwarded[index];
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var hops = value.Split(
                ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (hops.Length == 0 || !TryParseAddress(hops[^1], out var hop))
            {
                // An unparsable last hop stops the search instead of falling back to earlier
                // values, so the socket peer is returned.
                break;
            }

            return hop;
        }

        return socketPeer;
    }

    private static bool IsTrusted(IPAddress peer, IReadOnlyList<IPNetwork> trustedProxies)
    {
        var canonical = Canonicalize(peer);
        foreach (var network in trustedProxies)
        {
            // The family is compared first so an IPv4 range is never tested against an IPv6
            // address, or the reverse. Peers are canonicalized, so IPv4-mapped peers still match
            // IPv4 ranges.
            if (network.BaseAddress.AddressFamily == canonical.AddressFamily && network.Contains(canonical))
            {
                return true;
            }
        }

        return false;
    }

    // Invalid entries are ignored and reported; a blank value trusts no proxy.
    internal static IReadOnlyList<IPNetwork> ParseTrustedProxies(string? configured)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            // With an empty list, CF-Connecting-IP is never honored. X-Forwarded-For is then used
            // only when the socket peer is loopback.
            return Array.Empty<IPNetwork>();
        }

        var networks = new List<IPNetwork>();
        foreach (var entry in configured.Split(
            ',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (IPNetwork.TryParse(entry, out var network))
            {
                networks.Add(network);
            }
            else
            {
                Telemetry.CaptureNotice(
                    "Ignoring malformed VELLATOR_TRUSTED_PROXY_CIDRS entry — "
                        + "forwarded client addresses from it will not be trusted",
                    "ratelimit", new[] { "ratelimit.trusted_proxy.malformed_cidr" });
            }
        }
        return networks;
    }

    private static bool TryParseAddress(string? value, out IPAddress address)
    {
        // Placeholder so the out value is assigned on every failure path. Callers must check the
        // return value, not the address.
        address = IPAddress.None;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var candidate = value.Trim();
        if (candidate.StartsWith('['))
        {
            // `[::1]` or `[::1]:443` — bracketed IPv6, optional port.
            var close = candidate.IndexOf(']', StringComparison.Ordinal);
            if (close < 0)
            {
                return false;
            }

            // Keeps only the text between the brackets, so both [::1] and [::1]:443 yield ::1.
            candidate = candidate[1..close];
        }
        else if (candidate.AsSpan().Count(':') == 1)
        {
            // `IPv4:port`
            var colon = candidate.IndexOf(':');
            candidate = candidate[..colon];
        }
        if (!IPAddress.TryParse(candidate, out var parsed))
        {
            return false;
        }
        address = parsed;
        return true;
    }

    private static string Describe(IPAddress address)
        => ServerHelpers.NormalizeRateLimitComponent(PartitionPrefix(Canonicalize(address)).ToString());

    private static IPAddress PartitionPrefix(IPAddress address)
    {
        // Loopback is never partitioned.
        if (IPAddress.IsLoopback(address))
        {
            return address;
        }

        // IPv6 clients are bounded per /64 partition, not per whole
        // address, so a single subscriber rotating privacy addresses
        // inside their delegated /64 cannot escape the per-IP quota.
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            return address;
        }

        var bytes = address.GetAddressBytes();
        // Zeroing bytes 8 through 15 keeps only the /64 prefix. For example,
        // 2001:db8:1:2:aaaa:bbbb:cccc:dddd becomes 2001:db8:1:2::, so every address in that /64
        // shares one quota.
        for (var index = 8; index < 16; index++)
        {
            bytes[index] = 0;
        }

        return new IPAddress(bytes);
    }

    // Folds IPv4-mapped IPv6 addresses to their plain IPv4 form.
    private static IPAddress Canonicalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// The variable is read and parsed once per process. Changes after first use are not seen until
    /// restart.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<IPNetwork>> ConfiguredTrustedProxies =
        new(() => ParseTrustedProxies(Environment.GetEnvironmentVariable(TrustedProxyEnvironmentVariable)));
}
internal static class RenameHintReplayQuery
{
    // Matches a visible upsert/rename_resolution event that renamed the
    // source path to the destination and has no later event for that path.
    internal const string Sql = "SELECT 1\n" +
        "FROM change_events\n" +
        "WHERE folder_id = @folder_id\n" +
        "  AND relative_path = @source_relative_path COLLATE BINARY\n" +
        "  AND version = @source_version\n" +
        "  AND operation IN ('upsert', 'rename_resolution')\n" +
        "  AND is_deleted = 0\n" +
        "  AND renamed_to_relative_path = @destination_relative_path COLLATE BINARY\n" +
        "  AND NOT EXISTS (\n" +
        "      SELECT 1 FROM change_events later\n" +
        "      WHERE later.folder_id = change_events.folder_id\n" +
        "        AND later.relative_path = change_events.relative_path COLLATE NOCASE\n" +
        "        AND later.event_id > change_events.event_id\n" +
        "  )\n" +
        "LIMIT 1;";

    // The most recent event per relative_path (case-insensitive), kept
    // only when it is a non-deleted upsert / rename_resolution row whose
    // renamed_to_relative_path is set.
    internal const string ActiveHintsSql = "SELECT ce.relative_path, ce.renamed_to_relative_path, ce.version\n" +
        "FROM change_events ce\n" +
        "WHERE ce.folder_id = @folder_id\n" +
        "  AND ce.event_id IN (\n" +
        "      SELECT MAX(event_id)\n" +
        "      FROM change_events\n" +
        "      WHERE folder_id = @folder_id\n" +
        "      GROUP BY relative_path COLLATE NOCASE\n" +
        "  )\n" +
        "  AND ce.operation IN ('upsert', 'rename_resolution')\n" +
        "  AND ce.is_deleted = 0\n" +
        "  AND ce.renamed_to_relative_path IS NOT NULL\n" +
        "  AND trim(ce.renamed_to_relative_path) <> '';";

    // PostgreSQL: SQLite `COLLATE BINARY` is byte comparison, spelled
    // `COLLATE "C"` there.
    internal static string ForBackend(DbBackend backend)
        => backend == DbBackend.Postgres
            ? Sql.Replace("COLLATE BINARY", "COLLATE \"C\"", StringComparison.Ordinal)
            : Sql;
}
internal static class SecurityHeaders
{
    internal const string HtmlContentSecurityPolicy =
        "frame-ancestors 'none'; base-uri 'none'; object-src 'none'";

    internal static void Apply(HttpResponse response)
    {
        var headers = response.Headers;
        // MIME sniffing is denied on every response, not just HTML.
        headers["X-Content-Type-Options"] = "nosniff";
        // A null or non-HTML content type gets only nosniff.
        if (response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        // A CSP already set by the route is kept.
        if (!headers.ContainsKey("Content-Security-Policy"))
        {
            headers["Content-Security-Policy"] = HtmlContentSecurityPolicy;
        }
        // Unlike the CSP, these two overwrite any value the route already set.
        headers["X-Frame-Options"] = "DENY";
        headers["Referrer-Policy"] = "no-referrer";
    }
}
