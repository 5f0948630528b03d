using System.Net.Http.Headers;

namespace VellaTor.Agent;

/// <summary>
/// Binds a resumed chunk request to the object version its earlier bytes came from: with a known
/// object tag the request carries <c>If-Range</c>, so a relay whose object changed answers with the
/// whole current body (200), which the chunk check refuses, instead of a range of other bytes that
/// would be appended to the stale part.
/// </summary>
internal static class DownloadResumeValidator
{
    /// <summary>Adds <c>If-Range</c> for <paramref name="objectTag" />; without a (strong) tag the request is left as is.</summary>
    internal static void ApplyChunk(HttpRequestMessage request, string? objectTag)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(objectTag))
            return;
        var tag = objectTag.Trim();
        // If-Range compares strong tags only; a weak tag cannot vouch for byte ranges.
        if (tag.StartsWith("W/", StringComparison.Ordinal))
            return;
        if (!tag.StartsWith('"'))
            tag = "\"" + tag.Trim('"') + "\"";
        request.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue(tag));
    }
}
