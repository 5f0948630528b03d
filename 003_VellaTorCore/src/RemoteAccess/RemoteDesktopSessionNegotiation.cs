using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Establishment and validation of a v2 remote-desktop session offer. The
/// initiator mints a fresh session key and seals it to the target's identity
/// key. The target checks the offer against its pinned keys and opens the
/// sealed session key only when every check passes. Nothing here performs I/O.
/// The adopted <see cref="RemoteDesktopSessionKeys"/> are handed to the byte pump.
/// </summary>
public static class RemoteDesktopSessionNegotiation
{
    /// <summary>Allow ±5s of clock skew on a session lifetime.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Mints an offer addressed to one specific target device. Returns the
    /// wire payload the relay brokers opaquely plus the initiator's adopted
    /// session keys, ready to hand to the byte pump.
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
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(initiatorDeviceId);
        ArgumentNullException.ThrowIfNull(initiatorKeyPair);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPublicKeyBase64);
        ArgumentException.ThrowIfNullOrWhiteSpace(backendProfileId);

        // The exported key is both fingerprinted into the context and embedded in the offer, so
        // the target can compare it with its own pinned copy.
        var initiatorPublicKey = initiatorKeyPair.ExportPublicKeyBase64();

        var sessionId = RemoteDesktopProtocol.NewSessionId();
        // Validate rebuilds this context from the offer's fields in the same argument order and
        // passes it to Open, so every field set here must reach the offer unchanged.
        var context = new RemoteDesktopSessionContext(
            2,
            "remote-desktop.control.v1",
            accountId,
            initiatorDeviceId,
            RemoteDesktopSessionEnvelope.Fingerprint(initiatorPublicKey),
            targetDeviceId,
            RemoteDesktopSessionEnvelope.Fingerprint(targetPublicKeyBase64),
            sessionId,
            RemoteDesktopSessionEnvelope.NewOfferNonce(),
            nowUtc,
            nowUtc + RemoteDesktopProtocol.EstablishmentTtl,
            backendProfileId);

        // A fresh key for every offer. On success it is not zeroed here because it passes to
        // Adopt; any throw before that point zeroes it.
        var sessionKey = RemoteDesktopSessionEnvelope.NewSessionKey();
        try
        {
            var sealed_ = RemoteDesktopSessionEnvelope.Seal(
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
                SealedKeyBase64: sealed_.CiphertextBase64,
                SealedNonceBase64: sealed_.NonceBase64,
                InitiatorPublicKeyBase64: initiatorPublicKey);

            // The target adopts the same key and session id with isInitiator: false.
            var keys = RemoteDesktopSessionKeys.Adopt(
                sessionKey, sessionId, isInitiator: true);
            return new RemoteDesktopMintedOffer(offer, keys);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(sessionKey);
            throw;
        }
    }

    /// <summary>
    /// Validates an inbound offer on the target side. Checks, in order:
    /// protocol version, account/device ownership, backend-profile pin, the
    /// expected initiator key, key fingerprints against the locally pinned
    /// identity keys, structural validity and lifetime, replay rejection, and
    /// finally opens the sealed session key. Any failure yields a rejection code.
    /// </summary>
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
        ArgumentNullException.ThrowIfNull(offer);
        ArgumentNullException.ThrowIfNull(targetKeyPair);
        ArgumentNullException.ThrowIfNull(replayCache);

        if (!RemoteDesktopProtocol.IsProtocolVersionSupported(offer.ProtocolVersion))
        {
            return RemoteDesktopAcceptedOffer.Reject("protocol_version_mismatch");
        }

        if (!string.Equals(offer.AccountId, expectedAccountId, StringComparison.Ordinal)
            || !string.Equals(offer.TargetDeviceId, expectedTargetDeviceId, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject("device_ownership_mismatch");
        }

        // A client pinned to one backend profile must not be silently steered to another profile.
        if (!string.Equals(offer.BackendProfileId, expectedBackendProfileId, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject("offer_rejected");
        }

        // The initiator key always comes from the caller's pinned value, never from the offer
        // alone. A missing pin rejects the offer even if the offer embeds a key.
        var claimedInitiatorKey = expectedInitiatorPublicKeyBase64;
        if (string.IsNullOrWhiteSpace(claimedInitiatorKey))
        {
            return RemoteDesktopAcceptedOffer.Reject("key_unavailable");
        }

        // If the offer also carries an embedded key, it must agree with the expected value.
        if (!string.IsNullOrWhiteSpace(offer.InitiatorPublicKeyBase64)
            && !string.Equals(offer.InitiatorPublicKeyBase64, claimedInitiatorKey, StringComparison.Ordinal))
        {
            // An offer with no embedded key passes this step; one embedding a different key does
            // not.
            return RemoteDesktopAcceptedOffer.Reject("key_fingerprint_mismatch");
        }

        string initiatorFingerprint;
        string targetFingerprint;
        try
        {
            // Malformed base64 keys surface as FormatException or ArgumentException (which
            // includes ArgumentNullException) and become key_unavailable instead of escaping.
            initiatorFingerprint = RemoteDesktopSessionEnvelope.Fingerprint(claimedInitiatorKey);
            targetFingerprint = RemoteDesktopSessionEnvelope.Fingerprint(targetPublicKeyBase64);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return RemoteDesktopAcceptedOffer.Reject("key_unavailable");
        }

        // The comparison is against fingerprints computed locally, so an offer sealed for another
        // target or minted by another initiator stops here, before any decryption.
        if (!string.Equals(offer.InitiatorFingerprint, initiatorFingerprint, StringComparison.Ordinal)
            || !string.Equals(offer.TargetFingerprint, targetFingerprint, StringComparison.Ordinal))
        {
            return RemoteDesktopAcceptedOffer.Reject("key_fingerprint_mismatch");
        }

        var context = new RemoteDesktopSessionContext(
            offer.ProtocolVersion,
            offer.ServiceScope,
            offer.AccountId,
            offer.InitiatorDeviceId,
            offer.InitiatorFingerprint,
            offer.TargetDeviceId,
            offer.TargetFingerprint,
            offer.SessionId,
            offer.NonceBase64,
            offer.IssuedAtUtc,
            offer.ExpiresAtUtc,
            offer.BackendProfileId);

        // On failure the out reason is non-null, which the ! below relies on.
        if (!context.IsStructurallyValid(nowUtc, RemoteDesktopProtocol.EstablishmentTtl, ClockSkew, out var structureReason))
        {
            return RemoteDesktopAcceptedOffer.Reject(structureReason!);
        }

        // This runs after every cheap check, so a malformed offer never spends its session id. It
        // runs before Open, so an offer that then fails to open has still consumed its id, and a
        // resend reports offer_replayed.
        if (!replayCache.TryConsume(offer.SessionId, nowUtc))
        {
            return RemoteDesktopAcceptedOffer.Reject("offer_replayed");
        }

        byte[]? sessionKey;
        try
        {
            sessionKey = RemoteDesktopSessionEnvelope.Open(
                context,
                new RemoteDesktopSessionEnvelope.Sealed(offer.SealedKeyBase64, offer.SealedNonceBase64),
                targetKeyPair,
                claimedInitiatorKey);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // This is the same generic code as the backend-profile mismatch, so the code alone
            // does not tell the two causes apart.
            return RemoteDesktopAcceptedOffer.Reject("offer_rejected");
        }

        // The opened key buffer is handed to Adopt as is.
        return RemoteDesktopAcceptedOffer.Accept(
            RemoteDesktopSessionKeys.Adopt(sessionKey, offer.SessionId, isInitiator: false));
    }
}
