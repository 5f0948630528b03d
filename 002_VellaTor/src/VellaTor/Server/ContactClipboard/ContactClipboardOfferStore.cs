using System.Data.Common;
using System.Globalization;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

/// <summary>
/// Contact Clipboard offers (<c>contact_clipboard_offers</c>, migrations 80/86/113) and the
/// deletion obligations of their encrypted payloads (<c>contact_clipboard_offer_deletions</c>).
/// An offer is open while "staging", "pending" or "claimed"; every other state is terminal and
/// stamps <c>terminal_at_utc</c>. Whenever an offer ends with a payload still stored, a deletion
/// obligation for its blob is queued in the same transaction, so no payload outlives its offer.
/// This part holds the lifecycle the maintenance sweep and key-set changes drive.
/// </summary>
internal static partial class ContactClipboardOfferStore
{
    /// <summary>How long a claimed deletion obligation is reserved for the sweep that claimed it.</summary>
    internal static readonly TimeSpan DeletionClaimLease = TimeSpan.FromMinutes(5);

    /// <summary>Ended offers (and completed obligations) are kept this long, then purged.</summary>
    internal static readonly TimeSpan TombstoneRetention = TimeSpan.FromDays(30);

    private static readonly TimeSpan MaxDeletionBackoff = TimeSpan.FromHours(6);

    /// <summary>
    /// Ends offers whose time ran out: a pending or staging offer past its expiry becomes
    /// "expired", a claimed offer past its claim deadline without a receipt becomes
    /// "apply_unknown". Returns how many offers changed.
    /// </summary>
    internal static async Task<int> SweepStateAsync(
        string dbPath,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var nowMs = nowUtc.ToUnixTimeMilliseconds();
        var expired = await EndOffersAsync(db, tx,
            "state IN ('staging', 'pending') AND expires_at_unix_ms <= @now_ms",
            "expired", nowUtc, cancellationToken, ("@now_ms", nowMs));
        var unknown = await EndOffersAsync(db, tx,
            "state = 'claimed' AND claim_deadline_unix_ms IS NOT NULL AND claim_deadline_unix_ms <= @now_ms",
            "apply_unknown", nowUtc, cancellationToken, ("@now_ms", nowMs));
        await tx.CommitAsync(cancellationToken);
        return expired + unknown;
    }

    /// <summary>
    /// Ends every open offer the owner sends or receives as "invalidated_key", in the caller's
    /// transaction: after a key-set change none of them can be opened any more.
    /// </summary>
    internal static Task<int> InvalidateForOwnerAsync(
        DbConnection db,
        DbTransaction tx,
        string ownerUserId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default) =>
        EndOffersAsync(db, tx,
            "state IN ('staging', 'pending', 'claimed') AND (sender_user_id = @owner OR recipient_user_id = @owner)",
            "invalidated_key", nowUtc, cancellationToken, ("@owner", ownerUserId));

