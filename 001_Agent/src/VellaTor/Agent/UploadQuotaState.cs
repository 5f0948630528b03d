using System.Net;
using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>
/// Process-wide state of relay quota refusals. An upload answered with a relay quota refusal marks
/// uploads quota-blocked until the queue drains (<see cref="ClearQuotaBlocked"/>); announcements of
/// refusals are throttled so a full relay does not flood the log.
/// </summary>
internal static class UploadQuotaState
{
    private static readonly object Gate = new();
    private static UploadQuotaFailure? _blocked;
    private static DateTimeOffset? _lastAnnouncementUtc;

    /// <summary>The refusal that blocks uploads now, or null when none does.</summary>
    internal static UploadQuotaFailure? Blocked
    {
        get
        {
            lock (Gate)
            {
                return _blocked;
            }
        }
    }

    /// <summary>
    /// True when <paramref name="statusCode"/> and <paramref name="body"/> are a relay quota refusal
    /// (error or code <c>relay_quota_exceeded</c> / <c>quota_exceeded</c>); uploads are then marked
    /// quota-blocked and <paramref name="failure"/> carries the refusal's figures.
    /// </summary>
    internal static bool TryMarkQuotaBlocked(HttpStatusCode statusCode, string body, out UploadQuotaFailure failure)
    {
        failure = null!;
        if (statusCode is not (HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
            or HttpStatusCode.InsufficientStorage or HttpStatusCode.PaymentRequired))
            return false;
        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;
            var code = ReadString(root, "error") ?? ReadString(root, "code") ?? ReadString(root, "reason");
            if (code is not ("relay_quota_exceeded" or "quota_exceeded"))
                return false;

            var quota = ReadLong(root, "relayQuotaBytes") ?? ReadLong(root, "capBytes") ?? 0L;
            var staged = ReadLong(root, "stagedBytes") ?? 0L;
            var requested = ReadLong(root, "requestedBytes") ?? 0L;
            var missing = ReadLong(root, "missingBytes")
                ?? Math.Max(0L, staged + requested - quota);
            failure = new UploadQuotaFailure(Math.Max(0L, quota), Math.Max(0L, staged), Math.Max(0L, missing));
        }
        catch (JsonException)
        {
            return false;
        }

        lock (Gate)
        {
            _blocked = failure;
        }

        return true;
    }

    /// <summary>Lifts the quota block, e.g. once the upload queue is empty.</summary>
    internal static void ClearQuotaBlocked()
    {
        lock (Gate)
        {
            _blocked = null;
        }
    }

    /// <summary>
    /// True at most once per <paramref name="interval"/>: the caller may print its refusal now.
    /// </summary>
    internal static bool ShouldAnnounceRefusal(TimeSpan interval)
    {
        var now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            if (_lastAnnouncementUtc is { } last && now - last < interval)
                return false;
            _lastAnnouncementUtc = now;
            return true;
        }
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static long? ReadLong(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
            ? number
            : null;
}
