/*
 * Records which key set a local participant trusts for one remote participant on one relay origin,
 * and checks that a stored record is internally consistent. ContactTrustScope pins the relay and
 * two distinct participant ids. ContactTrustRecord holds the current key set, a candidate key set
 * present exactly when Status is Changed, hashes of retired key sets, a level and a revision. Its
 * Validate checks the scope, then each key set's self-signature and match to the scope, then the
 * retired hash list.
 */
using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

public sealed record ContactTrustScope(string RelayDomain, Guid LocalParticipantId, Guid RemoteParticipantId)
{
    /// <summary>
    /// Create normalizes the relay origin and throws ArgumentException for bad input, while
    /// Validate requires an already canonical origin and throws CryptographicException.
    /// </summary>
    public static ContactTrustScope Create(string relayDomain, Guid localParticipantId, Guid remoteParticipantId)
    {
        if (localParticipantId == Guid.Empty || remoteParticipantId == Guid.Empty || localParticipantId == remoteParticipantId)
            throw new ArgumentException("Contact trust requires two distinct participant ids.");
        return new(ContactClipboardCanonical.NormalizeRelayOrigin(relayDomain), localParticipantId, remoteParticipantId);
    }

    public void Validate()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(RelayDomain);
        if (LocalParticipantId == Guid.Empty || RemoteParticipantId == Guid.Empty || LocalParticipantId == RemoteParticipantId)
            throw new CryptographicException("Contact trust scope is invalid.");
    }
}

public sealed record ContactTrustRecord(
    ContactTrustScope Scope,
    ContactClipboardPublicKeySet CurrentKeySet,
    ContactClipboardPublicKeySet? CandidateKeySet,
    IReadOnlyList<byte[]> RetiredKeySetHashes,
    ContactTrustLevel Level,
    ContactTrustStatus Status,
    long Revision)
{
    /// <summary>
    /// Recomputed on every access.
    /// </summary>
    public byte[] CurrentHash => CurrentKeySet.Hash();

    public void Validate()
    {
        Scope.Validate();
        CurrentKeySet.Validate();
        // The key sets must belong to the remote participant, and a record's Revision must be at
        // least 1.
        if (!CurrentKeySet.RelayDomain.Equals(Scope.RelayDomain, StringComparison.Ordinal)
            || CurrentKeySet.ParticipantId != Scope.RemoteParticipantId || Revision < 1)
            throw new CryptographicException("Contact trust record does not match its scope.");
        // Rejects out-of-range numeric values cast to either enum.
        if (!Enum.IsDefined(Level) || !Enum.IsDefined(Status))
            throw new CryptographicException("Contact trust record has an unsupported state.");
        // Status Changed with no candidate fails, as does a candidate under any other status.
        if ((Status == ContactTrustStatus.Changed) != (CandidateKeySet is not null))
            throw new CryptographicException("Contact trust candidate and state do not agree.");
        CandidateKeySet?.Validate();
        if (CandidateKeySet is not null
            && (!CandidateKeySet.RelayDomain.Equals(Scope.RelayDomain, StringComparison.Ordinal)
                || CandidateKeySet.ParticipantId != Scope.RemoteParticipantId))
            throw new CryptographicException("Contact trust candidate does not match its scope.");
        // Each retired hash must be 32 bytes; duplicates are found by hex string because byte
        // arrays compare by reference. An empty list passes.
        if (RetiredKeySetHashes.Any(hash => hash.Length is not 32)
            || RetiredKeySetHashes.Select(Convert.ToHexString).Distinct(StringComparer.Ordinal).Count() != RetiredKeySetHashes.Count)
            throw new CryptographicException("Contact trust retired hashes are invalid.");
    }
}
