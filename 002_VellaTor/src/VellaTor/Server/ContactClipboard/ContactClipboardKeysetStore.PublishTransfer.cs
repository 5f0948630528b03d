/*
 * Publishes a calling device's contact-clipboard public key set into its owner's directory entry
 * for one relay domain, inside a single serializable transaction. After argument and candidate
 * checks it locks the owner's account authorities, confirms the caller is an authorized owner
 * device bound to the candidate's participant, and reads the existing entry. With no entry it
 * inserts an initial one. A current entry holding the same key set returns Unchanged. An entry in
 * the rekey-required state is replaced when revision and grant epoch match and the candidate is
 * not retired. Quarantine and orphaned-set authority checks gate retries and replacements, and the
 * committed row is reloaded by path after commit.
 */
using System.Data;
using System.Data.Common;
using VellaTor.Core.Crypto;
using VellaTor.Core.Data;

namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardKeysetStore
{
    public static async Task<ContactClipboardDirectoryResult> PublishTransferAsync(
        string dbPath,
        ContactClipboardTransferPublishCommand command,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Argument checks run before any database work. Expected revision may be 0, meaning no
        // entry yet, but the grant epoch must be at least 1.
        if (!command.ExplicitOwnerIntent ||
            !ValidId(command.OwnerUserId) ||
            !ValidId(command.CallerDeviceId) ||
            command.ExpectedDirectoryRevision < 0 ||
            command.ExpectedGrantEpoch <= 0)
            return new(ContactClipboardDirectoryMutation.Rejected, null, null);

        try
        {
            // Only CryptographicException and FormatException from these two checks map to
            // Invalid; any other exception propagates.
            command.Candidate.Validate();
            ContactClipboardCanonical.RequireCanonicalRelayOrigin(command.Candidate.RelayDomain);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
        {
            return new(ContactClipboardDirectoryMutation.Invalid, null, null);
        }

        await using var ctx = ServerDb.Create(dbPath);
        await ctx.OpenAsync(cancellationToken);
        await ObserveMutationAsync("publish_before_account_lock", cancellationToken);

        // Serializable isolation keeps every read, check and write below consistent as one unit.
        await using var tx = await ctx.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken);

        // A failed lock rejects the call without writing anything.
        if (!await LockAccountAuthoritiesAsync(ctx, tx, [command.OwnerUserId], cancellationToken))
            return new(ContactClipboardDirectoryMutation.Rejected, null, null);

        await ObserveMutationAsync("publish_after_account_lock", cancellationToken);
        var ownerDevice = await LoadAuthorizedOwnerDeviceAsync(
            ctx,
            tx,
            command.OwnerUserId,
            command.CallerDeviceId,
            cancellationToken);
        // The caller must be an authorized device of this owner, and its participant must equal
        // the candidate's.
        if (ownerDevice is null ||
            ownerDevice.ParticipantId != command.Candidate.ParticipantId)
            return new(ContactClipboardDirectoryMutation.Rejected, null, null);

        var current = await ReadOwnerAsync(
            ctx,
            tx,
            command.Candidate.RelayDomain,
            command.OwnerUserId,
            cancellationToken);
        RequireOwnerBinding(current, ownerDevice.ParticipantId);

        // A retry is semantic when an entry exists but is not current or holds a different key
        // set. Republishing an identical set to a current entry skips the quarantine check.
        var semanticRetry = current is not null &&
            (!string.Equals(
                 current.State,
                 CurrentState,
                 StringComparison.Ordinal) ||
             !SameKeySet(current.PublicKeySet, command.Candidate));
        if (semanticRetry)
        {
            var quarantineEnd = await ContactKeyQuarantine.EndsAtAsync(
                ctx,
                tx,
                command.OwnerUserId,
                command.CallerDeviceId,
                nowUtc,
                cancellationToken);
            // A quarantined caller is rejected with the entry and the quarantine end as the
            // earliest challenge time.
            if (quarantineEnd is { } until)
            {
                ContactKeyQuarantine.ReportRefused(
                    "publish",
                    command.OwnerUserId,
                    command.CallerDeviceId,
                    until);
                return new(
                    ContactClipboardDirectoryMutation.Rejected,
                    current,
                    "contact_keys_quarantined",
                    ChallengeNotBeforeUtc: until);
            }
        }

        var orphanRekeyObservabilityEligible = false;
        // This branch runs when the caller lacks custody or orphaned-set authority over the
        // existing entry. The rekey-required flag tells the authority check which state the entry
        // is in.
        if (current is not null &&
            !await HasCustodyOrOrphanedSetAuthorityAsync(
                ctx,
                tx,
                current,
                command.CallerDeviceId,
                ownerDevice.PublicSpki,
                string.Equals(
                    current.State,
                    RekeyRequiredState,
                    StringComparison.Ordinal),
                "publish",
                nowUtc,
                cancellationToken))
        {
            // Without either recovery flag the caller cannot act on a set it holds no authority
            // over.
            if (!command.ReplaceOrphanedKeySet &&
                !command.AllowNoLiveHolderRecovery)
            {
                return new(
                    ContactClipboardDirectoryMutation.Rejected,
                    current,
                    null);
            }

            var orphanRekeyCheck = await OrphanRekeyRefusalAsync(
                ctx,
                tx,
                current,
                command.CallerDeviceId,
                ownerDevice.PublicSpki,
                nowUtc,
                cancellationToken,
                false);
            if (orphanRekeyCheck.Refusal == "not_rekey_required" &&
                string.Equals(current.State, CurrentState, StringComparison.Ordinal))
            {
                // When the entry is current, the first check can only report not_rekey_required. A
                // second check with the final argument true is kept only if it reports cooldown,
                // so that AvailableAtUtc can be returned.
                var currentCheck = await OrphanRekeyRefusalAsync(
                    ctx,
                    tx,
                    current,
                    command.CallerDeviceId,
                    ownerDevice.PublicSpki,
                    nowUtc,
                    cancellationToken,
                    true);
                if (currentCheck.Refusal == OrphanRekeyCooldownRefusal)
                    orphanRekeyCheck = currentCheck;
            }
            string? refusal = orphanRekeyCheck.Refusal;
            // Recovery through AllowNoLiveHolderRecovery alone also needs the caller to be a
            // proven registered owner device.
            if (refusal is null && !command.ReplaceOrphanedKeySet &&
                await IsProvenRegisteredOwnerDeviceAsync(
                    ctx,
                    tx,
                    command.OwnerUserId,
                    command.CallerDeviceId,
                    ownerDevice.PublicSpki,
                    cancellationToken) is false)
                refusal = "device_not_proven";
            // A revision or epoch mismatch overrides not_rekey_required or an absent refusal. For
            // example, expected revision 4 against a stored revision 5 becomes OrphanRekeyStale.
            if (refusal is "not_rekey_required" or null &&
                (current.DirectoryRevision !=
                     command.ExpectedDirectoryRevision ||
                 current.GrantEpoch != command.ExpectedGrantEpoch))
                refusal = OrphanRekeyStale;
            if (refusal is not null)
            {
                ReportOrphanRekey(command, current, refusal);
                // Only the stale refusal maps to Stale, and only the cooldown refusal carries an
                // availability time.
                return new(
                    refusal == OrphanRekeyStale
                        ? ContactClipboardDirectoryMutation.Stale
                        : ContactClipboardDirectoryMutation.Rejected,
                    current,
                    refusal,
                    AvailableAtUtc: refusal == OrphanRekeyCooldownRefusal
                        ? orphanRekeyCheck.AvailableAtUtc
                        : null);
            }

            // From here on, every outcome of this attempt is reported through ReportOrphanRekey.
            orphanRekeyObservabilityEligible = true;
        }

        // An identical republish to a current entry commits the read-only transaction and returns
        // Unchanged, even after the orphan checks above.
        if (current is not null &&
            string.Equals(current.State, CurrentState, StringComparison.Ordinal) &&
            SameKeySet(current.PublicKeySet, command.Candidate))
        {
            await tx.CommitAsync(cancellationToken);
            return new(ContactClipboardDirectoryMutation.Unchanged, current);
        }

        if (current is null)
        {
            // A first publish must expect revision 0 and grant epoch 1; anything else means the
            // caller's view is out of date.
            if (command.ExpectedDirectoryRevision != 0 || command.ExpectedGrantEpoch != 1)
                return new(ContactClipboardDirectoryMutation.Stale, null, null);

            int inserted;
            try
            {
                inserted = await InsertInitialAsync(
                    ctx,
                    tx,
                    command,
                    ownerDevice.PublicSpki,
                    nowUtc,
                    cancellationToken);
            }
            catch (DbException ex) when (IsUniqueConstraintConflict(ex))
            {
                return new(ContactClipboardDirectoryMutation.Stale, null, null);
            }

            if (inserted != 1)
                return new(ContactClipboardDirectoryMutation.Stale, null, null);

            try
            {
                await tx.CommitAsync(cancellationToken);
            }
            catch (DbException ex) when (IsUniqueConstraintConflict(ex))
            {
                return new(ContactClipboardDirectoryMutation.Stale, null, null);
            }

            // The new row is read back after commit so the result reflects the stored values.
            var committed = await LoadOwnerAsync(
                dbPath,
                command.Candidate.RelayDomain,
                command.OwnerUserId,
                cancellationToken);
            return new(ContactClipboardDirectoryMutation.Changed, committed);
        }

        // Replacing an existing entry requires the rekey-required state plus a matching revision
        // and epoch. For example, a current entry holding a different key set ends here as Stale.
        if (!string.Equals(
                current.State,
                RekeyRequiredState,
                StringComparison.Ordinal) ||
            current.DirectoryRevision != command.ExpectedDirectoryRevision ||
            current.GrantEpoch != command.ExpectedGrantEpoch)
        {
            if (orphanRekeyObservabilityEligible)
                ReportOrphanRekey(command, current, OrphanRekeyStale);
            return new(ContactClipboardDirectoryMutation.Stale, current, null);
        }

        // A candidate whose hash was retired for this entry cannot be republished.
        var alreadyRetired = await IsRetiredAsync(
            ctx,
            tx,
            current,
            command.Candidate.Hash(),
            cancellationToken);
        if (alreadyRetired)
        {
            if (orphanRekeyObservabilityEligible)
                ReportOrphanRekey(command, current, "retired_candidate");
            return new(ContactClipboardDirectoryMutation.Stale, current, null);
        }

        try
        {
            // The orphan-rekey marker naming the caller device is written only on the orphaned-set
            // path.
            var updated = await ReplaceAfterRekeyAsync(
                ctx,
                tx,
                command,
                ownerDevice.PublicSpki,
                nowUtc,
                cancellationToken,
                orphanRekeyObservabilityEligible
                    ? OrphanRekeyMarker(command.CallerDeviceId)
                    : null);
            // Any affected-row count other than 1 means the row changed under this transaction, so
            // the result is Stale.
            if (updated != 1)
            {
                if (orphanRekeyObservabilityEligible)
                    ReportOrphanRekey(
                        command,
                        current,
                        "write_conflict");
                return new(
                    ContactClipboardDirectoryMutation.Stale,
                    current,
                    null);
            }

            await tx.CommitAsync(cancellationToken);
        }
        catch (DbException ex) when (
            orphanRekeyObservabilityEligible &&
            IsExpectedWriteConflict(ex))
        {
            // On the orphaned-set path an expected write conflict is reported and then rethrown.
            // Other paths propagate it without a report.
            ReportOrphanRekey(
                command,
                current,
                "write_conflict");
            throw;
        }

        // A null refusal reports a successful orphaned-set replacement.
        if (orphanRekeyObservabilityEligible)
            ReportOrphanRekey(command, current, null);

        var replaced = await LoadOwnerAsync(
            dbPath,
            command.Candidate.RelayDomain,
            command.OwnerUserId,
            cancellationToken);
        // The result carries the LastResetId read before replacement, next to the reloaded entry.
        return new(
            ContactClipboardDirectoryMutation.Replaced,
            replaced,
            null,
            null,
            null,
            false,
            current.LastResetId);
    }
}
