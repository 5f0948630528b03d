using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Bounded one-time record of consumed session ids, used by the target to refuse replayed offers.
/// </summary>
public sealed class RemoteDesktopReplayCache
{
    /// <summary>Hard bound on live entries; a full cache swept of expired entries rejects rather
    /// than growing without bound under a replay flood.</summary>
    public const int MaxEntries = 10_000;

    private readonly TimeSpan _retention;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _seen
        = new(StringComparer.Ordinal);

    public RemoteDesktopReplayCache(TimeSpan? retention = null)
    {
        _retention = retention ?? RemoteDesktopProtocol.ReplayCacheRetention;
    }

    public int Count => _seen.Count;

    /// <summary>Returns true exactly once per (malformed-id-free, bounded) session id.</summary>
    public bool TryConsume(string sessionId, DateTimeOffset nowUtc)
    {
        // A malformed id never takes a slot, so junk ids cannot fill the cache. The caller reports
        // any false from this method as OfferReplayed.
        if (!RemoteDesktopProtocol.IsValidSessionId(sessionId)) return false;
        // The full-cache path is the only place expired entries are removed from inside
        // TryConsume. If the sweep frees nothing, a fresh id is refused rather than let the count
        // pass MaxEntries.
        if (_seen.Count >= MaxEntries)
        {
            Sweep(nowUtc);
            if (_seen.Count >= MaxEntries) return false;
        }

        // Expired entries are swept only when the cache is full; a retained id cannot be good
        // again because the offer freshness window in the caller is shorter than the retention.
        return _seen.TryAdd(sessionId, nowUtc + _retention);
    }

    /// <summary>Whether this session id was already consumed (replay) without taking the slot.</summary>
    public bool WasConsumed(string sessionId) => _seen.ContainsKey(sessionId);

    /// <summary>
    /// Removes every entry whose expiry is at or before nowUtc. For example, an id consumed at
    /// 12:00:00 with a 10-minute retention is removed by a sweep at 12:10:00 or later. The cache
    /// can be swept while other threads add entries.
    /// </summary>
    public void Sweep(DateTimeOffset nowUtc)
    {
        foreach (var entry in _seen)
        {
            if (entry.Value <= nowUtc)
            {
                // The key-and-value overload removes the entry only if the stored expiry still
                // equals the one just read.
                _seen.TryRemove(new KeyValuePair<string, DateTimeOffset>(entry.Key, entry.Value));
            }
        }
    }
}

/// <summary>
/// Initiator-side result of minting a session: the wire offer plus the key material it retains.
/// Disposing wipes the retained key.
/// </summary>
public sealed class RemoteDesktopMintedOffer : IDisposable
{
    internal RemoteDesktopMintedOffer(
        RemoteDesktopOffer offer,
        RemoteDesktopSessionKeys keys)
    {
        Offer = offer;
        Keys = keys;
    }

    public RemoteDesktopOffer Offer { get; }

    /// <summary>The per-session key material; never log it.</summary>
    public RemoteDesktopSessionKeys Keys { get; }

    /// <summary>
    /// Only the key is wiped; Offer stays readable after disposal.
    /// </summary>
    public void Dispose() => Keys.Dispose();
}

/// <summary>
/// Acceptance result: a reason code, the unwrapped session key on success (wiped by
/// <see cref="Dispose"/>); negative results always carry a reason and no key.
/// </summary>
public sealed class RemoteDesktopAcceptedOffer : IDisposable
{
    private RemoteDesktopAcceptedOffer(string reasonCode, RemoteDesktopSessionKeys? keys)
    {
        ReasonCode = reasonCode;
        Keys = keys;
    }

    public static RemoteDesktopAcceptedOffer Accept(RemoteDesktopSessionKeys keys)
        => new(RemoteDesktopReason.Ok, keys);

    public static RemoteDesktopAcceptedOffer Reject(string reasonCode)
        => new(reasonCode, null);

    public string ReasonCode { get; }

    /// <summary>The unwrapped session key; null unless accepted.</summary>
    public RemoteDesktopSessionKeys? Keys { get; }

    /// <summary>
    /// Acceptance is derived from the key alone, so a result holding a key always carries
    /// ReasonCode Ok.
    /// </summary>
    public bool Accepted => Keys is not null;

    /// <summary>
    /// A rejected result has no key, so disposing it does nothing.
    /// </summary>
    public void Dispose() => Keys?.Dispose();
}

/// <summary>
/// Initiator minting and target acceptance of a remote-desktop session, built on the device
/// key pairs and the session envelope.
/// </summary>
public static class RemoteDesktopSessionNegotiation
{
    /// <summary>Small bounded clock-skew tolerance for offer freshness; the replay cache retains
    /// session ids far longer than this.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(5);

