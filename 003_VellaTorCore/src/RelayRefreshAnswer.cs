using System.Net;

namespace VellaTor.Core;

/// <summary>
/// Classifies the relay's answer to a refresh request. <see cref="IsRelayRefusal"/>
/// recognizes the relay's plain 401 refusal so it can be told apart from a branded
/// HTML page or a proxy response; <see cref="IsUnexpected"/> recognizes client-error
/// statuses that are not worth retrying.
/// </summary>
public static class RelayRefreshAnswer
{
    /// <summary>
    /// True for the relay's un-branded refusal: 401 Unauthorized with no
    /// <c>text/html</c> media type and no body that looks like markup. Any other
    /// 401 shape is left to retry instead.
    /// </summary>
    public static bool IsRelayRefusal(HttpStatusCode status, string? mediaType = null, string? body = null) =>
        status == HttpStatusCode.Unauthorized &&
        !string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase) &&
        (body is null || !body.TrimStart().StartsWith("<", StringComparison.Ordinal));

    /// <summary>
    /// True for any 4xx status other than 408 (request timeout), 426 (upgrade
    /// required) or 429 (rate limit), which are left to retry.
    /// </summary>
    public static bool IsUnexpected(HttpStatusCode status) =>
        (int)status is >= 400 and < 500 &&
        status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.UpgradeRequired or HttpStatusCode.TooManyRequests);
}
