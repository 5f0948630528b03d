/*
 * Reads transfer JSON from the server to find a transfer's id and its delivery status.
 * TryGetTransferId takes a non-blank string id from a created-transfer reply. FromSentHistory
 * finds that id in a sent-history array and maps its status text to ManualTransferDeliveryStatus.
 * Malformed JSON yields null or Unknown rather than an exception.
 */
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

internal static class ManualTransferDeliveryReceipt
{
    public static string? TryGetTransferId(string? createdTransferJson)
    {
        if (string.IsNullOrWhiteSpace(createdTransferJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(createdTransferJson);
            // The id must be a non-blank JSON string; a numeric id or a missing property gives
            // null.
            return document.RootElement.TryGetProperty("id", out var id) &&
                   id.ValueKind == JsonValueKind.String &&
                   !string.IsNullOrWhiteSpace(id.GetString())
                ? id.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    public static ManualTransferDeliveryStatus FromSentHistory(
        string? sentHistoryJson,
        string transferId)
    {
        if (string.IsNullOrWhiteSpace(sentHistoryJson) ||
            string.IsNullOrWhiteSpace(transferId))
            return ManualTransferDeliveryStatus.Unknown;
        try
        {
            // Property names match without regard to case. A root that is not an array throws
            // JsonException, which leads to Unknown.
            var transfers = JsonSerializer.Deserialize<List<ManualTransferDto>>(
                sentHistoryJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The first entry whose Id matches ordinally is used; if none matches, the switch
            // below gives Unknown.
            var transfer = transfers?.FirstOrDefault(
                candidate => string.Equals(
                    candidate.Id,
                    transferId,
                    StringComparison.Ordinal));
            // The status is lowercased first, so "Downloaded" maps to Delivered. Any other text,
            // or a missing status, maps to Unknown.
            return transfer?.Status?.ToLowerInvariant() switch
            {
                "pending" => ManualTransferDeliveryStatus.Pending,
                "downloaded" => ManualTransferDeliveryStatus.Delivered,
                "expired" => ManualTransferDeliveryStatus.Expired,
                "declined" => ManualTransferDeliveryStatus.Declined,
                "withdrawn" => ManualTransferDeliveryStatus.Withdrawn,
                _ => ManualTransferDeliveryStatus.Unknown
            };
        }
        catch (JsonException)
        {
            return ManualTransferDeliveryStatus.Unknown;
        }
    }
}
