using System.Net.Http.Headers;

namespace VellaTor.Agent;

/// <summary>
/// Binds a resumed chunk request to the object version its earlier bytes came from: with a known
/// object tag the request carries <c>If-Match</c>, so a relay whose object changed answers 412
/// instead of a range of other bytes that would be appended to the stale part.
/// </summary>
internal static class DownloadResumeValidator
{
    /// <summary>Adds <c>If-Match</c> for <paramref name="objectTag" />; without a tag the request is left as is.</summary>
    internal static void ApplyChunk(HttpRequestMessage request, string? objectTag)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(objectTag))
            return;
        var tag = objectTag.Trim();
        var weak = tag.StartsWith("W/", StringComparison.Ordinal);
        var opaque = weak ? tag[2..] : tag;
        if (!opaque.StartsWith('"'))
            opaque = "\"" + opaque.Trim('"') + "\"";
        request.Headers.IfMatch.Add(new EntityTagHeaderValue(opaque, weak));
    }
}