    /// <summary>Protocol version written into the authenticated session context.</summary>
    private const int NegotiatedProtocolVersion = 2;

    /// <summary>
    /// Creates the offer and the per-session keys the producer retains. The session key is sealed
    /// with the initiator's device key pair to the target's public key. Every session mints a
    /// distinct key.
    /// </summary>
    public static RemoteDesktopMintedOffer Mint(
        string accountId,
        string initiatorDeviceId,
        DeviceKeyPair initiatorKeyPair,
        string targetDeviceId,
        string targetPublicKeyBase64,
        string backendProfileId,
        DateTimeOffset nowUtc)
    {
        // Arguments are checked before any key material exists, so nothing needs wiping on these
        // throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(initiatorDeviceId);
        ArgumentNullException.ThrowIfNull(initiatorKeyPair);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(backendProfileId);

        // The exported public key travels in the offer and also feeds the initiator fingerprint
        // below.
        var initiatorPublicKeyBase64 = initiatorKeyPair.ExportPublicKeyBase64();
        var sessionId = RemoteDesktopProtocol.NewSessionId();

        // The offer is copied field by field from this context, so the target can rebuild the
        // identical context and pass it to Open.
        var context = new RemoteDesktopSessionContext(
            protocolVersion: NegotiatedProtocolVersion,
            serviceScope: "remote-desktop.control.v1",
            accountId: accountId,
            initiatorDeviceId: initiatorDeviceId,
            initiatorFingerprint: RemoteDesktopSessionEnvelope.Fingerprint(initiatorPublicKeyBase64),
            targetDeviceId: targetDeviceId,
            targetFingerprint: RemoteDesktopSessionEnvelope.Fingerprint(targetPublicKeyBase64),
            sessionId: sessionId,
            nonceBase64: RemoteDesktopSessionEnvelope.NewOfferNonce(),
            issuedAtUtc: nowUtc,
            expiresAtUtc: nowUtc + RemoteDesktopProtocol.EstablishmentTtl,
            backendProfileId: backendProfileId);

        // The key is created before the try block, so the catch can always zero it.
        var sessionKey = RemoteDesktopSessionEnvelope.NewSessionKey();
        try
        {
            var sealedKey = RemoteDesktopSessionEnvelope.Seal(
                context, sessionKey, initiatorKeyPair, targetPublicKeyBase64);

            var offer = new RemoteDesktopOffer(
                ProtocolVersion: context.ProtocolVersion,
                SessionId: context.SessionId,
                AccountId: context.AccountId,
                InitiatorDeviceId: context.InitiatorDeviceId,
                InitiatorFingerprint: context.InitiatorFingerprint,
                TargetDeviceId: context.TargetDeviceId,
                TargetFingerprint: context.TargetFingerprint,
                NonceBase64: context.NonceBase64,
                IssuedAtUtc: context.IssuedAtUtc,
                ExpiresAtUtc: context.ExpiresAtUtc,
                ServiceScope: context.ServiceScope,
                BackendProfileId: context.BackendProfileId,
                SealedKeyBase64: sealedKey.CiphertextBase64,
                SealedNonceBase64: sealedKey.NonceBase64,
                InitiatorPublicKeyBase64: initiatorPublicKeyBase64);

            // From here the key buffer belongs to the returned keys object. Producer is true on
            // this side and false on the target.
            var keys = RemoteDesktopSessionKeys.Adopt(sessionKey, sessionId, producer: true);
            return new RemoteDesktopMintedOffer(offer, keys);
        }
        catch
        {
            // If sealing or wrapping fails, the raw key is wiped before the exception propagates.
            CryptographicOperations.ZeroMemory(sessionKey);
            throw;
        }
    }

