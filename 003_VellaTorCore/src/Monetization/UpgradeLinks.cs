using System;
using System.Collections.Generic;

namespace VellaTor.Core.Monetization;

/// <summary>L1: download-free entry. Build URLs that land the user on the
/// marketing site instead of force-downloading an installer.</summary>
public static class UpgradeLinks
{
    public static string BuildWaitlistUrl(string baseUrl, string? moment = null, string? targetPlan = null, string? period = null)
        => BuildAttributedUrl(BuildSiteUrl(baseUrl, "/waitlist"), moment, targetPlan, period);

    /// <summary>
    /// Unlike the waitlist link, the base is only trimmed here: there is no scheme check and no
    /// path is appended.
    /// </summary>
    public static string BuildPricingUrl(string baseUrl, string? moment = null, string? targetPlan = null, string? period = null)
        => BuildAttributedUrl(string.IsNullOrWhiteSpace(baseUrl) ? "https://vendor-site.example/pricing" : baseUrl.Trim(), moment, targetPlan, period);

    static string BuildAttributedUrl(string root, string? moment, string? targetPlan, string? period)
    {
        // src=app is always first, so the query after "?" is never empty.
        var query = new List<string> { "src=app" };
        AddIfPresent(query, "moment", moment);
        AddIfPresent(query, "plan", targetPlan);
        AddIfPresent(query, "period", period);
        return root + "?" + string.Join("&", query);
    }

    static string BuildSiteUrl(string baseUrl, string path)
    {
        // Blank, relative or non-http(s) bases fall back to the default site.
        if (!Uri.TryCreate(string.IsNullOrWhiteSpace(baseUrl) ? "https://vendor-site.example" : baseUrl.Trim(), UriKind.Absolute, out var root) || (root.Scheme != Uri.UriSchemeHttps && root.Scheme != Uri.UriSchemeHttp))
        {
            root = new Uri("https://vendor-site.example");
        }
        return new UriBuilder(root) { Path = path, Query = string.Empty, Fragment = string.Empty }.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    static void AddIfPresent(List<string> query, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) query.Add(key + "=" + Uri.EscapeDataString(value.Trim()));
    }
}
