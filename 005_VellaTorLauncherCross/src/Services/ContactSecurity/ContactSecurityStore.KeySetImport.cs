using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// The own key set's legacy side: a key set kept under a legacy production relay alias is adopted for
/// the canonical relay origin, which leaves a legacy recovery open until the relay serves a key set of
/// this device as current; and the import of a key set another device of this account granted.
/// </summary>
internal sealed partial class ContactSecurityStore
{
    internal const string LegacyRecoveryFileName = "contact-legacy-recovery-v2.json";

    /// <summary>
    /// Adopts this account's key set stored under a legacy alias of <paramref name="relayDomain"/>
    /// (an older spelling of the production relay origin). A key set already stored under the
    /// canonical origin is AlreadyPresent. With <paramref name="preferredPublicHash"/> (the relay's
    /// current key set) only the alias key set with that hash is adopted (Mismatch when none has
    /// it); without it a single usable alias key set is adopted and several are Ambiguous. An
    /// adoption opens a legacy recovery that blocks ordinary device grants until it is completed.
    /// </summary>
    public ContactLegacyAliasAdoptionStatus AdoptLegacyAliasKeySet(string relayDomain, Guid localParticipantId,
        byte[]? preferredPublicHash)
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<StoredOwnKeySet>(KeySetFileName, ContactSecurityStoragePhase.Mutation, out var rows) ||
                !TryRead<ContactLegacyRecoveryMarker>(LegacyRecoveryFileName, ContactSecurityStoragePhase.Mutation,
                    out var markers))
                return ContactLegacyAliasAdoptionStatus.Unavailable;
            if (rows.ContainsKey(key)) return ContactLegacyAliasAdoptionStatus.AlreadyPresent;

            var canonical = ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain);
            var participant = "|" + localParticipantId.ToString("D");
            var found = false;
            var usable = new List<StoredOwnKeySet>();
            foreach (var alias in ContactClipboardCanonical.LegacyProductionRelayOrigins)
            {
                if (!rows.TryGetValue(alias + participant, out var legacy) || legacy is null ||
                    !string.Equals(ContactClipboardCanonical.NormalizeRelayOrigin(alias), canonical, StringComparison.Ordinal))
                    continue;
                found = true;
                if (legacy.PublicKeySet is null || legacy.PublicKeySet.ParticipantId != localParticipantId) continue;
                // The key-set hash and self-signature cover the normalised origin, so the same key set
                // stays valid under the canonical spelling.
                var rebound = legacy with { PublicKeySet = legacy.PublicKeySet with { RelayDomain = canonical } };
                using var keySet = ReadPrivate(rebound);
                if (keySet is null) continue;
                if (usable.All(other => other.PublicKeySet.KeySetId != rebound.PublicKeySet.KeySetId))
                    usable.Add(rebound);
            }

            if (!found) return ContactLegacyAliasAdoptionStatus.NotFound;
            if (usable.Count == 0) return ContactLegacyAliasAdoptionStatus.Invalid;
            StoredOwnKeySet chosen;
            if (preferredPublicHash is not null)
            {
                var matching = usable.Where(row => CryptographicOperations.FixedTimeEquals(
                    row.PublicKeySet.ToKeySet().Hash(), preferredPublicHash)).ToList();
                if (matching.Count == 0) return ContactLegacyAliasAdoptionStatus.Mismatch;
                chosen = matching[0];
            }
            else if (usable.Count == 1)
            {
                chosen = usable[0];
            }
            else
            {
                return ContactLegacyAliasAdoptionStatus.Ambiguous;
            }

            // The legacy recovery is recorded before the row, so an adopted key set never stands
            // without its open recovery.
            markers[key] = new ContactLegacyRecoveryMarker(chosen.PublicKeySet.KeySetId);
            if (!TryWrite(LegacyRecoveryFileName, markers)) return ContactLegacyAliasAdoptionStatus.Unavailable;
            rows[key] = new StoredOwnKeySet(chosen.PublicKeySet, 1);
            if (TryWrite(KeySetFileName, rows)) return ContactLegacyAliasAdoptionStatus.Adopted;
            // Nothing was adopted, so no recovery is left open for it.
            markers.Remove(key);
            TryWrite(LegacyRecoveryFileName, markers);
            return ContactLegacyAliasAdoptionStatus.Unavailable;
        }
    }

    /// <summary>
    /// True while a legacy alias key set was adopted and the relay has not yet been seen serving a
    /// key set of this account's own as current. An unreadable record answers false here: the key-set
    /// read that every grant step makes next fails on the same storage and reports it.
    /// </summary>
    public bool LegacyRecoveryRequired(string relayDomain, Guid localParticipantId)
    {
        var (status, _) = LoadSlot<ContactLegacyRecoveryMarker>(LegacyRecoveryFileName, relayDomain,
            localParticipantId, ContactSecurityStoragePhase.RecoveryRead);
        return status == ContactSecurityLoadStatus.Ready;
    }

    /// <summary>Closes the legacy recovery; true also when none was open.</summary>
    public bool CompleteLegacyRecovery(string relayDomain, Guid localParticipantId) =>
        ChangeSlot<ContactLegacyRecoveryMarker>(LegacyRecoveryFileName, relayDomain, localParticipantId,
            (rows, key) => rows.Remove(key) ? ContactSecurityMutationStatus.Updated : ContactSecurityMutationStatus.Unchanged)
        is ContactSecurityMutationStatus.Updated or ContactSecurityMutationStatus.Unchanged;

    /// <summary>
    /// The relay serves <paramref name="localPublic"/> as current at <paramref name="directoryRevision"/>
    /// and <paramref name="grantEpoch"/>: the pending key recovery <paramref name="recovery"/>, when it
    /// was made for this key set, has reached its goal and is dropped (only while unchanged), and the
    /// legacy recovery is closed. A negative revision or an epoch below 1 (which a current directory
    /// cannot have), a key set that is not this store's own row, or a storage failure answers false.
    /// </summary>
    public bool CompleteLegacyRecoveryIfCurrent(ContactClipboardPublicKeySet localPublic, long directoryRevision,
        long grantEpoch, ContactKeyRecoveryRecord? recovery)
    {
        ArgumentNullException.ThrowIfNull(localPublic);
        if (directoryRevision < 0 || grantEpoch < 1) return false;
        var own = LoadKeySet(localPublic.RelayDomain, localPublic.ParticipantId);
        try
        {
            if (own.Status != ContactSecurityLoadStatus.Ready || own.KeySet is null ||
                !CryptographicOperations.FixedTimeEquals(own.KeySet.ExportPublic().Hash(), localPublic.Hash()))
                return false;
        }
        finally
        {
            own.DisposeKeySet();
        }

        if (recovery is not null && recovery.LocalKeySetId == localPublic.KeySetId &&
            ClearKeyRecoveryIfUnchanged(localPublic.RelayDomain, localPublic.ParticipantId, recovery) ==
                ContactSecurityMutationStatus.Unavailable)
            return false;
        return CompleteLegacyRecovery(localPublic.RelayDomain, localPublic.ParticipantId);
    }

    /// <summary>
    /// What a granted key-set import must still find: the own key-set row's revision and hash and the
    /// pending key recovery. Unreadable storage gives a checkpoint no import can match.
    /// </summary>
    public ContactKeySetImportCheckpoint CaptureKeySetImportCheckpoint(string relayDomain, Guid localParticipantId)
    {
        lock (_gate)
        {
            if (!TryKeySetKey(relayDomain, localParticipantId, out var key) ||
                !TryRead<StoredOwnKeySet>(KeySetFileName, ContactSecurityStoragePhase.KeySetRead, out var rows))
                return new ContactKeySetImportCheckpoint(-1, string.Empty, null);
            var recovery = LoadKeyRecovery(relayDomain, localParticipantId);
            if (recovery.Status == ContactSecurityLoadStatus.Unavailable)
                return new ContactKeySetImportCheckpoint(-1, string.Empty, null);
            return rows.TryGetValue(key, out var row) && row?.PublicKeySet is not null
                ? new ContactKeySetImportCheckpoint(row.Revision,
                    Convert.ToBase64String(row.PublicKeySet.ToKeySet().Hash()), recovery.Record)
                : new ContactKeySetImportCheckpoint(0, string.Empty, recovery.Record);
        }
    }

    /// <summary>
    /// Makes <paramref name="imported"/> (a key set another device of this account granted) this
    /// device's own key set, provided the row and the pending key recovery are still what
    /// <paramref name="checkpoint"/> saw (Stale otherwise). The same key set again is Unchanged. The
    /// replaced key set's secret and a pending key recovery (it named the replaced key set) are dropped.
    /// </summary>
    public ContactSecurityMutationResult ImportGrantedKeySet(ContactClipboardKeySet imported,
        ContactKeySetImportCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(imported);
        ArgumentNullException.ThrowIfNull(checkpoint);
        lock (_gate)
        {
            if (!TryKeySetKey(imported.RelayDomain, imported.ParticipantId, out var key) ||
                !TryRead<StoredOwnKeySet>(KeySetFileName, ContactSecurityStoragePhase.Mutation, out var rows) ||
                !TryRead<ContactKeyRecoveryRecord>(KeyRecoveryFileName, ContactSecurityStoragePhase.Mutation,
                    out var recoveries))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, 0);
            rows.TryGetValue(key, out var previous);
            if (previous is not null && previous.PublicKeySet is null)
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, previous.Revision);
            recoveries.TryGetValue(key, out var pending);
            var previousHash = previous?.PublicKeySet is null
                ? string.Empty
                : Convert.ToBase64String(previous.PublicKeySet.ToKeySet().Hash());
            if (checkpoint.Revision != (previous?.Revision ?? 0) ||
                !string.Equals(checkpoint.KeySetHash, previousHash, StringComparison.Ordinal) ||
                pending != checkpoint.Recovery)
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Stale, previous?.Revision ?? 0);

            var publicKeySet = imported.ExportPublic();
            if (string.Equals(previousHash, Convert.ToBase64String(publicKeySet.Hash()), StringComparison.Ordinal))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unchanged, previous!.Revision);

            // As in WriteKeySet: the secret first, then the row that names it.
            if (!_secrets.Write(SecretName(imported.KeySetId),
                    Convert.ToBase64String(imported.ExportReceivePrivateScalar()) + "." +
                    Convert.ToBase64String(imported.ExportSigningPrivateScalar())))
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, previous?.Revision ?? 0);
            var row = new StoredOwnKeySet(StoredKeySet.From(publicKeySet), (previous?.Revision ?? 0) + 1);
            rows[key] = row;
            if (!TryWrite(KeySetFileName, rows))
            {
                if (previous?.PublicKeySet.KeySetId != imported.KeySetId) _secrets.Clear(SecretName(imported.KeySetId));
                return new ContactSecurityMutationResult(ContactSecurityMutationStatus.Unavailable, previous?.Revision ?? 0);
            }

            if (previous is not null && previous.PublicKeySet.KeySetId != imported.KeySetId)
                _secrets.Clear(SecretName(previous.PublicKeySet.KeySetId));
            if (pending is not null && recoveries.Remove(key)) TryWrite(KeyRecoveryFileName, recoveries);
            return new ContactSecurityMutationResult(
                previous is null ? ContactSecurityMutationStatus.Created : ContactSecurityMutationStatus.Updated,
                row.Revision);
        }
    }

    /// <summary>An open legacy recovery: the alias key set that was adopted.</summary>
    private sealed record ContactLegacyRecoveryMarker(Guid AdoptedKeySetId);
}
