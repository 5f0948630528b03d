using System.Collections.Concurrent;
using System.Diagnostics;

namespace VellaTor.Core;

/// <summary>
/// The single client-side choke point for opening a browser on a service-supplied
/// URL. Such URLs arrive over the network and are rendered as something the user
/// trusts and clicks, so a compromised or hostile service response must not be able
/// to turn one into an arbitrary attacker page or an arbitrary URI-scheme launch.
/// <para>
/// <see cref="TryOpen"/> is the only sanctioned way to hand such a URL to
/// <see cref="System.Diagnostics.Process.Start(System.Diagnostics.ProcessStartInfo)"/>;
/// that call sits under an explicit trusted-host contract rather than at each call
/// site, so a future link cannot quietly skip validation.
/// </para>
/// </summary>
public static class ExternalUrlPolicy
{
    // Escape hatch for deterministic tests; always null in production.
    internal static Action<string>? LaunchForTests;

    // Like LaunchForTests, always null in production: lets tests observe the
    // per-category failure fingerprint that the notice path is grouped by.
    internal static Action<string>? NoticeObserverForTests;

    // Trusted web properties. Matching is exact-host or a "." subdomain,
    // never a bare suffix, so "primary-site.example.evil.example" and
    // "evilprimary-site.example" are both rejected.
    private static readonly string[] TrustedDomains =
    {
        "primary-site.example",
        "secondary-site.example",
        "tertiary-site.example",
        "apps.microsoft.com",
    };

    /// <summary>
    /// Blank input is ignored. Entries are trimmed, compared case-insensitively, and kept for the
    /// life of the process. Unlike TrustedDomains, an added host matches only exactly, never its
    /// subdomains.
    /// </summary>
    public static void TrustHost(string host)
    {
        if (!string.IsNullOrWhiteSpace(host))
        {
            ExtraHosts[host.Trim()] = 0;
        }
    }

    /// <summary>
    /// This checks shape only: an absolute https URL with a host, no user info and not UNC. The
    /// host list is never consulted.
    /// </summary>
    public static bool IsStructurallySafeHttps(string url) => TryParseHttps(url, out _);

    public static bool IsTrustedHttpsUrl(string url) =>
        IsTrustedStoreProtocolUrl(url) ||
        (TryParseHttps(url, out var uri) && IsTrustedHost(uri!.Host));

    public static bool IsLoopbackHttpUrl(string url) =>
        !string.IsNullOrWhiteSpace(url) &&
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttp &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any https host passes, unlike TryOpen, which also requires a listed host.
    /// </summary>
    public static bool IsDownloadableUrl(string url) =>
        IsStructurallySafeHttps(url) || IsLoopbackHttpUrl(url);

    // Opens `url` in the default browser when, and only when, it passes
    // IsTrustedHttpsUrl, or is an ordinary loopback HTTP URL while a loopback
    // host has been trusted through TrustHost.
    // `category` names the feature flow the URL was about to be opened for and
    // is only used to label the notice a rejection or failure produces; it keeps
    // the grouping separate so a rejected help link is never reported as a
    // rejected link of another flow.
    public static bool TryOpen(string? url, string category)
    {
        var trimmed = url?.Trim();
        // A null or blank url fails both checks, so it is refused and reported as "empty".
        if (!IsTrustedHttpsUrl(trimmed!))
        {
            // Loopback http passes only when some TrustHost entry is localhost or a loopback
            // address.
            if (!IsLoopbackHttpUrl(trimmed!) || !IsLoopbackRelayTrusted())
            {
                Diagnostics.Telemetry.CaptureNotice(
                    "refused to open an untrusted external URL (" + Describe(trimmed) + ")",
                    category,
                    new[] { "external-url-refused-" + category });
                return false;
            }
        }

        try
        {
            var launch = LaunchForTests;
            if (launch != null)
            {
                launch(trimmed!);
            }
            else
            {
                // On .NET, UseShellExecute must be true for a URL to go to the default browser
                // instead of being started as a file.
                Process.Start(new ProcessStartInfo(trimmed!) { UseShellExecute = true });
            }

            return true;
        }
        catch (Exception ex)
        {
            // Example: "help" gives "help-link-open-failed", while "sync" gives
            // "external-url-open-failed-sync".
            var fingerprint = OpenFailureFingerprint(category);
            NoticeObserverForTests?.Invoke(fingerprint);
            Diagnostics.Telemetry.CaptureNotice(
                "failed to open an external URL (" + Describe(trimmed) + "): " + ex.GetType().Name,
                category,
                new[] { fingerprint });
            return false;
        }
    }

    private static bool IsLoopbackRelayTrusted()
    {
        foreach (var host in ExtraHosts.Keys)
        {
            // Brackets are stripped so that "[::1]" parses as IPv6 loopback.
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                (System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var ip) &&
                 System.Net.IPAddress.IsLoopback(ip)))
            {
                return true;
            }
        }

        return false;
    }

    // Maps a caller category onto the fingerprint its failed attempt to open a
    // link would be grouped under independently of every other launch failure
    // category. Internal only so a test can assert the two stay
    // distinguishable, without having to reflect on TryOpen.
    internal static string OpenFailureFingerprint(string category) =>
        category == "help" ? "help-link-open-failed" : "external-url-open-failed-" + category;

    internal static void ResetTrustedHostsForTests() => ExtraHosts.Clear();

    private static readonly ConcurrentDictionary<string, byte> ExtraHosts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The comparison is exact and ordinal, so any change in casing, query or trailing characters
    /// is refused.
    /// </summary>
    private static bool IsTrustedStoreProtocolUrl(string? url) =>
        string.Equals(url, "ms-windows-store://pdp/?ProductId=YOUR_PRODUCT_ID", StringComparison.Ordinal);

    private static bool TryParseHttps(string? url, out Uri? uri)
    {
        uri = null;
        // Rejecting user info stops text before an '@' from posing as the host.
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            string.IsNullOrEmpty(parsed.Host) ||
            parsed.IsUnc)
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    private static bool IsTrustedHost(string host)
    {
        if (ExtraHosts.ContainsKey(host))
        {
            return true;
        }

        foreach (var domain in TrustedDomains)
        {
            if (host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only scheme and host go into notices; path and query never do.
    /// </summary>
    private static string Describe(string? url) =>
        string.IsNullOrWhiteSpace(url)
            ? "empty"
            : Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                ? "scheme=" + parsed.Scheme + " host=" + parsed.Host
                : "not an absolute URI";
}
