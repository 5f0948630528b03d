/*
 * Reads stored manual transfers from the database and shapes them for whoever is viewing them.
 * RowColumns fixes a column order that ReadRow maps by position into a ManualTransferRow.
 * ForSender and ForRecipient then hide device or user fields for contact offers, and they attach a
 * decoded key envelope only to pending rows that have not expired. MatchesRequest checks a retried
 * upload against a stored row. ListAsync picks one of three SQL shapes by scope and requested ids,
 * then sends every row through the sender view.
 */
using System.Data.Common;
using System.Text;
using VellaTor.Core;
using VellaTor.Core.Data;
using VellaTor.Core.Transfers;

namespace VellaTor.Server.Transfers;

/// <summary>One stored manual transfer: sender display, target device/user, and size</summary>
internal readonly record struct ManualTransferRow(
    string Id,
    string SenderDeviceId,
    string SenderDeviceName,
    string ReceiverDeviceId,
    string ReceiverDeviceName,
    string OriginalFileName,
    long SizeBytes,
    string ContentHash,
    string Status,
    string CreatedAtUtc,
    string? DownloadedAtUtc,
    string ExpiresAtUtc,
    string? RecipientUserId,
    string SenderDisplayName,
    string? RecipientDisplayName,
    string? SenderUserId = null,
    string? NoteText = null,
    string? BatchId = null,
    int? BatchIndex = null,
    int? BatchItemCount = null,
    string? E2eJson = null,
    string? E2eDigest = null
)
{
    /// <summary>Contact-addressed offers have no target device until some device issues a receipt</summary>
    public bool IsContactOffer => !string.IsNullOrWhiteSpace(RecipientUserId);

    /// <summary>
    /// A contact offer stays unclaimed while its receiver device id is empty, null included. A
    /// device-addressed row is never unclaimed, whatever its device id holds.
    /// </summary>
    public bool IsUnclaimedOffer => IsContactOffer && string.IsNullOrEmpty(ReceiverDeviceId);
}

/// <summary>SQL column fragments shared by endpoints and tests</summary>
internal static class ManualTransferQueries
{
    /// <summary>
    /// The column order must match the ordinals in ReadRow. statusExpression fills position 8, so
    /// callers can compute the status in SQL. user_id lands at index 15 as SenderUserId. The note,
    /// batch item count and e2e fields come from correlated subqueries, which yield NULL when no
    /// matching row exists.
    /// </summary>
    public static string RowColumns(string statusExpression = "status") => $"""
        id, sender_device_id, sender_device_name, receiver_device_id, receiver_device_name,
               original_file_name, size_bytes, content_hash, {statusExpression}, created_at_utc,
               downloaded_at_utc, expires_at_utc, recipient_user_id, sender_display_name,
               recipient_display_name, user_id,
               (SELECT note_text FROM manual_transfer_notes WHERE transfer_id = manual_transfers.id),
               batch_id, batch_index,
               (SELECT item_count FROM manual_transfer_batches WHERE id = manual_transfers.batch_id),
               (SELECT envelope_json FROM manual_transfer_e2e WHERE transfer_id = manual_transfers.id),
               (SELECT envelope_digest FROM manual_transfer_e2e WHERE transfer_id = manual_transfers.id)
        """;
}

