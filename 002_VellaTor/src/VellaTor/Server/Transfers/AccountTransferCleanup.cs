/*
 * Removes a user's transfer data inside one transaction and reports which stored payload blobs no
 * table references any more. The inner DeleteAsync first makes the transaction a writer and passes
 * the account to the batch-slot and contact-batch stores. It then deletes the user's sent contact
 * batches and gathers the blob names on the user's rows, before deleting or detaching those rows.
 * Only after that does it ask, blob by blob, whether anything still names each one, and it queues
 * each unreferenced blob's payload rows with RelayPayloadDeletionStore in the same transaction.
 * With ownedOnly set, only rows the user owns are removed; otherwise transfers addressed to the
 * user are detached and the user's email is scrubbed from share records.
 */
using System.Data.Common;
using VellaTor.Core.Data;
using Microsoft.Data.Sqlite;
namespace VellaTor.Server.Transfers;

/// <summary>Deletes account-owned transfer rows and delegates payloads to the small relay-deletion queue.</summary>
internal static class AccountTransferCleanup
{
    /// <summary>
    /// Written into recipient_user_id of transfers that were addressed to the deleted user, in
    /// place of the user's id, so those rows stay but no longer name the account.
    /// </summary>
    internal const string DeletedRecipient = "deleted-recipient";

    /// <summary>
    /// Used when ownedOnly is set: the same deletes as the full script, except that notes are
    /// matched only through transfers and links the user owns, not by author or through received
    /// transfers, and no rows addressed to the user are rewritten or scrubbed.
    /// </summary>
    private const string OwnedOnlyCleanup = """
        DELETE FROM manual_transfer_notes
        WHERE transfer_id IN (SELECT id FROM manual_transfers WHERE user_id = @user);
        DELETE FROM share_link_notes
        WHERE share_link_id IN (
            SELECT id FROM share_links WHERE user_id = @user
            UNION SELECT link_id FROM share_link_finalizations WHERE user_id = @user
        );
        DELETE FROM share_events WHERE share_link_id IN (
            SELECT id FROM share_links WHERE user_id = @user
            UNION SELECT link_id FROM share_link_finalizations WHERE user_id = @user
        );
        DELETE FROM share_link_finalizations
        WHERE user_id = @user OR link_id IN (SELECT id FROM share_links WHERE user_id = @user);
        DELETE FROM share_links WHERE user_id = @user;
        DELETE FROM manual_transfers WHERE user_id = @user;
        DELETE FROM manual_transfer_batches WHERE user_id = @user;
        """;

    /// <summary>Deletes account-owned rows and returns blobs that are unreferenced after the transaction commits.</summary>
    internal static async Task<IReadOnlyList<string>> DeleteAsync(
        string dbPath,
        string userId,
        DateTimeOffset nowUtc,
        bool ownedOnly = false)
    {
        // Owns its connection and transaction; if the inner call throws, the transaction is
        // disposed without commit and rolls back, so no partial deletion and no queued payload
        // deletions survive.
        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        var blobs = await DeleteAsync(connection, transaction, userId, nowUtc, ownedOnly);
        await transaction.CommitAsync();
        return blobs;
    }

