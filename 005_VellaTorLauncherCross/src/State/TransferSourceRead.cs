/*
 * Turns an HTTP response into a TransferSourceRefreshState plus an optional payload, and checks
 * deserialized manual-transfer, clipboard-history and share-link payloads for shape and range.
 * TransferSourceReader.ReadAsync maps status codes through Classify and deserializes JSON bodies.
 * TransferSourcePayloadValidator then offers per-list and per-item checks that return false at the
 * first broken rule. Text fields are measured after trimming by BoundedText.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Payload is default whenever State is not Succeeded, and also for a 204 No Content success.
/// </summary>
public readonly record struct TransferSourceRead<T>(
    TransferSourceRefreshState State,
    T? Payload);

public static class TransferSourceReader
{
    public static async Task<TransferSourceRead<T>> ReadAsync<T>(
        HttpResponseMessage response,
        JsonSerializerOptions options,
        CancellationToken cancellationToken = default)
    {
        // Non-success codes are classified without reading the body.
        if (!response.IsSuccessStatusCode)
            return new(Classify(response.StatusCode), default);

        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return new(TransferSourceRefreshState.Succeeded, default);

        try
        {
            // A body holding the JSON literal null deserializes to null and is reported as Failed.
            // Malformed JSON is caught as JsonException, while cancellation and other exceptions
            // reach the caller.
            var payload = await response.Content.ReadFromJsonAsync<T>(
                options,
                cancellationToken).ConfigureAwait(false);
            return payload is null
                ? new(TransferSourceRefreshState.Failed, default)
                : new(TransferSourceRefreshState.Succeeded, payload);
        }
        catch (JsonException)
        {
            return new(TransferSourceRefreshState.Failed, default);
        }
    }

    /// <summary>
    /// Only 401 and 403 count as Unauthenticated. Every other code maps to Failed, including a
    /// success code passed in directly.
    /// </summary>
    public static TransferSourceRefreshState Classify(System.Net.HttpStatusCode statusCode) =>
        statusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden
            ? TransferSourceRefreshState.Unauthenticated
            : TransferSourceRefreshState.Failed;
}

internal static class TransferSourcePayloadValidator
{
    /// <summary>
    /// Lookups ignore case, and IsValidManualItem trims the status before the lookup, so " Pending
    /// " is accepted.
    /// </summary>
    private static readonly HashSet<string> ManualTransferStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "pending",
        "downloaded",
        "expired",
        "declined",
        "withdrawn"
    };

    /// <summary>
    /// A null list fails, an empty list passes, and one bad row fails the whole list.
    /// </summary>
    public static bool IsValidManualHistory(IReadOnlyList<ManualTransferDto>? rows) =>
        rows is not null && rows.All(IsValidManualItem);

    public static bool IsValidManualItem(ManualTransferDto? item)
    {
        if (item is null) return false;
        if (!BoundedText(item.Id, 1, 256)) return false;
        if (!IsValidManualEndpoints(item)) return false;
        if (!BoundedText(item.OriginalFileName, 1, 1024)) return false;
        // ContentHash must be exactly 64 ASCII hex characters, in either case.
        if (!IsSha256Hex(item.ContentHash)) return false;
        if (item.Status is not { } status ||
            !ManualTransferStatuses.Contains(status.Trim()))
            return false;
        if (item.SizeBytes < 0) return false;
        // Timestamps are parsed with the invariant culture and round-trip kind, and text that does
        // not parse fails the row.
        if (!DateTimeOffset.TryParse(
                item.CreatedAtUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var createdAt)) return false;
        if (!DateTimeOffset.TryParse(
                item.ExpiresAtUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var expiresAt)) return false;
        // Creation must not be the default value, and expiry must come strictly after it.
        // DownloadedAtUtc is optional, but when present it must parse to a non-default value.
        if (createdAt == default || expiresAt <= createdAt) return false;
        if (string.IsNullOrWhiteSpace(item.DownloadedAtUtc)) return true;
        return DateTimeOffset.TryParse(
            item.DownloadedAtUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var downloadedAt) && downloadedAt != default;
    }

    private static bool IsValidManualEndpoints(ManualTransferDto item)
    {
        // A non-null CounterpartUserId marks the row as directional, which replaces the rule that
        // both device endpoints be complete.
        var directional = item.CounterpartUserId is not null;
        if (directional && !BoundedText(item.CounterpartUserId, 1, 256))
            return false;

        var senderEmpty = IsEmptyEndpointPair(item.SenderDeviceId, item.SenderDeviceName);
        var receiverEmpty = IsEmptyEndpointPair(item.ReceiverDeviceId, item.ReceiverDeviceName);
        var senderComplete = IsCompleteEndpointPair(item.SenderDeviceId, item.SenderDeviceName);
        var receiverComplete = IsCompleteEndpointPair(item.ReceiverDeviceId, item.ReceiverDeviceName);

        // A revoked peer can disappear while its immutable history is retained.
        // The identifier is then valid, but no display name is possible.
        var receiverRemoved = BoundedText(item.ReceiverDeviceId, 1, 256)
            && string.IsNullOrWhiteSpace(item.ReceiverDeviceName);

        // Allowed directional combinations are: both endpoints empty, only the sender complete, or
        // only the receiver complete or removed. For example, a row with sender id and name and
        // receiver id and name all filled is rejected here, yet accepted when CounterpartUserId is
        // null.
        var senderValid = senderEmpty && receiverEmpty
            || senderComplete && receiverEmpty
            || senderEmpty && (receiverComplete || receiverRemoved);
        // Non-directional rows need both endpoints complete, and the removed-receiver case does
        // not apply to them.
        if (!directional)
            return senderComplete && receiverComplete
                && OptionalBoundedText(item.SenderDisplayName, 1024)
                && OptionalBoundedText(item.RecipientDisplayName, 1024);

        return senderValid
            && OptionalBoundedText(item.SenderDisplayName, 1024)
            && OptionalBoundedText(item.RecipientDisplayName, 1024);
    }

    private static bool IsEmptyEndpointPair(string? deviceId, string? deviceName)
    {
        return string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(deviceName);
    }

    private static bool IsCompleteEndpointPair(string? deviceId, string? deviceName)
    {
        return BoundedText(deviceId, 1, 256) && BoundedText(deviceName, 1, 256);
    }

    /// <summary>
    /// A null display name passes, but an empty or whitespace-only string fails.
    /// </summary>
    private static bool OptionalBoundedText(string? value, int max) =>
        value is null || BoundedText(value, 1, max);

    private static bool IsSha256Hex(string? value) =>
        value is { Length: 64 } && value.All(IsHexDigit);

    private static bool IsHexDigit(char value) =>
        value is >= '0' and <= '9'
            or >= 'a' and <= 'f'
            or >= 'A' and <= 'F';

    public static bool IsValidClipboardHistory(ClipboardRecentResponse? response)
    {
        // Limit must lie from 0 to 1000, and event Ids must be unique. For example, Ids 1, 2, 2
        // give a distinct count of 2 against 3 events and fail. Applies are checked one by one.
        return response is not null
            && response.Limit is >= 0 and <= 1000
            && response.Events is not null
            && response.Applies is not null
            && response.Events.All(IsValidClipboardEvent)
            && response.Events.Select(item => item.Id).Distinct().Count() == response.Events.Count
            && response.Applies.All(IsValidClipboardApply);
    }

    public static bool IsValidClipboardEvent(ClipboardRecentEventDto? item)
    {
        // ClientEventId and RecipientDeviceIds may be null, and an empty recipient list passes.
        return item is not null
            && item.Id > 0
            && BoundedText(item.OriginPlatform, 1, 128)
            && BoundedText(item.OriginDeviceId, 1, 256)
            && item.CreatedAtUtc != default
            && item.TextLength >= 0
            && item.PayloadBase64Length >= 0
            && item.KeyVersion >= 0
            && (item.ClientEventId is null || BoundedText(item.ClientEventId, 1, 256))
            && (item.RecipientDeviceIds is null
                || item.RecipientDeviceIds.All(id => BoundedText(id, 1, 256)));
    }

    public static bool IsValidClipboardApply(ClipboardRecentApplyDto? item)
    {
        return item is not null
            && item.EventId > 0
            && BoundedText(item.ReceiverPlatform, 1, 128)
            && BoundedText(item.ReceiverDeviceId, 1, 256)
            && BoundedText(item.ContentType, 1, 256)
            && item.AppliedAtUtc != default;
    }

    public static bool IsValidShareLinks(IReadOnlyList<ShareLinkSummary>? links) =>
        links is not null && links.All(IsValidShareLink);

    public static bool IsValidShareLink(ShareLinkSummary? link)
    {
        // MaxDownloads may be null or any non-negative number, and the counters are only required
        // to be non-negative.
        return link is not null
            && BoundedText(link.Id, 1, 256)
            && BoundedText(link.OriginalFileName, 1, 1024)
            && link.SizeBytes >= 0
            && link.CreatedAtUtc != default
            && link.ExpiresAtUtc != default
            && link.ExpiresAtUtc > link.CreatedAtUtc
            && (link.MaxDownloads is null || link.MaxDownloads >= 0)
            && link.DownloadCount >= 0
            && link.ViewedCount >= 0
            && link.DownloadedCount >= 0
            && link.UniqueViewers >= 0
            && link.UniqueDownloaders >= 0;
    }

    private static bool BoundedText(string? value, int min, int max)
    {
        // Works like the offer validator's helper: the trimmed length must be in range, so null or
        // whitespace-only input fails.
        return !string.IsNullOrWhiteSpace(value)
            && value.Trim().Length >= min
            && value.Trim().Length <= max;
    }
}
