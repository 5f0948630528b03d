/*
 * Merges an email-less guest ("ghost") account into a verified account inside one database
 * transaction, after the device-binding proof shows the ghost is the device's current owner. The
 * method first locks both accounts and checks the binding, then reads both participant ids and
 * asks the keyset store which one becomes canonical. After that it optionally retires the ghost's
 * folders and re-homes transfer batches. A single SQL batch then moves every row the ghost owned
 * onto the target and deletes the ghost, and alias rows map the old participant ids onto the
 * canonical one. Any exit before the final commit leaves the transaction uncommitted, so none of
 * the merge's writes persist.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
#pragma warning disable EXTEXP0001

using Microsoft.AspNetCore.RateLimiting;

using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using FastRsync.Core;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;
using System.Runtime.ExceptionServices;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;
using VellaTor.Core.Auth;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using VellaTor.Core.Auth;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.Grafana.Loki;
using Sentry;

internal partial class Program
{
    /// <summary>
    /// Returns NotMerged when there is nothing to merge (lock refused, device already on the
    /// target, ghost row missing or carrying an email), and throws
    /// EmailDeviceBindingDeniedException when the proof does not fit. On success it returns true
    /// together with the retired-folder mappings, which are empty when no rebindable folders were
    /// given.
    /// </summary>
    internal static async Task<GhostMergeOutcome> TryMergeGhostIntoVerifiedUserAsync(
        string dbPath,
        string ghostUserId,
        string targetUserId,
        IReadOnlyList<string>? rebindableFolderIds = null,
        EmailDeviceBindingProof? bindingProof = null)
    {
        // The proof must name the same target as the caller before any database work starts; a
        // proof issued for another account is refused outright.
        if (!string.Equals(bindingProof.TargetUserId, targetUserId, StringComparison.Ordinal))
            throw new EmailDeviceBindingDeniedException();

        await using var connection = ServerDb.Create(dbPath);
        await connection.OpenAsync();
        // For SQLite, deferred: false begins an immediate transaction, so the write lock is taken
        // now rather than at the first write; other providers use their default transaction.
        await using var transaction = connection is Microsoft.Data.Sqlite.SqliteConnection sqlite
            ? sqlite.BeginTransaction(deferred: false)
            : await connection.BeginTransactionAsync();

        // Both account ids are locked together, so the reads and checks below see a state no
        // concurrent merge or binding can change before commit.
        var locked = await ContactClipboardKeysetStore.LockAccountAuthoritiesAsync(
            connection,
            transaction,
            [ghostUserId, targetUserId]);
        // A failed lock is reported as NotMerged rather than as an error, and the uncommitted
        // transaction is simply disposed.
        if (!locked)
            return GhostMergeOutcome.NotMerged;
        // The guard is evaluated inside the same transaction, at the current UTC time, against the
        // proof the caller supplied.
        var binding = await EmailDeviceBindingGuard.CheckAsync(
            connection,
            transaction,
            bindingProof,
            DateTimeOffset.UtcNow);
        if (!binding.Allowed)
            throw new EmailDeviceBindingDeniedException();
        // If the device is already owned by the target, the merge has already happened or was
        // never needed, so nothing is done.
        if (string.Equals(binding.OwnerUserId, targetUserId, StringComparison.Ordinal))
            return GhostMergeOutcome.NotMerged;
        // Any owner other than the ghost or the target means the proof does not tie this device to
        // the ghost being merged.
        if (!string.Equals(binding.OwnerUserId, ghostUserId, StringComparison.Ordinal))
            throw new EmailDeviceBindingDeniedException();

        var ghostEmail = string.Empty;
        var ghostPid = string.Empty;
        {
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "SELECT email, participant_id FROM users WHERE id = @id LIMIT 1;";
            cmd.AddParam("@id", ghostUserId);
            await using var reader = await cmd.ExecuteReaderAsync();
            // A missing ghost row ends the merge without error.
            if (!await reader.ReadAsync()) return GhostMergeOutcome.NotMerged;
            ghostEmail = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            // Only accounts with no email are merged; a ghost that has since gained an email is
            // left alone.
            if (!string.IsNullOrEmpty(ghostEmail))
                return GhostMergeOutcome.NotMerged;
            // An empty or null participant_id falls back to the user id, so ghostPid is never
            // empty.
            ghostPid = !reader.IsDBNull(1) && reader.GetString(1).Length > 0
                ? reader.GetString(1)
                : ghostUserId;
        }

        string targetPidCandidate;
        {
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "SELECT participant_id FROM users WHERE id = @id LIMIT 1;";
            cmd.AddParam("@id", targetUserId);
            // The scalar is null or DBNull when the row or value is absent; "as string" turns both
            // into null, which then falls back to the target's user id like an empty string does.
            var raw = await cmd.ExecuteScalarAsync();
            var text = raw as string;
            targetPidCandidate = text is { Length: > 0 } ? text : targetUserId;
        }

        var now = DateTimeOffset.UtcNow;
        // The keyset store decides which participant id survives, using the same timestamp that is
        // later written on the alias rows.
        var accountMerge = await ContactClipboardKeysetStore.PrepareAccountMergeAsync(
            connection,
            transaction,
            ghostUserId,
            targetUserId,
            ghostPid,
            targetPidCandidate,
            now);
        var canonicalPid = accountMerge.CanonicalParticipantId;
        // survivorPid is whichever id lost: ghostPid "g", target "t" and canonical "t" give
        // survivor "g"; canonical "g" gives survivor "t". A canonical matching neither side leaves
        // survivor as ghostPid.
        var survivorPid = string.Equals(canonicalPid, ghostPid, StringComparison.Ordinal)
            ? targetPidCandidate
            : ghostPid;

        // Folder retirement runs only for a non-empty list and is attributed to the device named
        // in the binding proof.
        IReadOnlyList<VellaTor.Core.Auth.RetiredFolderMapping> retiredFolderMappings =
            rebindableFolderIds is not null && rebindableFolderIds.Count > 0
                ? await RetireGhostFoldersAsync(
                    connection, transaction, ghostUserId, targetUserId,
                    bindingProof.DeviceId, rebindableFolderIds)
                : Array.Empty<VellaTor.Core.Auth.RetiredFolderMapping>();

        {
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // Transfer batches are re-homed on the same connection and transaction before the bulk
            // batch below, and are told whether the account set was kept.
            await VellaTor.Server.Transfers.ManualTransferBatchLifecycle.RehomeAccountAsync(
                connection, transaction, ghostUserId, targetUserId, accountMerge.AccountSetKept);
            // Statement order matters: rows with a unique pairing are deduplicated against the
            // target before being moved, leftovers are deleted afterwards, and child rows tied to
            // the ghost are removed before the rows they point at. The users row goes last, after
            // every reference to it has been moved or dropped.
            cmd.CommandText = """
                UPDATE folder_members
                SET user_id = @target
                WHERE user_id = @ghost
                  AND NOT EXISTS (
                      SELECT 1 FROM folder_members target
                      WHERE target.folder_id = folder_members.folder_id
                        AND target.user_id = @target
                  );
                UPDATE folder_members
                SET status = 'active', removed_at_utc = NULL
                WHERE user_id = @target
                  AND folder_id IN (
                      SELECT folder_id FROM folder_members
                      WHERE user_id = @ghost
                        AND status = 'active'
                        AND removed_at_utc IS NULL
                  );
                DELETE FROM folder_members WHERE user_id = @ghost;
                -- A2-03: issuer attribution follows the account, or the merged owner's pending grants and
                -- open links would read as issued by a departed user and be refused.
                UPDATE folder_members SET issued_by_user_id = @target WHERE issued_by_user_id = @ghost;
                UPDATE invites SET created_by_user_id = @target WHERE created_by_user_id = @ghost;
                UPDATE folders SET user_id = @target WHERE user_id = @ghost;
                UPDATE devices SET user_id = @target WHERE user_id = @ghost;
                UPDATE auth_sessions SET user_id = @target WHERE user_id = @ghost;
                UPDATE auth_access_tokens SET user_id = @target WHERE user_id = @ghost;
                -- Transfers follow the account too. recipient_user_id is the one that loses DATA if it
                -- does not: a file offered to a guest account is listed by GET /manual-transfers/offers on
                -- `recipient_user_id = <session user>`, so after the merge deletes the ghost's users row
                -- the offer matches nobody. It would sit pending, blob protected, until it expired 24h
                -- later, with the sender shown "waiting" and then "expired" and the recipient never told
                -- anything was there. user_id is re-homed for the same reason it is on folders: it is the
                -- account the pending bytes are charged to, and leaving it on a deleted id mis-attributes
                -- the quota of whoever the ghost merged into.
                UPDATE manual_transfers SET recipient_user_id = @target WHERE recipient_user_id = @ghost;
                UPDATE manual_transfers SET user_id = @target WHERE user_id = @ghost;
                -- REV-D1-02: share links follow the account. Revoke and GET /share-links match
                -- user_id = <session user>, so a guest-era link left on the deleted id could never be
                -- revoked or listed, and account cleanup (WHERE user_id = @user) would never remove it.
                DELETE FROM share_link_owner_copies
                WHERE link_id IN (SELECT id FROM share_links WHERE user_id = @ghost);
                DELETE FROM account_key_envelopes WHERE user_id = @ghost;
                UPDATE share_links SET user_id = @target WHERE user_id = @ghost;
                UPDATE share_link_finalizations SET user_id = @target
                WHERE user_id = @ghost
                  AND NOT EXISTS (
                      SELECT 1 FROM share_link_finalizations target
                      WHERE target.user_id = @target
                        AND target.route = share_link_finalizations.route
                        AND (target.idempotency_key = share_link_finalizations.idempotency_key
                             OR (share_link_finalizations.physical_upload_id IS NOT NULL
                                 AND target.physical_upload_id = share_link_finalizations.physical_upload_id))
                  );
                DELETE FROM share_link_finalizations WHERE user_id = @ghost;
                UPDATE durable_upload_reservations SET user_id = @target WHERE user_id = @ghost;
                UPDATE share_link_notes SET author_user_id = @target WHERE author_user_id = @ghost;
                UPDATE manual_transfer_notes SET author_user_id = @target WHERE author_user_id = @ghost;
                INSERT INTO device_account_history (device_id, user_id, released_at_utc)
                SELECT device_id, @target, released_at_utc
                FROM device_account_history
                WHERE user_id = @ghost
                ON CONFLICT (device_id, user_id) DO NOTHING;
                DELETE FROM device_account_history WHERE user_id = @ghost;
                DELETE FROM contacts
                WHERE owner_user_id = @ghost
                  AND EXISTS (
                      SELECT 1 FROM contacts target
                      WHERE target.owner_user_id = @target
                        AND target.contact_user_id = contacts.contact_user_id
                  );
                UPDATE contacts SET owner_user_id = @target WHERE owner_user_id = @ghost;
                DELETE FROM contacts
                WHERE contact_user_id = @ghost
                  AND EXISTS (
                      SELECT 1 FROM contacts target
                      WHERE target.contact_user_id = @target
                        AND target.owner_user_id = contacts.owner_user_id
                  );
                UPDATE contacts SET contact_user_id = @target WHERE contact_user_id = @ghost;
                DELETE FROM contacts WHERE owner_user_id = @ghost OR contact_user_id = @ghost;
                DELETE FROM contacts WHERE owner_user_id = contact_user_id;

                -- The same re-homing for the contacts-v1 store. Without it the ghost's `users` row is
                -- deleted below while contact_relationships keeps pointing at it, so every account that
                -- had the ghost as a contact keeps serving it from GET /me/contacts as an active contact
                -- whose LEFT JOIN users finds nothing — rendered as a raw user-xxxxxxxx that can never be
                -- removed.
                --
                -- The ghost and the verified account are the SAME person, so a relationship BETWEEN them —
                -- which /invites/consume creates reciprocally when the inviter is the account now verifying
                -- — collapses into a self-row the instant either re-homing UPDATE below rewrites its other
                -- side. contact_relationships carries CHECK (owner_user_id <> contact_user_id), evaluated
                -- per row and deferrable on neither backend, so that collapse aborts the merge: the whole
                -- transaction rolls back, but UpsertDeviceAsync has ALREADY committed the device onto the
                -- verified account, so the retry sees previousOwnerUserId == userId, skips the merge and
                -- succeeds — silently stranding every folder the guest had joined. Drop the pair up front;
                -- a trailing self-row sweep cannot run early enough to prevent the abort.
                DELETE FROM contact_relationships
                WHERE (owner_user_id = @ghost AND contact_user_id = @target)
                   OR (owner_user_id = @target AND contact_user_id = @ghost);
                DELETE FROM contact_relationships
                WHERE owner_user_id = @ghost
                  AND EXISTS (
                      SELECT 1 FROM contact_relationships target
                      WHERE target.owner_user_id = @target
                        AND target.contact_user_id = contact_relationships.contact_user_id
                  );
                UPDATE contact_relationships SET owner_user_id = @target WHERE owner_user_id = @ghost;
                DELETE FROM contact_relationships
                WHERE contact_user_id = @ghost
                  AND EXISTS (
                      SELECT 1 FROM contact_relationships target
                      WHERE target.contact_user_id = @target
                        AND target.owner_user_id = contact_relationships.owner_user_id
                  );
                UPDATE contact_relationships SET contact_user_id = @target WHERE contact_user_id = @ghost;
                DELETE FROM contact_relationships WHERE owner_user_id = @ghost OR contact_user_id = @ghost;
                DELETE FROM contact_relationships WHERE owner_user_id = contact_user_id;

                -- Every account whose list this merge rewrote needs a rising snapshotRevision, or a client
                -- holding the old number cannot tell that anything changed. The survivor is bumped here;
                -- the counter lives on `users`, so it is immune to the row deletes above.
                UPDATE users SET contacts_revision = contacts_revision + 1 WHERE id = @target;
                UPDATE users SET contacts_revision = contacts_revision + 1
                WHERE id IN (SELECT owner_user_id FROM contact_relationships WHERE contact_user_id = @target);

                DELETE FROM users WHERE id = @ghost;

                -- Contact Clipboard freezes the participant that owns the surviving keyset. If neither
                -- side has one, the original F27 ghost identity remains canonical.
                UPDATE users SET participant_id = @canonicalPid WHERE id = @target;
                """;
            // One parameter set serves every statement in the batch, and the whole batch runs in a
            // single ExecuteNonQueryAsync call inside the transaction.
            cmd.AddParam("@target", targetUserId);
            cmd.AddParam("@ghost", ghostUserId);
            cmd.AddParam("@canonicalPid", canonicalPid);
            await cmd.ExecuteNonQueryAsync();
        }

        // Alias sources are collected in an ordinal set. When ghostPid fell back to the ghost's
        // user id, survivor and ghost id are the same string and are written once: ghostPid "g"
        // with canonical "t" yields the single alias "g".
        var directPids = new HashSet<string>(StringComparer.Ordinal);
        if (!string.Equals(survivorPid, canonicalPid, StringComparison.Ordinal))
            directPids.Add(survivorPid);
        // The ghost's user id is aliased as well, so references that used the raw user id still
        // resolve; it is skipped when it is itself the canonical id.
        if (!string.Equals(ghostUserId, canonicalPid, StringComparison.Ordinal))
            directPids.Add(ghostUserId);
        foreach (var alias in directPids)
        {
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            // The upsert points the alias at the canonical id, the UPDATE flattens any chain that
            // ended at the alias, and the DELETE drops a row aliasing the canonical id. This
            // leaves canonical ids never themselves appearing as aliases.
            cmd.CommandText = """
                INSERT INTO participant_aliases (alias_participant_id, canonical_participant_id, merged_at_utc)
                VALUES (@aliasPid, @canonicalPid, @now)
                ON CONFLICT(alias_participant_id) DO UPDATE SET
                    canonical_participant_id = excluded.canonical_participant_id,
                    merged_at_utc = excluded.merged_at_utc;
                UPDATE participant_aliases SET canonical_participant_id = @canonicalPid
                    WHERE canonical_participant_id = @aliasPid;
                DELETE FROM participant_aliases WHERE alias_participant_id = @canonicalPid;
                """;
            cmd.AddParam("@aliasPid", alias);
            cmd.AddParam("@canonicalPid", canonicalPid);
            // Timestamps are stored as round-trip ISO 8601 text in UTC.
            cmd.AddParam("@now", now.UtcDateTime.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }

        // Commit happens only after every write above has succeeded; an exception earlier leaves
        // the transaction uncommitted when it is disposed.
        transaction.Commit();
        return new GhostMergeOutcome(true, retiredFolderMappings);
    }
}