/// <summary>
/// ReadRow reads columns 12 and up only when FieldCount is larger than the index. A select of just
/// the first 12 columns therefore fills the rest with nulls instead of throwing.
/// </summary>
internal static class ManualTransferProjection
{
    /// <summary>Columns: id, sender_device_id, sender_device_name,
    /// receiver_device_id, receiver_device_name, original_file_name,
    /// size_bytes, content_hash, status, created_at_utc,
    /// downloaded_at_utc, expires_at_utc, recipient_user_id,
    /// sender_display_name, recipient_display_name, user_id,
    /// note_text, batch_id, batch_index, batch item_count,
    /// envelope_json, envelope_digest</summary>
    public static ManualTransferRow ReadRow(DbDataReader reader) => new(
        reader.GetString(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.GetString(3),
        reader.GetString(4),
        reader.GetString(5),
        reader.GetI64(6),
        reader.GetString(7),
        reader.GetString(8),
        reader.GetString(9),
        reader.IsDBNull(10) ? null : reader.GetString(10),
        reader.GetString(11),
        reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : null,
        reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetString(13) : null,
        reader.FieldCount > 14 && !reader.IsDBNull(14) ? reader.GetString(14) : null,
        reader.FieldCount > 15 && !reader.IsDBNull(15) ? reader.GetString(15) : null,
        reader.FieldCount > 16 && !reader.IsDBNull(16) ? reader.GetString(16) : null,
        reader.FieldCount > 17 && !reader.IsDBNull(17) ? reader.GetString(17) : null,
        reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetI32(18) : null,
        reader.FieldCount > 19 && !reader.IsDBNull(19) ? reader.GetI32(19) : null,
        reader.FieldCount > 20 && !reader.IsDBNull(20) ? reader.GetString(20) : null,
        reader.FieldCount > 21 && !reader.IsDBNull(21) ? reader.GetString(21) : null
    );

    /// <summary>The sender's view: contact offers hide the receiving device and show the
    /// recipient's display name and user id</summary>
    public static ManualTransferRecord ForSender(in ManualTransferRow row)
    {
        // A device-addressed row reaches the sender unchanged apart from the envelope rule in
        // AsStored.
        if (!row.IsContactOffer)
            return AsStored(row);
        // For a contact offer the sender gets empty receiver device id and name. The recipient's
        // display name and user id fill the identity slots instead.
        return new ManualTransferRecord(
            row.Id, row.SenderDeviceId, row.SenderDeviceName, string.Empty, string.Empty,
            row.OriginalFileName, row.SizeBytes, row.ContentHash, row.Status, row.CreatedAtUtc,
            row.DownloadedAtUtc, row.ExpiresAtUtc, null, row.RecipientDisplayName,
            row.RecipientUserId, row.NoteText, row.BatchId, row.BatchIndex, row.BatchItemCount,
            Envelope(row), row.E2eDigest
        );
    }

    /// <summary>The recipient's view of a contact offer: the sending device is hidden, the
    /// sender's display name and user id are shown</summary>
    public static ManualTransferRecord ForRecipient(in ManualTransferRow row)
    {
        // Device-addressed rows look the same to the recipient as to the sender.
        if (!row.IsContactOffer)
            return AsStored(row);
        // The sending device is blanked but the receiver device is kept, so a device that has
        // issued a receipt appears here. The sender's display name and SenderUserId identify who
        // sent it.
        return new ManualTransferRecord(
            row.Id, string.Empty, string.Empty, row.ReceiverDeviceId, row.ReceiverDeviceName,
            row.OriginalFileName, row.SizeBytes, row.ContentHash, row.Status, row.CreatedAtUtc,
            row.DownloadedAtUtc, row.ExpiresAtUtc, row.SenderDisplayName, null,
            row.SenderUserId, row.NoteText, row.BatchId, row.BatchIndex, row.BatchItemCount,
            Envelope(row), row.E2eDigest
        );
    }

    /// <summary>
    /// All three identity slots are null here, so neither side sees display names or user ids for
    /// device-addressed transfers.
    /// </summary>
    private static ManualTransferRecord AsStored(in ManualTransferRow row) => new(
        row.Id, row.SenderDeviceId, row.SenderDeviceName, row.ReceiverDeviceId,
        row.ReceiverDeviceName, row.OriginalFileName, row.SizeBytes, row.ContentHash,
        row.Status, row.CreatedAtUtc, row.DownloadedAtUtc, row.ExpiresAtUtc, null, null, null,
        row.NoteText, row.BatchId, row.BatchIndex, row.BatchItemCount, Envelope(row), row.E2eDigest
    );

    /// <summary>
    /// Returns null when there is no JSON, when the status is not exactly "pending" (compared by
    /// case), when the expiry does not parse, or when the expiry is at or before now. For example,
    /// a row expiring at 10:00 and read at 10:00 gets no envelope.
    /// </summary>
    private static ManualTransferKeyEnvelope? Envelope(in ManualTransferRow row)
    {
        if (
            row.E2eJson is null
            || row.Status != "pending"
            || !DateTimeOffset.TryParse(row.ExpiresAtUtc, out var expiresAt)
            || expiresAt <= DateTimeOffset.UtcNow
        )
            return null;
        return EnvelopeJson(row.E2eJson);
    }

    /// <summary>
    /// Public so other callers can decode raw JSON directly; a null input gives null.
    /// </summary>
    public static ManualTransferKeyEnvelope? EnvelopeJson(string? json)
    {
        if (json is null)
            return null;
        try
        {
            // Decodes the UTF-8 bytes of the stored JSON through the protocol decoder, using the
            // fixed bound passed here.
            return ManualTransferE2eProtocol.Decode<ManualTransferKeyEnvelope>(
                Encoding.UTF8.GetBytes(json), 32768);
        }
        catch (ManualTransferE2eException)
        {
            // A decode failure gives a non-null envelope with null fields, unlike the null
            // returned for a missing envelope, so callers can tell the two cases apart. Exceptions
            // of other types still propagate.
            return new ManualTransferKeyEnvelope(null!, null!);
        }
    }
}

internal static class ManualTransferReplay
{
    /// <summary>Retry is stateless for staged bytes, so compare the caller-visible fingerprint</summary>
    public static bool MatchesRequest(
        in ManualTransferRow transfer,
        string receiverDeviceId,
        string? recipientUserId,
        string originalFileName,
        long sizeBytes,
        string contentHash,
        string? noteText = null
    )
    {
        // A blank or null recipientUserId means a device-addressed request. The stored row must
        // then also be device-addressed, with an ordinally equal device id. Otherwise only
        // RecipientUserId is compared, and the device id is ignored.
        var sameAudience = string.IsNullOrWhiteSpace(recipientUserId)
            ? !transfer.IsContactOffer
              && transfer.ReceiverDeviceId.Equals(receiverDeviceId, StringComparison.Ordinal)
            : string.Equals(
                transfer.RecipientUserId,
                recipientUserId,
                StringComparison.Ordinal
            );
        // File name and note are compared by case, but the hash ignores case, so a hash differing
        // only in letter case still matches. A null note and an empty note count as equal.
        return sameAudience
            && transfer.OriginalFileName.Equals(originalFileName, StringComparison.Ordinal)
            && transfer.SizeBytes == sizeBytes
            && transfer.ContentHash.Equals(contentHash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(transfer.NoteText ?? string.Empty, noteText ?? string.Empty, StringComparison.Ordinal);
    }
}

internal static class ManualTransferSentHistory
{
    internal const string AccountScope = "account";