    internal static async Task<IReadOnlyList<string>> DeleteAsync(
        DbConnection connection,
        DbTransaction transaction,
        string userId,
        DateTimeOffset nowUtc,
        bool ownedOnly = false)
    {
        // Rejects a null, empty or whitespace id before anything touches the database, since every
        // statement below filters on @user.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        await using (var accountLock = connection.CreateCommand())
        {
            accountLock.Transaction = transaction;
            // A no-op update makes the transaction a writer before any reads, so another writer
            // cannot change these rows between the candidate reads and the deletes that act on
            // them.
            accountLock.CommandText = "UPDATE users SET id=id WHERE id=@user;";
            accountLock.AddParam("@user", userId);
            await accountLock.ExecuteNonQueryAsync();
        }

        // Both stores run before the contact-batch rows below are deleted, in the same
        // transaction, so those rows are still present when they run; ownedOnly is passed on
        // unchanged.
        await ManualTransferBatchSlotStore.EnqueueAccountDeletionAsync(
            connection,
            transaction,
            userId,
            nowUtc,
            ownedOnly: ownedOnly);
        await ManualContactBatchLifecycle.InvalidateOwnerAsync(
            connection,
            transaction,
            userId,
            nowUtc,
            ownedOnly);

        await using (var accountLock = connection.CreateCommand())
        {
            accountLock.Transaction = transaction;
            // Sent contact batches, their lookup rows and sender recovery rows are deleted in both
            // modes; a lookup row goes if the user owns it or if it belongs to a batch the user
            // sent.
            accountLock.CommandText = """
                DELETE FROM manual_batch_sender_recovery WHERE owner_user_id=@user;
                DELETE FROM manual_contact_batch_lookup WHERE owner_user_id=@user
                    OR batch_id IN (SELECT batch_id FROM manual_contact_batches WHERE sender_user_id=@user);
                DELETE FROM manual_contact_batches WHERE sender_user_id=@user;
                """;
            accountLock.AddParam("@user", userId);
            await accountLock.ExecuteNonQueryAsync();
            // Received batches are kept but get an erase deadline 30 days out, which can only move
            // earlier: an existing deadline 10 days away stays, while one 60 days away, or none,
            // becomes 30 days. The command is reused, so @user is still bound.
            if (!ownedOnly)
            {
                accountLock.CommandText = """
                    UPDATE manual_contact_batches SET metadata_erase_after_utc=@erase
                    WHERE recipient_user_id=@user AND (metadata_erase_after_utc IS NULL OR metadata_erase_after_utc>@erase);
                    """;
                accountLock.AddParam("@erase", nowUtc.AddDays(30).UtcDateTime.ToString("O"));
                await accountLock.ExecuteNonQueryAsync();
            }
        }

        // candidates holds distinct names under ordinal comparison, while payloads keeps every
        // referencing row with its owner and size.
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        var payloads = new List<(string Blob, string? Sender, long Size)>();
        await using (var accountLock = connection.CreateCommand())
        {
            accountLock.Transaction = transaction;
            // UNION ALL keeps one row per referencing row, so a blob named by two rows yields two
            // payload entries; received transfers are included both by recipient and by a device
            // the user owns.
            accountLock.CommandText = """
                SELECT stored_file_name,user_id,size_bytes FROM manual_transfers
                WHERE user_id=@user OR recipient_user_id=@user
                   OR receiver_device_id IN (SELECT id FROM devices WHERE user_id=@user)
                UNION ALL
                SELECT stored_file_name,user_id,size_bytes FROM share_links WHERE user_id=@user
                UNION ALL
                SELECT stored_file_name,user_id,size_bytes FROM share_link_finalizations
                WHERE user_id=@user OR link_id IN (SELECT id FROM share_links WHERE user_id=@user);
                """;
            accountLock.AddParam("@user", userId);
            await using var reader = await accountLock.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // A null or blank stored name carries no blob and is skipped, here and in the
                // candidate read.
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                    payloads.Add((
                        reader.GetString(0),
                        reader.IsDBNull(1) ? null : reader.GetString(1),
                        reader.GetInt64(2)));
            }
        }