    /// <summary>
    /// The target's acceptance gate, executed in order: protocol-version support, account and
    /// target-device match, backend-profile match, presence of the expected initiator public key,
    /// match of any public key carried in the offer, initiator and target fingerprint match,
    /// structural and time-window validity, replay consumption, and finally envelope unwrap.
    /// Each step returns its own fail-closed reason.
    /// </summary>
    /// <remarks>The replay slot is consumed before the unwrap: an unwrap failure still consumes
    /// the id, so a wrapped-key-forgery attempt cannot be retried against the same session.</remarks>
    public static RemoteDesktopAcceptedOffer Validate(
        RemoteDesktopOffer offer,
        string expectedAccountId,
        string expectedTargetDeviceId,
        DeviceKeyPair targetKeyPair,
        string targetPublicKeyBase64,
        string? expectedInitiatorPublicKeyBase64,
        string expectedBackendProfileId,
        RemoteDesktopReplayCache replayCache,
        DateTimeOffset nowUtc)
    {
        // A missing offer, key pair or cache is a caller bug and throws. Every other failure
        // returns a reason.
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(targetKeyPair);
        ArgumentNullException.ThrowIfNull(replayCache);

        if (!RemoteDesktopProtocol.IsProtocolVersionSupported(offer.ProtocolVersion))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.ProtocolVersionMismatch);
        }

        // The comparisons are ordinal, so case or Unicode-form differences count as a mismatch.
        if (!string.Equals(offer.AccountId, expectedAccountId, StringComparison.Ordinal)
            || !string.Equals(offer.TargetDeviceId, expectedTargetDeviceId, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.OwnershipMismatch);
        }

        // An offer naming a different backend profile is addressed to a credential this target
        // does not hold.
        if (!string.Equals(offer.BackendProfileId, expectedBackendProfileId, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.OfferRejected);
        }

        // Without the sender's known public key there is no way to bind the offer's keys to the
        // paired identity, so the offer is rejected.
        var expectedInitiatorPublicKey = expectedInitiatorPublicKeyBase64;
        if (string.IsNullOrWhiteSpace(expectedInitiatorPublicKey))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.KeyUnavailable);
        }

        // The public key carried in the offer is optional. When it is absent this check is
        // skipped, and binding still comes from fingerprints computed from the locally held key.
        if (!string.IsNullOrWhiteSpace(offer.InitiatorPublicKeyBase64)
            && !string.Equals(offer.InitiatorPublicKeyBase64, expectedInitiatorPublicKey, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.KeyFingerprintMismatch);
        }

        // An unreadable paired key is reported as unavailable, distinct from a fingerprint that
        // does not match the offer.
        string initiatorFingerprint;
        string targetFingerprint;
        try
        {
            // Both fingerprints are computed from keys this side already holds, never from the
            // copy in the offer.
            initiatorFingerprint = RemoteDesktopSessionEnvelope.Fingerprint(expectedInitiatorPublicKey);
            targetFingerprint = RemoteDesktopSessionEnvelope.Fingerprint(targetPublicKeyBase64);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.KeyUnavailable);
        }

        if (!string.Equals(offer.InitiatorFingerprint, initiatorFingerprint, StringComparison.Ordinal)
            || !string.Equals(offer.TargetFingerprint, targetFingerprint, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.KeyFingerprintMismatch);
        }

        // The context is rebuilt purely from offer fields and later given to Open with the sealed
        // key.
        var context = new RemoteDesktopSessionContext(
            protocolVersion: offer.ProtocolVersion,
            serviceScope: offer.ServiceScope,
            accountId: offer.AccountId,
            initiatorDeviceId: offer.InitiatorDeviceId,
            initiatorFingerprint: offer.InitiatorFingerprint,
            targetDeviceId: offer.TargetDeviceId,
            targetFingerprint: offer.TargetFingerprint,
            sessionId: offer.SessionId,
            nonceBase64: offer.NonceBase64,
            issuedAtUtc: offer.IssuedAtUtc,
            expiresAtUtc: offer.ExpiresAtUtc,
            backendProfileId: offer.BackendProfileId);

        // Structural validity first: schema corruption and time-window failures must stay
        // distinguishable from the replay and unwrap failures below.
        if (!context.IsStructurallyValid(nowUtc, RemoteDesktopProtocol.EstablishmentTtl, ClockSkew, out var reason))
        {
            return RemoteDesktopAcceptedOffer.Reject(reason);
        }

        // A false here also covers a malformed id and a full cache, and all three are reported as
        // replayed.
        if (!replayCache.TryConsume(offer.SessionId, nowUtc))
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.OfferReplayed);
        }

        byte[] sessionKey;
        try
        {
            // The unwrap uses the expected initiator key, not the one carried in the offer.
            sessionKey = RemoteDesktopSessionEnvelope.Open(
                context,
                new RemoteDesktopSessionEnvelope.Sealed(offer.SealedKeyBase64, offer.SealedNonceBase64),
                targetKeyPair,
                expectedInitiatorPublicKey);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return RemoteDesktopAcceptedOffer.Reject(RemoteDesktopReason.OfferRejected);
        }

        // The unwrapped buffer passes to the keys object, which the caller wipes by disposing the
        // result.
        return RemoteDesktopAcceptedOffer.Accept(
            RemoteDesktopSessionKeys.Adopt(sessionKey, offer.SessionId, producer: false));
    }
}