    /// <summary>
    /// Takes up to <paramref name="take"/> due, unfinished deletion obligations (not held by an
    /// active staging writer) and reserves each for <see cref="DeletionClaimLease"/>, so a
    /// concurrent sweep does not take them too. Each returned obligation carries its new attempt
    /// count.
    /// </summary>
    internal static async Task<IReadOnlyList<ContactClipboardDeletionObligation>> ClaimDueDeletionsAsync(
        string dbPath,
        DateTimeOffset nowUtc,
        int take,
        CancellationToken cancellationToken = default)
    {
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        var due = new List<ContactClipboardDeletionObligation>();
        await using (var select = db.Command(tx,
            """
            SELECT relay_domain, offer_id, blob_name, ciphertext_length, attempt_count, storage_session_id
            FROM contact_clipboard_offer_deletions
            WHERE completed_at_utc IS NULL
              AND due_at_utc <= @now
              AND next_attempt_at_utc <= @now
              AND (writer_lease_until_utc IS NULL OR writer_lease_until_utc <= @now)
            ORDER BY next_attempt_at_utc, blob_name
            LIMIT @take;
            """,
            ("@now", now), ("@take", Math.Clamp(take, 1, 1000))))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                due.Add(new ContactClipboardDeletionObligation(
                    reader.GetString(0),
                    Guid.Parse(reader.GetString(1)),
                    reader.GetString(2),
                    reader.GetI64(3),
                    reader.GetI32(4),
                    reader.IsDBNull(5) ? null! : reader.GetString(5)));
            }
        }

        var claimed = new List<ContactClipboardDeletionObligation>(due.Count);
        foreach (var obligation in due)
        {
            await using var claim = db.Command(tx,
                """
                UPDATE contact_clipboard_offer_deletions
                SET attempt_count = attempt_count + 1, next_attempt_at_utc = @lease, updated_at_utc = @now
                WHERE relay_domain = @relay AND offer_id = @offer AND blob_name = @blob
                  AND completed_at_utc IS NULL AND attempt_count = @attempts;
                """,
                ("@lease", Stamp(nowUtc + DeletionClaimLease)), ("@now", now),
                ("@relay", obligation.RelayDomain), ("@offer", OfferIdText(obligation.OfferId)),
                ("@blob", obligation.BlobName), ("@attempts", obligation.AttemptCount));
            if (await claim.ExecuteNonQueryAsync(cancellationToken) == 1)
            {
                claimed.Add(obligation with { AttemptCount = obligation.AttemptCount + 1 });
            }
        }

        await tx.CommitAsync(cancellationToken);
        return claimed;
    }

    /// <summary>Records a verified payload deletion on the obligation and on its offer.</summary>
    internal static async Task CompleteDeletionAsync(
        string dbPath,
        ContactClipboardDeletionObligation obligation,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var now = Stamp(nowUtc);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        await using (var done = db.Command(tx,
            """
            UPDATE contact_clipboard_offer_deletions
            SET completed_at_utc = @now, writer_token = NULL, writer_lease_until_utc = NULL,
                last_error_code = NULL, updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND blob_name = @blob AND completed_at_utc IS NULL;
            UPDATE contact_clipboard_offers
            SET payload_deleted_at_utc = COALESCE(payload_deleted_at_utc, @now), updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND blob_name = @blob;
            """,
            ("@now", now), ("@relay", obligation.RelayDomain),
            ("@offer", OfferIdText(obligation.OfferId)), ("@blob", obligation.BlobName)))
        {
            await done.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Puts a failed deletion back for a later sweep, after a backoff that doubles per attempt
    /// (one minute, two, four ... at most six hours).
    /// </summary>
    internal static async Task FailDeletionAsync(
        string dbPath,
        ContactClipboardDeletionObligation obligation,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var exponent = Math.Clamp(obligation.AttemptCount - 1, 0, 20);
        var backoff = TimeSpan.FromMinutes(Math.Pow(2, exponent));
        if (backoff > MaxDeletionBackoff)
            backoff = MaxDeletionBackoff;
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var failed = db.Command(null,
            """
            UPDATE contact_clipboard_offer_deletions
            SET next_attempt_at_utc = @next, last_error_code = 'delete_failed', updated_at_utc = @now
            WHERE relay_domain = @relay AND offer_id = @offer AND blob_name = @blob AND completed_at_utc IS NULL;
            """,
            ("@next", Stamp(nowUtc + backoff)), ("@now", Stamp(nowUtc)),
            ("@relay", obligation.RelayDomain), ("@offer", OfferIdText(obligation.OfferId)),
            ("@blob", obligation.BlobName));
        await failed.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Purges ended offers whose payload is gone once <see cref="TombstoneRetention"/> has passed,
    /// with the completed obligations of the same age. Returns how many offers were purged.
    /// </summary>
    internal static async Task<int> DeleteExpiredTombstonesAsync(
        string dbPath,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        var cutoff = Stamp(nowUtc - TombstoneRetention);
        await using var db = ServerDb.Create(dbPath);
        await db.OpenAsync(cancellationToken);
        await using var tx = await db.BeginTransactionAsync(cancellationToken);
        int purged;
        await using (var offers = db.Command(tx,
            """
            DELETE FROM contact_clipboard_offers
            WHERE terminal_at_utc IS NOT NULL AND terminal_at_utc <= @cutoff
              AND (blob_name IS NULL OR payload_deleted_at_utc IS NOT NULL)
              AND NOT EXISTS (SELECT 1 FROM contact_clipboard_offer_deletions d
                              WHERE d.relay_domain = contact_clipboard_offers.relay_domain
                                AND d.offer_id = contact_clipboard_offers.offer_id
                                AND d.completed_at_utc IS NULL);
            """,
            ("@cutoff", cutoff)))
        {
            purged = await offers.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var obligations = db.Command(tx,
            "DELETE FROM contact_clipboard_offer_deletions WHERE completed_at_utc IS NOT NULL AND completed_at_utc <= @cutoff;",
            ("@cutoff", cutoff)))
        {
            await obligations.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        return purged;
    }

    /// <summary>
    /// Relay bytes the user's sent offers still occupy: every stored payload not yet deleted,
    /// whether its offer is open or already ended.
    /// </summary>
    internal static long GetRetainedBytes(string dbPath, string userId)
    {
        using var db = ServerDb.Create(dbPath);
        db.Open();
        using var command = db.Command(null,
            """
            SELECT COALESCE(SUM(ciphertext_length), 0)
            FROM contact_clipboard_offers
            WHERE sender_user_id = @user AND blob_name IS NOT NULL AND payload_deleted_at_utc IS NULL;
            """,
            ("@user", userId));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds the blob names the orphan sweep must not touch: payloads of offers not yet deleted and
    /// blobs whose deletion obligation (or staging write) is still open.
    /// </summary>
    internal static async Task AddProtectedBlobNamesAsync(
        DbConnection db,
        HashSet<string> names,
        CancellationToken cancellationToken = default)
    {
        await using var query = db.Command(null,
            """
            SELECT blob_name FROM contact_clipboard_offers
            WHERE blob_name IS NOT NULL AND payload_deleted_at_utc IS NULL
            UNION
            SELECT blob_name FROM contact_clipboard_offer_deletions WHERE completed_at_utc IS NULL;
            """);
        await using var reader = await query.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            names.Add(reader.GetString(0));
        }
    }

    /// <summary>
    /// Ends the matching open offers as <paramref name="endState"/> (terminal stamp, revision
    /// bump) and queues the deletion of each stored payload, all in the caller's transaction.
    /// </summary>
    private static async Task<int> EndOffersAsync(
        DbConnection db,
        DbTransaction tx,
        string openOfferFilter,
        string endState,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] filterParameters)
    {
        var ending = new List<(string Relay, string OfferId, string? Blob, string Sender, string Recipient, long Length)>();
        await using (var select = db.Command(tx,
            "SELECT relay_domain, offer_id, blob_name, sender_user_id, recipient_user_id, ciphertext_length\n" +
            "FROM contact_clipboard_offers WHERE " + openOfferFilter + ";",
            filterParameters))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                ending.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetI64(5)));
            }
        }

        var now = Stamp(nowUtc);
        var changed = 0;
        foreach (var offer in ending)
        {
            await using (var end = db.Command(tx,
                """
                UPDATE contact_clipboard_offers
                SET state = @state, revision = revision + 1, terminal_at_utc = @now, updated_at_utc = @now
                WHERE relay_domain = @relay AND offer_id = @offer AND state IN ('staging', 'pending', 'claimed');
                """,
                ("@state", endState), ("@now", now), ("@relay", offer.Relay), ("@offer", offer.OfferId)))
            {
                if (await end.ExecuteNonQueryAsync(cancellationToken) != 1)
                {
                    continue;
                }
            }

            changed++;
            if (offer.Blob is null)
            {
                continue;
            }

            // An obligation that already exists (a staging write's) is made due now, keeping its
            // writer so an unfinished upload session is still aborted before the delete.
            await using var queue = db.Command(tx,
                """
                INSERT INTO contact_clipboard_offer_deletions
                    (relay_domain, offer_id, blob_name, sender_user_id, recipient_user_id, ciphertext_length,
                     due_at_utc, attempt_count, next_attempt_at_utc, created_at_utc, updated_at_utc)
                VALUES (@relay, @offer, @blob, @sender, @recipient, @length, @now, 0, @now, @now, @now)
                ON CONFLICT (relay_domain, offer_id, blob_name) DO UPDATE SET
                    due_at_utc = excluded.due_at_utc,
                    next_attempt_at_utc = excluded.next_attempt_at_utc,
                    updated_at_utc = excluded.updated_at_utc
                WHERE contact_clipboard_offer_deletions.completed_at_utc IS NULL;
                """,
                ("@relay", offer.Relay), ("@offer", offer.OfferId), ("@blob", offer.Blob),
                ("@sender", offer.Sender), ("@recipient", offer.Recipient), ("@length", offer.Length),
                ("@now", now));
            await queue.ExecuteNonQueryAsync(cancellationToken);
        }

        return changed;
    }


    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static string OfferIdText(Guid offerId) => offerId.ToString("D");
}