        await using (var accountLock = connection.CreateCommand())
        {
            accountLock.Transaction = transaction;
            // Same row set as the payload query, but as UNION-deduplicated names only; both reads
            // must run before the deletes, because the deletes and the stored_file_name blanking
            // remove the rows that name these blobs.
            accountLock.CommandText = """
                SELECT stored_file_name FROM manual_transfers
                WHERE user_id = @user OR recipient_user_id = @user
                   OR receiver_device_id IN (SELECT id FROM devices WHERE user_id = @user)
                UNION
                SELECT stored_file_name FROM share_links WHERE user_id = @user
                UNION
                SELECT stored_file_name FROM share_link_finalizations
                WHERE user_id = @user OR link_id IN (SELECT id FROM share_links WHERE user_id = @user);
                """;
            accountLock.AddParam("@user", userId);
            await using var reader = await accountLock.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                {
                    candidates.Add(reader.GetString(0));
                }
            }
        }

        await using (var accountLock = connection.CreateCommand())
        {
            accountLock.Transaction = transaction;
            // The full script also detaches received transfers: the recipient becomes
            // DeletedRecipient, device fields and the stored name are blanked, and a pending offer
            // becomes declined with @now as its decline time. Both CASE expressions read the
            // status from before this UPDATE. Batches aimed at the user's devices are cancelled,
            // and share records whose recipient email matches the user's, compared in lower case,
            // lose that email.
            accountLock.CommandText = ownedOnly ? OwnedOnlyCleanup : $$"""
                DELETE FROM manual_transfer_notes
                WHERE author_user_id = @user OR transfer_id IN (
                    SELECT id FROM manual_transfers
                    WHERE user_id = @user OR recipient_user_id = @user
                       OR receiver_device_id IN (SELECT id FROM devices WHERE user_id = @user)
                );
                DELETE FROM share_link_notes
                WHERE author_user_id = @user OR share_link_id IN (
                    SELECT id FROM share_links WHERE user_id = @user
                    UNION SELECT link_id FROM share_link_finalizations WHERE user_id = @user
                );
                DELETE FROM share_events WHERE share_link_id IN (
                    SELECT id FROM share_links WHERE user_id = @user
                    UNION SELECT link_id FROM share_link_finalizations WHERE user_id = @user
                );
                DELETE FROM share_link_finalizations
                WHERE user_id = @user OR link_id IN (SELECT id FROM share_links WHERE user_id = @user);
                DELETE FROM share_links WHERE user_id = @user;
                DELETE FROM manual_transfers WHERE user_id = @user;
                DELETE FROM manual_transfer_batches WHERE user_id = @user;

                UPDATE manual_transfers
                SET recipient_user_id = @departed,
                    recipient_display_name = NULL,
                    receiver_device_id = '', receiver_device_name = '',
                    stored_file_name = '',
                    status = CASE WHEN status = 'pending' THEN 'declined' ELSE status END,
                    offer_declined_at_utc = CASE WHEN status = 'pending' THEN @now ELSE offer_declined_at_utc END
                WHERE recipient_user_id = @user
                   OR receiver_device_id IN (SELECT id FROM devices WHERE user_id = @user);
                UPDATE manual_transfer_batches
                SET receiver_device_id = '', status = 'cancelled'
                WHERE receiver_device_id IN (SELECT id FROM devices WHERE user_id = @user);

                UPDATE share_events SET recipient_email = NULL, ip_hash = NULL
                WHERE LOWER(recipient_email) IN (SELECT LOWER(email) FROM users WHERE id = @user);
                UPDATE share_links SET recipient_email = NULL
                WHERE LOWER(recipient_email) IN (SELECT LOWER(email) FROM users WHERE id = @user);
                UPDATE share_link_finalizations SET recipient_email = NULL
                WHERE LOWER(recipient_email) IN (SELECT LOWER(email) FROM users WHERE id = @user);
                """;
            // @departed and @now are bound in both modes; the owned-only script does not refer to
            // them.
            accountLock.AddParam("@user", userId);
            accountLock.AddParam("@departed", DeletedRecipient);
            accountLock.AddParam("@now", nowUtc.UtcDateTime.ToString("O"));
            await accountLock.ExecuteNonQueryAsync();
        }

        var unreferenced = new List<string>();
        await using (var references = connection.CreateCommand())
        {
            references.Transaction = transaction;
            // Runs after the deletes, so only references that survive them count; a durable upload
            // reservation holds a blob unless its status is released. A row comes back only when
            // some reference exists, so ExecuteScalarAsync yields null for an unreferenced blob.
            references.CommandText = """
                SELECT 1 WHERE
                    EXISTS (SELECT 1 FROM manual_transfers WHERE stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM share_links WHERE stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM share_link_finalizations WHERE stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM staged_blobs WHERE stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM file_records WHERE stored_file_name = @blob OR delta_stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM upload_session_chunks WHERE blob_name = @blob) OR
                    EXISTS (SELECT 1 FROM sync_package_objects WHERE stored_file_name = @blob) OR
                    EXISTS (SELECT 1 FROM contact_clipboard_offers WHERE blob_name = @blob) OR
                    EXISTS (SELECT 1 FROM contact_clipboard_offer_deletions WHERE blob_name = @blob) OR
                    EXISTS (SELECT 1 FROM manual_contact_batch_slots WHERE blob_name = @blob) OR
                    EXISTS (SELECT 1 FROM durable_upload_reservations WHERE payload_blob_name = @blob AND status <> 'released');
                """;
            // One command serves every candidate, with @blob rebound on each pass.
            var blobParameter = references.AddParam("@blob", string.Empty);
            foreach (var blob in candidates)
            {
                blobParameter.Value = blob;
                // If the user's share link and a file record both name blob X, the share link is
                // gone but the file record still matches, so X is neither returned nor queued.
                if (await references.ExecuteScalarAsync() == null)
                {
                    unreferenced.Add(blob);
                }
            }
        }

        var unreferencedSet = new HashSet<string>(unreferenced, StringComparer.Ordinal);
        // Only payload rows whose blob ended up unreferenced are queued, with the sender and size
        // read before the deletes; duplicate rows from the UNION ALL read each lead to an enqueue
        // call.
        foreach (var item in payloads.Where(item => unreferencedSet.Contains(item.Blob)))
            await RelayPayloadDeletionStore.EnqueueAsync(
                connection,
                transaction,
                item.Blob,
                item.Sender,
                item.Size,
                nowUtc);
        // The names are distinct and come in the candidate set's enumeration order.
        return unreferenced;
    }
}
