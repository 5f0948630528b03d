/*
 * Builds upgrade links that open web pages: a waitlist URL made from a site root plus a fixed
 * path, and a pricing URL taken as given. Both go through BuildAttributedUrl, which adds a query
 * that starts with src=app. Any non-blank moment, plan, period and utm_content values follow,
 * trimmed and escaped.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Core.Monetization;

/// <summary>L1: download-free entry. Build URLs that land the user on the
/// marketing site instead of force-downloading an installer.</summary>
public static class UpgradeLinks
{
    /// <param name="plainLink">The site the link starts from; blank means the default site.</param>
    /// <param name="utmContent">Names the surface that sent the user, as utm_content.</param>
    public static string BuildWaitlistUrl(string plainLink, string? moment = null, string? requestedPlan = null, string? utmContent = null, string? period = null)
        => BuildAttributedUrl(BuildSiteUrl(plainLink, "/waitlist"), moment, requestedPlan, period, utmContent);

    /// <summary>
    /// A non-blank pricing link is only trimmed. It is not parsed or checked for scheme, unlike the
    /// waitlist base.
    /// </summary>
    public static string BuildPricingUrl(string plainLink, string? moment = null, string? requestedPlan = null, string? utmContent = null, string? period = null)
        => BuildAttributedUrl(string.IsNullOrWhiteSpace(plainLink) ? "https://vendor-site.example/pricing" : plainLink.Trim(), moment, requestedPlan, period, utmContent);

    static string BuildAttributedUrl(string root, string? moment, string? targetPlan, string? period, string? utmContent = null)
    {
        var query = new List<string> { "src=app" };
        AddIfPresent(query, "moment", moment);
        AddIfPresent(query, "plan", targetPlan);
        AddIfPresent(query, "period", period);
        AddIfPresent(query, "utm_content", utmContent);
        // src=app always comes first, so the query is never empty. For example, moment "sync done"
        // with no other values gives "?src=app&moment=sync%20done".
        return root + "?" + string.Join("&", query);
    }

    static string BuildSiteUrl(string baseUrl, string path)
    {
        // Absolute URIs such as file: or mailto: parse, but the scheme check sends them to the
        // default site.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(baseUrl) ? "https://vendor-site.example" : baseUrl.Trim(), UriKind.Absolute, out var root) || (root.Scheme != Uri.UriSchemeHttps && root.Scheme != Uri.UriSchemeHttp))
        {
            root = new Uri("https://vendor-site.example");
        }
        return new UriBuilder(root) { Path = path, Query = string.Empty, Fragment = string.Empty }.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    static void AddIfPresent(List<string> query, string key, string? value)
    {
        // Whitespace-only values leave the key out entirely instead of adding an empty parameter.
        if (!string.IsNullOrWhiteSpace(value)) query.Add(key + "=" + Uri.EscapeDataString(value.Trim()));
    }
}
