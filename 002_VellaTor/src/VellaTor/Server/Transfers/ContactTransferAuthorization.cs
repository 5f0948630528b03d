/*
 * Decides whether one user may offer a transfer to another and, if so, returns both display names.
 * It first reads the relationship rows in both directions: a block from either side wins, and both
 * sides must be active. Two quota checks follow. They count unexpired pending transfers addressed
 * to the account rather than to a device, plus contact batches still preparing or offered. One
 * check covers the sender–recipient pair; the other covers the recipient's whole inbox, by count
 * and by bytes including the incoming offer. Every command joins the optional transaction, which
 * may be null.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using Microsoft.Data.Sqlite;
namespace VellaTor.Server.Transfers;

/// <summary>Verdict plus the users' display names.</summary>
internal readonly record struct ContactTransferAuthorizationResult(
    ContactTransferVerdict Verdict,
    string? SenderDisplayName,
    string? RecipientDisplayName)
{
    /// <summary>
    /// True for the Authorized verdict alone; every refusal verdict yields false.
    /// </summary>
    public bool IsAuthorized => Verdict is ContactTransferVerdict.Authorized;
}

/// <summary>
/// Purpose-scoped authorization for ordinary account-to-account transfers.
/// It intentionally does not create device discovery, grant share-link management,
/// or imply broader account access.
/// </summary>
internal static class ContactTransferAuthorization
{
    public const int MaxPendingOffersPerRelationship = 20;
    public const int MaxPendingOffersPerRecipient = 200;
    /// <summary>
    /// The L suffix keeps the product in long; it equals 2,147,483,648 bytes, one more than
    /// int.MaxValue.
    /// </summary>
    public const long MaxPendingOfferBytesPerRecipient = 2L * 1024 * 1024 * 1024;

    public static async Task<ContactTransferAuthorizationResult> AuthorizeAsync(
        DbConnection connection,
        string senderUserId,
        string recipientUserId,
        long incomingSizeBytes,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default,
        DbTransaction? transaction = null)
    {
        await using var relationshipCommand = connection.CreateCommand();
        relationshipCommand.Transaction = transaction;
        relationshipCommand.CommandText = """
            SELECT owner_user_id, status
            FROM contact_relationships
            WHERE (owner_user_id = @sender AND contact_user_id = @recipient)
               OR (owner_user_id = @recipient AND contact_user_id = @sender);
            """;
        relationshipCommand.AddParam("@sender", senderUserId);
        relationshipCommand.AddParam("@recipient", recipientUserId);

        // Each side's status comes from the row that side owns, and a later row for the same side
        // overwrites an earlier one. If sender and recipient are the same id, every row lands on
        // senderSide, recipientSide stays null and the active check refuses.
        string? senderSide = null;
        string? recipientSide = null;
        await using (var reader = await relationshipCommand.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var owner = reader.GetString(0);
                var status = reader.GetString(1);
                if (string.Equals(owner, senderUserId, StringComparison.Ordinal))
                    senderSide = status;
                else
                    recipientSide = status;
            }
        }

        // Checked before the active test, so sender active with recipient blocked gives Blocked,
        // not NotAuthorized.
        if (string.Equals(senderSide, "blocked", StringComparison.Ordinal)
            || string.Equals(recipientSide, "blocked", StringComparison.Ordinal))
            return new(ContactTransferVerdict.Blocked, null, null);

        // Both statuses must be exactly "active"; a missing row leaves null, and null or any other
        // status gives NotAuthorized.
        if (!string.Equals(senderSide, "active", StringComparison.Ordinal)
            || !string.Equals(recipientSide, "active", StringComparison.Ordinal))
            return new(ContactTransferVerdict.NotAuthorized, null, null);

        // The round-trip "O" text is compared as a string against expires_at_utc in both count
        // queries.
        var nowStamp = nowUtc.UtcDateTime.ToString("O");
        await using var relationshipCountCommand = connection.CreateCommand();
        relationshipCountCommand.Transaction = transaction;
        relationshipCountCommand.CommandText = """
            SELECT COUNT(*) FROM (
            SELECT id FROM manual_transfers
            WHERE user_id = @sender
              AND recipient_user_id = @recipient
              AND receiver_device_id = ''
              AND status = 'pending'
              AND expires_at_utc > @now
            UNION ALL SELECT batch_id FROM manual_contact_batches
            WHERE sender_user_id=@sender AND recipient_user_id=@recipient
                AND status IN ('preparing','offered') AND expires_at_utc>@now
            ) offers;
            """;
        relationshipCountCommand.AddParam("@sender", senderUserId);
        relationshipCountCommand.AddParam("@recipient", recipientUserId);
        relationshipCountCommand.AddParam("@now", nowStamp);
        // The check uses >=, so 19 existing offers still admit one more, making 20, while 20
        // existing offers refuse the next.
        if (Convert.ToInt64(await relationshipCountCommand.ExecuteScalarAsync(cancellationToken)) >= MaxPendingOffersPerRelationship)
            return new(ContactTransferVerdict.OfferLimitReached, null, null);

        await using var recipientInboxCommand = connection.CreateCommand();
        recipientInboxCommand.Transaction = transaction;
        // COALESCE turns the SUM over no rows into 0, so GetI64 reads a number when the inbox is
        // empty; batch sizes count by total_wire_bytes.
        recipientInboxCommand.CommandText = """
            SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM (
            SELECT size_bytes FROM manual_transfers
            WHERE recipient_user_id = @recipient
              AND receiver_device_id = ''
              AND status = 'pending'
              AND expires_at_utc > @now
            UNION ALL SELECT total_wire_bytes AS size_bytes FROM manual_contact_batches
            WHERE recipient_user_id=@recipient AND status IN ('preparing','offered') AND expires_at_utc>@now
            ) offers;
            """;
        recipientInboxCommand.AddParam("@recipient", recipientUserId);
        recipientInboxCommand.AddParam("@now", nowStamp);
        await using (var readerInbox = await recipientInboxCommand.ExecuteReaderAsync(cancellationToken))
        if (await readerInbox.ReadAsync(cancellationToken))
        {
            var count = readerInbox.GetI64(0);
            var bytes = readerInbox.GetI64(1);
            // The byte cap counts the incoming offer but the count cap does not: 1.5 GiB pending
            // plus a 600 MiB offer is 2.1 GiB, over 2 GiB, so it is refused.
            if (count >= MaxPendingOffersPerRecipient
                || bytes + incomingSizeBytes > MaxPendingOfferBytesPerRecipient)
                return new(ContactTransferVerdict.OfferLimitReached, null, null);
        }

        // Names are read only once every check has passed; a missing user or a blank name yields
        // null, and other names are trimmed.
        await using var displayNameCommand = connection.CreateCommand();
        displayNameCommand.Transaction = transaction;
        displayNameCommand.CommandText = """
            SELECT id, display_name
            FROM users
            WHERE id = @sender OR id = @recipient;
            """;
        displayNameCommand.AddParam("@sender", senderUserId);
        displayNameCommand.AddParam("@recipient", recipientUserId);
        string? senderName = null;
        string? recipientName = null;
        await using var nameReader = await displayNameCommand.ExecuteReaderAsync(cancellationToken);
        while (await nameReader.ReadAsync(cancellationToken))
        {
            var id = nameReader.GetString(0);
            var name = nameReader.IsDBNull(1) ? null : nameReader.GetString(1);
            if (string.Equals(id, senderUserId, StringComparison.Ordinal))
                senderName = name;
            else
                recipientName = name;
        }

        return new(
            ContactTransferVerdict.Authorized,
            string.IsNullOrWhiteSpace(senderName) ? null : senderName.Trim(),
            string.IsNullOrWhiteSpace(recipientName) ? null : recipientName.Trim());
    }
}
