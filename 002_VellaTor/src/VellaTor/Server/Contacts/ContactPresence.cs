using System.Globalization;
using Microsoft.AspNetCore.Http;
using VellaTor.Core.Devices;

namespace VellaTor.Server.Contacts;

/// <summary>
/// Classification of an HTTP request that the client marks as background, either with
/// <see cref="BackgroundHeaderName"/> or with the <c>background</c> query parameter set to <c>1</c>.
/// </summary>
internal static class RequestPresencePolicy
{
    /// <summary>Header a client sets to <c>1</c> to mark a request as background.</summary>
    public const string BackgroundHeaderName = "X-VellaTor-Background";

    /// <summary>
    /// Only an exact "1" after trimming counts, from either source. A header sent twice joins as
    /// "1,1" and does not match.
    /// </summary>
    public static bool IsBackgroundPoll(HttpRequest request)
    {
        return string.Equals(
                   request.Headers[BackgroundHeaderName].ToString().Trim(),
                   "1",
                   StringComparison.Ordinal) ||
               string.Equals(
                   request.Query["background"].ToString().Trim(),
                   "1",
                   StringComparison.Ordinal);
    }
}

internal sealed record SetPresenceVisibilityRequest(bool? SharePresence);

/// <summary>
/// Coarse presence a contact is shown about a sharer. It never carries a device name, model,
/// platform, capability or device id; <c>online</c> says VellaTor is open right now, and anything
/// else collapses into one of these buckets. <c>unavailable</c> means the sharer's presence is off.
/// </summary>
internal sealed record ContactPresenceDto(string State, string? LastSeenBucket)
{
    /// <summary>
    /// Derives the presence a contact sees. <c>online</c> needs a recent heartbeat from an
    /// <i>active</i> device. Otherwise the most recent time any device was seen is rounded — it
    /// still travels only as a coarse bucket. With no heartbeat at all the state is <c>offline</c>
    /// with no bucket.
    /// </summary>
    public static ContactPresenceDto FromDeviceHeartbeats(
        string? activeLastSeenRaw,
        string? anyLastSeenRaw,
        DateTimeOffset nowUtc)
    {
        var hasActiveLastSeen = TryParseUtc(activeLastSeenRaw, out var activeLastSeen);
        var hasAnyLastSeen = TryParseUtc(anyLastSeenRaw, out var anyLastSeen);

        // Only an active device's heartbeat can make the state online. The any-device time affects
        // only the bucket.
        var isOnline = hasActiveLastSeen &&
                       DevicePresencePolicy.IsContactOnline(activeLastSeen, nowUtc);

        // When offline, the later of the two parsed times is used. If neither parses, the bucket
        // is null.
        DateTimeOffset? representative = isOnline
            ? activeLastSeen
            : (hasActiveLastSeen && hasAnyLastSeen
                ? (activeLastSeen >= anyLastSeen ? activeLastSeen : anyLastSeen)
                : (hasActiveLastSeen ? activeLastSeen : (hasAnyLastSeen ? anyLastSeen : (DateTimeOffset?)null)));

        string? bucket = representative is { } seen
            ? ComputeCoarseBucket(seen, nowUtc)
            : null;

        return new ContactPresenceDto(isOnline ? "online" : "offline", bucket);
    }

    /// <summary>
    /// Coarse bucket for a timestamp. Under two days it narrows to a quarter hour
    /// (<c>yyyy-MM-ddTHH:mm:ssZ</c>); otherwise it collapses into a week, month or long window so
    /// presence never trends like a real heartbeat. Pure helper exposed for tests.
    /// </summary>
    public static string ComputeCoarseBucket(DateTimeOffset seen, DateTimeOffset nowUtc)
    {
        // Future timestamps are clamped to now so a skewed clock cannot produce a negative age or
        // a future bucket. The UTC conversion comes before reading the date parts.
        var seenUtc = (seen > nowUtc ? nowUtc : seen).ToUniversalTime();
        var age = nowUtc.ToUniversalTime() - seenUtc;

        // Example: seen at 14:37 UTC gives …T14:30:00Z. An age of exactly 48h falls to "week",
        // exactly 7 days is still "week", and exactly 30 days is still "month".
        if (age < TimeSpan.FromHours(48))
        {
            // Truncate to a quarter hour UTC.
            var quarterMinutes = (seenUtc.Minute / 15) * 15;
            var quartered = new DateTimeOffset(
                seenUtc.Year,
                seenUtc.Month,
                seenUtc.Day,
                seenUtc.Hour,
                quarterMinutes,
                0,
                TimeSpan.Zero);
            return quartered.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        if (age <= TimeSpan.FromDays(7))
        {
            return "week";
        }

        if (age <= TimeSpan.FromDays(30))
        {
            return "month";
        }

        return "long";
    }

    /// <summary>Presence shown when the sharer's presence is off. Carries no bucket.</summary>
    public static ContactPresenceDto Unavailable { get; } = new("unavailable", null);

    private static bool TryParseUtc(string? value, out DateTimeOffset result)
    {
        // Text without an offset is read as UTC and the result has offset zero. Blank or
        // unparseable input counts as no heartbeat.
        if (!string.IsNullOrWhiteSpace(value) &&
            DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out result))
        {
            return true;
        }

        result = default;
        return false;
    }
}