    private static readonly string StatusExpression =
        "CASE WHEN status = 'pending' AND expires_at_utc <= @now THEN 'expired' ELSE status END";

    /// <summary>
    /// Gives three outcomes. Null, blank or "device" returns null, meaning device scope. "account"
    /// in any case, after trimming, returns AccountScope. Anything else returns an empty string for
    /// the caller to reject, so "  Account " becomes "account" and "all" becomes "".
    /// </summary>
    internal static string? ParseScope(string? scope)
    {
        var normalized = (scope ?? string.Empty).Trim();
        if (normalized.Length == 0 || normalized.Equals("device", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!normalized.Equals(AccountScope, StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return AccountScope;
    }

    internal static async Task<List<ManualTransferRecord>> ListAsync(
        DbConnection connection,
        string userId,
        string deviceId,
        bool accountScope,
        int limit,
        IReadOnlyList<string> requestedIds,
        DateTimeOffset now)
    {
        await using var command = connection.CreateCommand();
        // Builds placeholders @id0 to @idN-1 whose values are bound later, so ids never enter the
        // SQL text. An empty list adds no filter.
        var idFilter = requestedIds.Count == 0
            ? string.Empty
            : " AND id IN (" + string.Join(", ", requestedIds.Select((_, i) => $"@id{i}")) + ")";
        // Account scope with ids returns every matching non-batch row of the user, with no limit.
        // Account scope without ids takes up to @limit rows from this device plus up to @limit
        // from other devices with a non-empty sender id, so a limit of 20 can return 40 rows.
        // Device scope is capped only when no ids are given.
        command.CommandText = accountScope && requestedIds.Count > 0
            ? $"""
            SELECT {ManualTransferQueries.RowColumns(StatusExpression)}
            FROM manual_transfers
            WHERE user_id = @userId
              AND batch_id IS NULL{idFilter}
            ORDER BY created_at_utc DESC;
            """
            : accountScope
                ? $"""
                SELECT {ManualTransferQueries.RowColumns(StatusExpression)}
                FROM manual_transfers
                WHERE user_id = @userId
                  AND batch_id IS NULL
                  AND (id IN (SELECT id FROM manual_transfers
                               WHERE sender_device_id = @deviceId AND user_id = @userId AND batch_id IS NULL
                               ORDER BY created_at_utc DESC LIMIT @limit)
                       OR id IN (SELECT id FROM manual_transfers
                               WHERE sender_device_id <> @deviceId AND sender_device_id <> '' AND user_id = @userId AND batch_id IS NULL
                               ORDER BY created_at_utc DESC LIMIT @limit))
                ORDER BY created_at_utc DESC;
                """
                : $"""
                SELECT {ManualTransferQueries.RowColumns(StatusExpression)}
                FROM manual_transfers
                WHERE sender_device_id = @deviceId
                  AND user_id = @userId
                  AND batch_id IS NULL{idFilter}
                ORDER BY created_at_utc DESC
                {(requestedIds.Count == 0 ? "LIMIT @limit" : string.Empty)};
                """;
        command.AddParam("@deviceId", deviceId);
        command.AddParam("@userId", userId);
        // Bound in the same "O" format that StatusExpression compares against.
        command.AddParam("@now", now.UtcDateTime.ToString("O"));
        // @limit is bound only in the cases whose SQL references it.
        if (requestedIds.Count == 0)
            command.AddParam("@limit", limit);
        for (var i = 0; i < requestedIds.Count; i++)
            command.AddParam($"@id{i}", requestedIds[i]);
        var transfers = new List<ManualTransferRecord>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The status has already been rewritten to 'expired' in SQL, so Envelope also
            // withholds the key for overdue rows. ForSender then hides the receiving device of
            // contact offers.
            var row = ManualTransferProjection.ReadRow(reader);
            transfers.Add(ManualTransferProjection.ForSender(row));
        }
        return transfers;
    }
}
