using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// This device's record of which contact key sets it trusts: per (relay, own participant, contact
/// participant) scope the pinned key set, a changed key set waiting for review, the hashes of key sets
/// that were replaced, and whether the pin is trust-on-first-use or verified by security code.
/// Kept as <c>contact-trust-v2.json</c> under the contact-security root, owner-only; every read and
/// mutation re-reads the file under one gate, and each write goes to a staging file moved over the
/// target. A file that cannot be read or parsed makes every answer Unavailable and blocks writes, so
/// it is never clobbered.
/// </summary>
internal sealed partial class ContactSecurityStore
{
    internal const string TrustFileName = "contact-trust-v2.json";
    internal const string KeySetFileName = "contact-keysets-v2.json";
    internal const string KeyRecoveryFileName = "contact-key-recovery-v2.json";
    internal const string GrantApprovalFileName = "contact-device-grant-approvals-v2.json";
    internal const string GrantImportFileName = "contact-device-grant-imports-v2.json";
    internal const string JournalFileName = "contact-clipboard-journal-v2.json";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string? _root;
    private readonly IContactSecretStore _secrets;
    private readonly object _gate = new();
    private bool _invalidated;

    /// <summary>A store rooted at <paramref name="root"/>; a null, blank or relative root keeps nothing.</summary>
    public ContactSecurityStore(string? root)
    {
        _root = string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root) ? null : root;
        _secrets = _root is null
            ? new UnavailableContactSecretStore()
            : new OwnerOnlyFileContactSecretStore(Path.Combine(_root, "secrets"));
    }

    /// <summary>The launcher profile's store (<c>VellaTor/contact-security-v2</c> under the app data folder).</summary>
    public static ContactSecurityStore Create() => new(LauncherRuntimeOptions.TryGetContactSecurityRoot());

    public ContactTrustLoadResult LoadTrust(ContactTrustScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        lock (_gate)
        {
            if (!TryRead(ContactSecurityStoragePhase.TrustRead, out var records))
                return new ContactTrustLoadResult(ContactSecurityLoadStatus.Unavailable, null);
            if (!records.TryGetValue(Key(scope), out var stored))
                return new ContactTrustLoadResult(ContactSecurityLoadStatus.Missing, null);
            var record = ToRecord(scope, stored);
            return record is null
                ? new ContactTrustLoadResult(ContactSecurityLoadStatus.Unavailable, null)
                : new ContactTrustLoadResult(ContactSecurityLoadStatus.Ready, record);
        }
    }

    /// <summary>
    /// Pins <paramref name="candidate"/> for a contact seen for the first time. Only a missing record
    /// at revision 0 is created; the same key already pinned is Unchanged; anything else is Stale.
    /// </summary>
    public ContactSecurityMutationResult PinFirstUse(ContactTrustScope scope,
        ContactClipboardPublicKeySet candidate, long trustRevision) =>
        Mutate(scope, candidate, current =>
        {
            if (current is null)
            {
                return trustRevision != 0
                    ? (null, ContactSecurityMutationStatus.Stale)
                    : (new ContactTrustRecord(scope, candidate, null, [], ContactTrustLevel.Tofu,
                        ContactTrustStatus.Current, 1), ContactSecurityMutationStatus.Created);
            }

            return SameKey(current.CurrentKeySet, candidate) && current.Status == ContactTrustStatus.Current
                ? (current, ContactSecurityMutationStatus.Unchanged)
                : (current, ContactSecurityMutationStatus.Stale);
        });

    /// <summary>
    /// Records the key set the relay serves now. The pinned key is Unchanged; a key that was retired
    /// is refused (Blocked); any other key becomes the candidate and blocks use until reviewed.
    /// </summary>
    public ContactSecurityMutationResult ObserveKey(ContactTrustScope scope,
        ContactClipboardPublicKeySet observed, long trustRevision) =>
        Mutate(scope, observed, current =>
        {
            if (current is null || current.Revision != trustRevision)
                return (current, ContactSecurityMutationStatus.Stale);
            if (SameKey(current.CurrentKeySet, observed))
                return (current, ContactSecurityMutationStatus.Unchanged);
            var hash = observed.Hash();
            if (current.RetiredKeySetHashes.Any(retired => CryptographicOperations.FixedTimeEquals(retired, hash)))
                return (current, ContactSecurityMutationStatus.Blocked);
            if (current.CandidateKeySet is { } candidate && SameKey(candidate, observed))
                return (current, ContactSecurityMutationStatus.Unchanged);
            return (current with
            {
                CandidateKeySet = observed,
                Status = ContactTrustStatus.Changed,
                Revision = current.Revision + 1,
            }, ContactSecurityMutationStatus.Updated);
        });

    /// <summary>
    /// Replaces the pinned key with the reviewed candidate. The user must have verified the new
    /// security code or explicitly acknowledged the risk; the old key's hash is retired.
    /// </summary>
    public ContactSecurityMutationResult AcceptCandidate(ContactTrustScope scope,
        ContactClipboardPublicKeySet candidate, long trustRevision, bool verified,
        bool explicitRiskAcknowledgement) =>
        Mutate(scope, candidate, current =>
        {
            if (current is null || current.Revision != trustRevision)
                return (current, ContactSecurityMutationStatus.Stale);
            if (current.Status != ContactTrustStatus.Changed || current.CandidateKeySet is null ||
                !SameKey(current.CandidateKeySet, candidate) || !(verified || explicitRiskAcknowledgement))
                return (current, ContactSecurityMutationStatus.Blocked);
            var retired = current.RetiredKeySetHashes
                .Where(hash => !CryptographicOperations.FixedTimeEquals(hash, current.CurrentHash))
                .Append(current.CurrentHash)
                .ToArray();
            return (current with
            {
                CurrentKeySet = candidate,
                CandidateKeySet = null,
                RetiredKeySetHashes = retired,
                Level = verified ? ContactTrustLevel.Verified : ContactTrustLevel.Tofu,
                Status = ContactTrustStatus.Current,
                Revision = current.Revision + 1,
            }, ContactSecurityMutationStatus.Updated);
        });

    /// <summary>Marks the pinned key verified after the user compared the security code.</summary>
    public ContactSecurityMutationResult VerifyCurrent(ContactTrustScope scope,
        ContactClipboardPublicKeySet keySet, long trustRevision) =>
        Mutate(scope, keySet, current =>
        {
            if (current is null || current.Revision != trustRevision)
                return (current, ContactSecurityMutationStatus.Stale);
            if (current.Status != ContactTrustStatus.Current || !SameKey(current.CurrentKeySet, keySet))
                return (current, ContactSecurityMutationStatus.Blocked);
            return current.Level == ContactTrustLevel.Verified
                ? (current, ContactSecurityMutationStatus.Unchanged)
                : (current with { Level = ContactTrustLevel.Verified, Revision = current.Revision + 1 },
                    ContactSecurityMutationStatus.Updated);
        });

    /// <summary>
    /// Whether key material can be written now: the store was not torn down and its folder and the
    /// owner-only secrets folder exist (or could be created) and are no links.
    /// </summary>
    public bool RetryProtectedWrites()
    {
        lock (_gate)
        {
            return !_invalidated && _root is not null &&
                   OwnerOnlyFileContactSecretStore.TryPrepareDirectory(_root) &&
                   OwnerOnlyFileContactSecretStore.TryPrepareDirectory(Path.Combine(_root, "secrets"));
        }
    }

    /// <summary>
    /// This account's own contact key set on <paramref name="relayDomain"/>: its public half from
    /// the key-set file, its private scalars from the owner-only secret named after the key set id.
    /// A row whose secret is missing or does not match reads as Unavailable. The caller disposes the
    /// returned key set.
    /// </summary>
    public ContactKeySetLoadResult LoadKeySet(string relayDomain, Guid localParticipantId)
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<StoredOwnKeySet>(KeySetFileName, ContactSecurityStoragePhase.KeySetRead, out var rows))
                return new ContactKeySetLoadResult(ContactSecurityLoadStatus.Unavailable, null, 0);
            if (!rows.TryGetValue(key, out var row))
                return new ContactKeySetLoadResult(ContactSecurityLoadStatus.Missing, null, 0);
            var keySet = ReadPrivate(row);
            return keySet is null
                ? new ContactKeySetLoadResult(ContactSecurityLoadStatus.Unavailable, null, row.Revision)
                : new ContactKeySetLoadResult(ContactSecurityLoadStatus.Ready, keySet, row.Revision);
        }
    }

    /// <summary>Creates this account's key set when it has none; an existing one is Unchanged.</summary>
    public ContactSecurityMutationResult InitializeKeySet(string relayDomain, Guid localParticipantId) =>
        WriteKeySet(relayDomain, localParticipantId, replace: false);

    /// <summary>
    /// The same creation, taken when the relay reported that the account has no key set yet (no
    /// user step involved).
    /// </summary>
    public ContactSecurityMutationResult InitializeKeySetForAutomaticUse(string relayDomain, Guid localParticipantId) =>
        WriteKeySet(relayDomain, localParticipantId, replace: false);

    /// <summary>
    /// Replaces this account's key set with a freshly generated one (recovery after the relay asked
    /// for a rekey), so the old key is never published again. Missing rows are not created here.
    /// </summary>
    public ContactSecurityMutationResult RotateKeySetForRecovery(string relayDomain, Guid localParticipantId) =>
        WriteKeySet(relayDomain, localParticipantId, replace: true);

    private ContactSecurityMutationResult WriteKeySet(string relayDomain, Guid localParticipantId, bool replace)
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<StoredOwnKeySet>(KeySetFileName, ContactSecurityStoragePhase.Mutation, out var rows))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            rows.TryGetValue(key, out var previous);
            if ((previous is null) == replace)
                return new ContactSecurityMutationResult(
                    replace ? ContactSecurityMutationStatus.Blocked : ContactSecurityMutationStatus.Unchanged,
                    previous?.Revision ?? 0);

            using var generated = ContactClipboardKeySet.Generate(
                ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain), localParticipantId);
            var row = new StoredOwnKeySet(StoredKeySet.From(generated.ExportPublic()), (previous?.Revision ?? 0) + 1);
            // The secret is written under the new key set's own name before the row names it, so a
            // crash in between leaves the old pair intact.
            if (!_secrets.Write(SecretName(generated.KeySetId),
                    Convert.ToBase64String(generated.ExportReceivePrivateScalar()) + "." +
                    Convert.ToBase64String(generated.ExportSigningPrivateScalar())))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, previous?.Revision ?? 0);
            rows[key] = row;
            if (!TryWrite(KeySetFileName, rows))
            {
                _secrets.Clear(SecretName(generated.KeySetId));
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, previous?.Revision ?? 0);
            }

            if (previous is not null) _secrets.Clear(SecretName(previous.PublicKeySet.KeySetId));
            return new ContactSecurityMutationResult(
                replace ? ContactSecurityMutationStatus.Updated : ContactSecurityMutationStatus.Created, row.Revision);
        }
    }

    /// <summary>The key-recovery reset this account has started and not finished, if any.</summary>
    public ContactKeyRecoveryLoadResult LoadKeyRecovery(string relayDomain, Guid localParticipantId)
    {
        var (status, record) = LoadSlot<ContactKeyRecoveryRecord>(KeyRecoveryFileName, relayDomain, localParticipantId,
            ContactSecurityStoragePhase.RecoveryRead);
        return new ContactKeyRecoveryLoadResult(status, record);
    }

    /// <summary>
    /// Records a key-recovery reset before any of its steps runs, so an interrupted reset resumes
    /// with the same reset id and expectations. The same record again is accepted; another reset
    /// while one is pending is refused.
    /// </summary>
    public bool PrepareKeyRecovery(string relayDomain, Guid localParticipantId, ContactKeyRecoveryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.ResetId == Guid.Empty || record.LocalKeySetId == Guid.Empty) return false;
        return ChangeSlot<ContactKeyRecoveryRecord>(KeyRecoveryFileName, relayDomain, localParticipantId, (rows, key) =>
        {
            if (rows.TryGetValue(key, out var pending) && pending is not null)
                return pending == record ? ContactSecurityMutationStatus.Unchanged : ContactSecurityMutationStatus.Blocked;
            rows[key] = record;
            return ContactSecurityMutationStatus.Created;
        }) is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged;
    }

    /// <summary>Drops the pending reset; true also when none was pending.</summary>
    public bool ClearKeyRecovery(string relayDomain, Guid localParticipantId) =>
        ChangeSlot<ContactKeyRecoveryRecord>(KeyRecoveryFileName, relayDomain, localParticipantId, (rows, key) =>
            rows.Remove(key) ? ContactSecurityMutationStatus.Updated : ContactSecurityMutationStatus.Unchanged)
        is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged;

    /// <summary>Drops the pending reset only while it is still exactly <paramref name="record"/> (Stale otherwise).</summary>
    public ContactSecurityMutationStatus ClearKeyRecoveryIfUnchanged(string relayDomain, Guid localParticipantId,
        ContactKeyRecoveryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return ChangeSlot<ContactKeyRecoveryRecord>(KeyRecoveryFileName, relayDomain, localParticipantId, (rows, key) =>
        {
            if (!rows.TryGetValue(key, out var pending) || pending is null)
                return ContactSecurityMutationStatus.Unchanged;
            if (pending != record) return ContactSecurityMutationStatus.Stale;
            rows.Remove(key);
            return ContactSecurityMutationStatus.Updated;
        });
    }

    /// <summary>The device grant this device prepared for another device's join request, if any.</summary>
    public ContactDeviceGrantApprovalLoadResult LoadDeviceGrantApproval(string relayDomain, Guid localParticipantId)
    {
        var (status, record) = LoadSlot<ContactDeviceGrantApprovalRecord>(GrantApprovalFileName, relayDomain,
            localParticipantId, ContactSecurityStoragePhase.Other);
        return new ContactDeviceGrantApprovalLoadResult(status, record);
    }

    /// <summary>
    /// Keeps the sealed grant before it is sent: it is a one-time authority token that cannot be
    /// rebuilt. Only one prepared grant exists per account; the same join request again is accepted,
    /// another one while a grant is prepared is refused.
    /// </summary>
    public bool PrepareDeviceGrantApproval(string relayDomain, Guid localParticipantId,
        ContactDeviceGrantApprovalRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try { record.Envelope.ValidateShape(); }
        catch (CryptographicException) { return false; }
        return ChangeSlot<ContactDeviceGrantApprovalRecord>(GrantApprovalFileName, relayDomain, localParticipantId,
            (rows, key) =>
            {
                if (rows.TryGetValue(key, out var prepared) && prepared is not null)
                    return prepared.Envelope.Transcript.JoinRequestId == record.Envelope.Transcript.JoinRequestId
                        ? ContactSecurityMutationStatus.Unchanged
                        : ContactSecurityMutationStatus.Blocked;
                rows[key] = record;
                return ContactSecurityMutationStatus.Created;
            }) is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Unchanged;
    }

    /// <summary>
    /// Drops the prepared grant of <paramref name="joinRequestId"/>; true also when no grant of that
    /// join request is prepared. A grant of another join request stays.
    /// </summary>
    public bool ClearDeviceGrantApproval(string relayDomain, Guid localParticipantId, Guid joinRequestId) =>
        ChangeSlot<ContactDeviceGrantApprovalRecord>(GrantApprovalFileName, relayDomain, localParticipantId,
            (rows, key) =>
                rows.TryGetValue(key, out var prepared) && prepared is not null &&
                prepared.Envelope.Transcript.JoinRequestId == joinRequestId && rows.Remove(key)
                    ? ContactSecurityMutationStatus.Updated
                    : ContactSecurityMutationStatus.Unchanged)
        is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged;

    /// <summary>
    /// On the joining device: keeps a verified grant for import, unconfirmed until its user compared
    /// the security code. A grant of the same join request that is already confirmed stays as it is.
    /// </summary>
    public bool PrepareDeviceGrantImport(string relayDomain, Guid localParticipantId,
        ContactClipboardDeviceGrantEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        try { envelope.ValidateShape(); }
        catch (CryptographicException) { return false; }
        return ChangeSlot<ContactDeviceGrantImportRecord>(GrantImportFileName, relayDomain, localParticipantId,
            (rows, key) =>
            {
                if (rows.TryGetValue(key, out var pending) && pending is { Confirmed: true } &&
                    pending.Envelope.Transcript.JoinRequestId == envelope.Transcript.JoinRequestId &&
                    CryptographicOperations.FixedTimeEquals(pending.Envelope.Ciphertext, envelope.Ciphertext))
                    return ContactSecurityMutationStatus.Unchanged;
                rows[key] = new ContactDeviceGrantImportRecord(envelope, false);
                return ContactSecurityMutationStatus.Updated;
            }) is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged;
    }

    /// <summary>
    /// Confirms the pending grant of <paramref name="joinRequestId"/> only when
    /// <paramref name="comparedSecurityCode"/> is exactly the code of its transcript.
    /// </summary>
    public bool ConfirmDeviceGrantImport(string relayDomain, Guid localParticipantId, Guid joinRequestId,
        string comparedSecurityCode) =>
        ChangeSlot<ContactDeviceGrantImportRecord>(GrantImportFileName, relayDomain, localParticipantId,
            (rows, key) =>
            {
                if (!rows.TryGetValue(key, out var pending) || pending is null ||
                    pending.Envelope.Transcript.JoinRequestId != joinRequestId)
                    return ContactSecurityMutationStatus.Blocked;
                if (pending.Confirmed) return ContactSecurityMutationStatus.Unchanged;
                try
                {
                    ContactClipboardDeviceGrantAuthorization.ConfirmComparedCode(
                        pending.Envelope.Transcript, pending.Envelope.GrantEpoch, comparedSecurityCode);
                }
                catch (Exception error) when (error is CryptographicException or ArgumentException)
                {
                    return ContactSecurityMutationStatus.Blocked;
                }

                rows[key] = pending with { Confirmed = true };
                return ContactSecurityMutationStatus.Updated;
            }) is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged;

    /// <summary>The apply journal entry of one received clipboard offer (Missing when none was started).</summary>
    public ContactJournalLoadResult LoadJournal(string relayDomain, Guid localParticipantId, Guid offerId)
    {
        lock (_gate)
        {
            if (!TryJournalKey(relayDomain, localParticipantId, offerId, out var key) ||
                !TryRead<ContactClipboardApplyJournalEntry>(JournalFileName, ContactSecurityStoragePhase.JournalRead, out var rows))
                return new ContactJournalLoadResult(ContactSecurityLoadStatus.Unavailable, null);
            if (!rows.TryGetValue(key, out var entry) || entry is null)
                return new ContactJournalLoadResult(ContactSecurityLoadStatus.Missing, null);
            return ValidJournal(entry, relayDomain, localParticipantId, offerId)
                ? new ContactJournalLoadResult(ContactSecurityLoadStatus.Ready, entry)
                : new ContactJournalLoadResult(ContactSecurityLoadStatus.Unavailable, null);
        }
    }

    /// <summary>
    /// Starts the apply journal of one received offer with <paramref name="entry"/> (an attempt that
    /// holds its claim). An entry of the same attempt already kept is Unchanged; one of another
    /// attempt is Blocked.
    /// </summary>
    public ContactSecurityMutationResult StartJournal(ContactClipboardApplyJournalEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (_gate)
        {
            if (!TryJournalKey(entry.RelayDomain, entry.OwnerParticipantId, entry.OfferId, out var key) ||
                !ValidJournal(entry, entry.RelayDomain, entry.OwnerParticipantId, entry.OfferId) ||
                !TryRead<ContactClipboardApplyJournalEntry>(JournalFileName, ContactSecurityStoragePhase.Mutation, out var rows))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            if (rows.TryGetValue(key, out var current) && current is not null)
                return new ContactSecurityMutationResult(current.ApplyAttemptId == entry.ApplyAttemptId
                    ? ContactSecurityMutationStatus.Unchanged : ContactSecurityMutationStatus.Blocked, current.Revision);
            rows[key] = entry;
            return TryWrite(JournalFileName, rows)
                ? new ContactSecurityMutationResult(ContactSecurityMutationStatus.Created, entry.Revision)
                : new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
        }
    }

    /// <summary>
    /// Compare-and-set of the entry's state on <paramref name="expectedRevision"/>: a transition the
    /// journal does not allow is Blocked, a repeat of the current state Unchanged, another revision
    /// Stale.
    /// </summary>
    public ContactSecurityMutationResult AdvanceJournal(string relayDomain, Guid localParticipantId, Guid offerId,
        long expectedRevision, ContactClipboardApplyState next, long nowUnixMs, uint? appliedFormat = null) =>
        ChangeJournal(relayDomain, localParticipantId, offerId, expectedRevision, current =>
        {
            try
            {
                var advanced = current.Advance(next, nowUnixMs, appliedFormat);
                return ReferenceEquals(advanced, current)
                    ? (current, ContactSecurityMutationStatus.Unchanged)
                    : (advanced, ContactSecurityMutationStatus.Updated);
            }
            catch (Exception error) when (error is InvalidOperationException or CryptographicException or OverflowException)
            {
                return (current, ContactSecurityMutationStatus.Blocked);
            }
        });

    /// <summary>
    /// Records the one receipt signed for this apply attempt before it is delivered. The same receipt
    /// again is Unchanged; a different receipt for an entry that already holds one is Blocked.
    /// </summary>
    public ContactSecurityMutationResult RecordJournalReceipt(ContactClipboardApplyJournalEntry journal,
        byte[] signature, ulong receiptAppliedAtUnixMs, long nowUnixMs, byte[] recipientKeySetHash,
        byte[] signerSigningPublicKey)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(signature);
        return ChangeJournal(journal.RelayDomain, journal.OwnerParticipantId, journal.OfferId, journal.Revision,
            current =>
            {
                if (current.ApplyAttemptId != journal.ApplyAttemptId ||
                    !CryptographicOperations.FixedTimeEquals(current.EnvelopeDigest, journal.EnvelopeDigest))
                    return (current, ContactSecurityMutationStatus.Blocked);
                if (current.ReceiptSignature is { } stored)
                    return (current, CryptographicOperations.FixedTimeEquals(stored, signature) &&
                                     current.ReceiptAppliedAtUnixMs == receiptAppliedAtUnixMs
                        ? ContactSecurityMutationStatus.Unchanged
                        : ContactSecurityMutationStatus.Blocked);
                var receipted = current with
                {
                    ReceiptSignature = signature.ToArray(),
                    ReceiptAppliedAtUnixMs = receiptAppliedAtUnixMs,
                    ReceiptRecipientKeySetHash = recipientKeySetHash.ToArray(),
                    ReceiptSignerSigningPublicKey = signerSigningPublicKey.ToArray(),
                    Revision = checked(current.Revision + 1),
                    UpdatedAtUnixMs = Math.Max(current.UpdatedAtUnixMs, nowUnixMs),
                };
                try
                {
                    receipted.Validate();
                }
                catch (CryptographicException)
                {
                    return (current, ContactSecurityMutationStatus.Blocked);
                }

                return (receipted, ContactSecurityMutationStatus.Updated);
            });
    }

    private ContactSecurityMutationResult ChangeJournal(string relayDomain, Guid localParticipantId, Guid offerId,
        long expectedRevision,
        Func<ContactClipboardApplyJournalEntry, (ContactClipboardApplyJournalEntry Next, ContactSecurityMutationStatus Status)> change)
    {
        lock (_gate)
        {
            if (!TryJournalKey(relayDomain, localParticipantId, offerId, out var key) ||
                !TryRead<ContactClipboardApplyJournalEntry>(JournalFileName, ContactSecurityStoragePhase.Mutation, out var rows))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            if (!rows.TryGetValue(key, out var current) || current is null)
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Stale, 0);
            if (!ValidJournal(current, relayDomain, localParticipantId, offerId))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            if (current.Revision != expectedRevision)
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Stale, current.Revision);
            var (next, status) = change(current);
            if (status != ContactSecurityMutationStatus.Updated)
                return new ContactSecurityMutationResult(status, current.Revision);
            rows[key] = next;
            return TryWrite(JournalFileName, rows)
                ? new ContactSecurityMutationResult(status, next.Revision)
                : new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, current.Revision);
        }
    }

    private static bool ValidJournal(ContactClipboardApplyJournalEntry entry, string relayDomain,
        Guid localParticipantId, Guid offerId)
    {
        if (entry.RelayDomain is null || entry.EnvelopeDigest is null) return false;
        try
        {
            entry.Validate();
            return entry.OwnerParticipantId == localParticipantId && entry.OfferId == offerId &&
                   entry.RelayDomain == ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
        }
        catch (Exception error) when (error is CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private static bool TryJournalKey(string relayDomain, Guid localParticipantId, Guid offerId, out string key)
    {
        key = string.Empty;
        if (offerId == Guid.Empty || !TryKeySetKey(relayDomain, localParticipantId, out var owner)) return false;
        key = owner + "|" + offerId.ToString("D");
        return true;
    }

    private (ContactSecurityLoadStatus Status, T? Record) LoadSlot<T>(string fileName, string relayDomain,
        Guid localParticipantId, ContactSecurityStoragePhase phase) where T : class
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<T>(fileName, phase, out var rows))
                return (ContactSecurityLoadStatus.Unavailable, null);
            return rows.TryGetValue(key, out var record) && record is not null
                ? (ContactSecurityLoadStatus.Ready, record)
                : (ContactSecurityLoadStatus.Missing, null);
        }
    }

    private ContactSecurityMutationStatus ChangeSlot<T>(string fileName, string relayDomain, Guid localParticipantId,
        Func<Dictionary<string, T>, string, ContactSecurityMutationStatus> change)
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<T>(fileName, ContactSecurityStoragePhase.Mutation, out var rows))
                return ContactSecurityMutationStatus.Unavailable;
            var status = change(rows, key);
            return status is ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Updated &&
                   !TryWrite(fileName, rows)
                ? ContactSecurityMutationStatus.Unavailable
                : status;
        }
    }

    private ContactClipboardKeySet? ReadPrivate(StoredOwnKeySet row)
    {
        if (row.PublicKeySet is null) return null;
        var secret = _secrets.Read(SecretName(row.PublicKeySet.KeySetId));
        if (secret.Status != ContactSecretReadStatus.Found || secret.Value!.Split('.') is not [var receive, var signing])
            return null;
        try
        {
            return ContactClipboardKeySet.ImportScalars(row.PublicKeySet.ToKeySet(),
                Convert.FromBase64String(receive), Convert.FromBase64String(signing));
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    private static bool TryKeySetKey(string relayDomain, Guid localParticipantId, out string key)
    {
        key = string.Empty;
        if (localParticipantId == Guid.Empty || string.IsNullOrWhiteSpace(relayDomain)) return false;
        try
        {
            key = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain) + "|" + localParticipantId.ToString("D");
            return true;
        }
        catch (Exception error) when (error is CryptographicException or ArgumentException or FormatException)
        {
            return false;
        }
    }

    private static string SecretName(Guid keySetId) => "keyset-" + keySetId.ToString("N");


    /// <summary>
    /// Account teardown: waits for any read or write in progress, then refuses every later one
    /// (Unavailable), so nothing is written back while the key material is purged.
    /// </summary>
    public Task InvalidateForAccountTeardownAsync()
    {
        lock (_gate)
        {
            _invalidated = true;
        }

        return Task.CompletedTask;
    }

    private ContactSecurityMutationResult Mutate(ContactTrustScope scope, ContactClipboardPublicKeySet keySet,
        Func<ContactTrustRecord?, (ContactTrustRecord? Next, ContactSecurityMutationStatus Status)> change)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(keySet);
        try
        {
            scope.Validate();
            keySet.Validate();
        }
        catch (CryptographicException)
        {
            return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Blocked, 0);
        }

        // A key set for another relay or participant never enters this scope.
        if (!string.Equals(keySet.RelayDomain, scope.RelayDomain, StringComparison.Ordinal) ||
            keySet.ParticipantId != scope.RemoteParticipantId)
            return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Blocked, 0);

        lock (_gate)
        {
            if (!TryRead(ContactSecurityStoragePhase.Mutation, out var records))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            var key = Key(scope);
            ContactTrustRecord? current = null;
            if (records.TryGetValue(key, out var stored))
            {
                current = ToRecord(scope, stored);
                if (current is null)
                    return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            }

            var (next, status) = change(current);
            if (status is not (ContactSecurityMutationStatus.Created or ContactSecurityMutationStatus.Updated) ||
                next is null)
                return new ContactSecurityMutationResult(status, current?.Revision ?? 0);

            next.Validate();
            records[key] = StoredTrust.From(next);
            return TryWrite(records)
                ? new ContactSecurityMutationResult(status, next.Revision)
                : new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, current?.Revision ?? 0);
        }
    }

    private bool TryRead(ContactSecurityStoragePhase phase, out Dictionary<string, StoredTrust> records) =>
        TryRead(TrustFileName, phase, out records);

    private bool TryRead<T>(string fileName, ContactSecurityStoragePhase phase, out Dictionary<string, T> records)
    {
        records = new Dictionary<string, T>(StringComparer.Ordinal);
        if (_invalidated || _root is null) return false;
        var path = Path.Combine(_root, fileName);
        try
        {
            if (!File.Exists(path)) return true;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new ContactSecurityStorageUnavailableException("link");
            var loaded = JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(path), Json);
            if (loaded is not null)
                foreach (var (key, value) in loaded)
                    records[key] = value;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            ContactSecurityReadinessDiagnostics.ObserveStorageFailure(phase, error);
            return false;
        }
    }

    private bool TryWrite(Dictionary<string, StoredTrust> records) => TryWrite(TrustFileName, records);

    private bool TryWrite<T>(string fileName, Dictionary<string, T> records)
    {
        if (_invalidated || _root is null) return false;
        var path = Path.Combine(_root, fileName);
        if (!OwnerOnlyFileContactSecretStore.TryPrepareDirectory(_root)) return false;
        var staged = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(staged, options))
            {
                JsonSerializer.Serialize(stream, records, Json);
                stream.Flush(flushToDisk: true);
            }

            File.Move(staged, path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ContactSecurityReadinessDiagnostics.ObserveStorageFailure(ContactSecurityStoragePhase.Mutation, error);
            try { File.Delete(staged); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    private static string Key(ContactTrustScope scope) =>
        scope.RelayDomain + "|" + scope.LocalParticipantId.ToString("D") + "|" + scope.RemoteParticipantId.ToString("D");

    private static bool SameKey(ContactClipboardPublicKeySet a, ContactClipboardPublicKeySet b) =>
        CryptographicOperations.FixedTimeEquals(a.Hash(), b.Hash());

    /// <summary>A stored row that does not validate against its scope reads as null (Unavailable).</summary>
    private static ContactTrustRecord? ToRecord(ContactTrustScope scope, StoredTrust stored)
    {
        if (stored.Current is null || stored.Retired is null) return null;
        try
        {
            var record = new ContactTrustRecord(scope, stored.Current.ToKeySet(), stored.Candidate?.ToKeySet(),
                stored.Retired.Select(Convert.FromBase64String).ToArray(), stored.Level, stored.Status,
                stored.Revision);
            record.Validate();
            return record;
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    private sealed record StoredKeySet(string RelayDomain, Guid ParticipantId, Guid KeySetId,
        string ReceivePublicKey, string SigningPublicKey, string SelfSignature)
    {
        public static StoredKeySet From(ContactClipboardPublicKeySet keySet) => new(keySet.RelayDomain,
            keySet.ParticipantId, keySet.KeySetId, Convert.ToBase64String(keySet.ReceivePublicKey),
            Convert.ToBase64String(keySet.SigningPublicKey), Convert.ToBase64String(keySet.SelfSignature));

        public ContactClipboardPublicKeySet ToKeySet() => new(RelayDomain, ParticipantId, KeySetId,
            Convert.FromBase64String(ReceivePublicKey), Convert.FromBase64String(SigningPublicKey),
            Convert.FromBase64String(SelfSignature));
    }

    private sealed record StoredOwnKeySet(StoredKeySet PublicKeySet, long Revision);

    private sealed record StoredTrust(StoredKeySet Current, StoredKeySet? Candidate, string[] Retired,
        ContactTrustLevel Level, ContactTrustStatus Status, long Revision)
    {
        public static StoredTrust From(ContactTrustRecord record) => new(StoredKeySet.From(record.CurrentKeySet),
            record.CandidateKeySet is null ? null : StoredKeySet.From(record.CandidateKeySet),
            record.RetiredKeySetHashes.Select(Convert.ToBase64String).ToArray(), record.Level, record.Status,
            record.Revision);
    }
}
