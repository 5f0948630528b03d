/*
 * Defines the JSON wire shape of a remote-desktop offer and the string reason codes that report
 * why a session step failed. The JsonPropertyName attributes fix the JSON keys, and the optional
 * InitiatorPublicKeyBase64 defaults to null; the acceptance gate then skips the carried-key
 * comparison and relies only on the fingerprint checks against the paired key. NormalizeKnown maps
 * incoming text back onto these constants: it trims the input and matches case-sensitively, so "
 * offer_replayed " yields OfferReplayed, while "OFFER_REPLAYED", null or any unlisted code yields
 * null.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// One per-session, single-use remote-desktop offer. The session key travels sealed to the
/// target; a wrong, expired, or already-consumed offer is refused by the target.
/// </summary>
public sealed record RemoteDesktopOffer(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("initiatorDeviceId")] string InitiatorDeviceId,
    [property: JsonPropertyName("initiatorFingerprint")] string InitiatorFingerprint,
    [property: JsonPropertyName("targetDeviceId")] string TargetDeviceId,
    [property: JsonPropertyName("targetFingerprint")] string TargetFingerprint,
    [property: JsonPropertyName("nonce")] string NonceBase64,
    [property: JsonPropertyName("issuedAtUtc")] DateTimeOffset IssuedAtUtc,
    [property: JsonPropertyName("expiresAtUtc")] DateTimeOffset ExpiresAtUtc,
    [property: JsonPropertyName("serviceScope")] string ServiceScope,
    [property: JsonPropertyName("backendProfileId")] string BackendProfileId,
    [property: JsonPropertyName("sealedKey")] string SealedKeyBase64,
    [property: JsonPropertyName("sealedNonce")] string SealedNonceBase64,
    [property: JsonPropertyName("initiatorPublicKey")] string? InitiatorPublicKeyBase64 = null);

/// <summary>
/// Named fail-closed reasons.
/// </summary>
public static class RemoteDesktopReason
{
    /// <summary>
    /// RemoteDesktopAcceptedOffer.Accept sets this code, but its Accepted flag is derived from a
    /// non-null key, not from comparing the code with Ok.
    /// </summary>
    public const string Ok = "ok";
    public const string Disabled = "disabled";
    public const string SetupRequired = "setup_required";
    public const string TargetOffline = "target_offline";
    public const string TargetNotReady = "target_not_ready";
    /// <summary>
    /// Validate returns this when the offer's account id or target device id differs ordinally from
    /// the expected value, so a case difference alone also fails.
    /// </summary>
    public const string OwnershipMismatch = "device_ownership_mismatch";
    public const string DeviceRevoked = "device_revoked";
    /// <summary>
    /// Checked first in Validate, so an unsupported version is reported before any ownership, key
    /// or time check runs.
    /// </summary>
    public const string ProtocolVersionMismatch = "protocol_version_mismatch";
    public const string GatewayVersionMismatch = "viewer_gateway_version_mismatch";
    /// <summary>
    /// Validate returns this when the expected initiator public key is null or whitespace, or when
    /// fingerprinting that key or the target key throws FormatException or ArgumentException.
    /// </summary>
    public const string KeyUnavailable = "key_unavailable";
    /// <summary>
    /// Returned both when the offer carries an initiator public key differing from the paired key
    /// and when either fingerprint in the offer differs from the one computed locally.
    /// </summary>
    public const string KeyFingerprintMismatch = "key_fingerprint_mismatch";
    public const string OfferMalformed = "offer_malformed";
    /// <summary>
    /// Validate uses this for two separate failures, a backend profile mismatch and an envelope
    /// unwrap that throws, so the code alone does not tell them apart.
    /// </summary>
    public const string OfferRejected = "offer_rejected";
    public const string OfferExpired = "offer_expired";
    public const string OfferFutureDated = "offer_future_dated";
    /// <summary>
    /// Returned whenever the replay cache's TryConsume is false, which also covers an invalid
    /// session id and a cache that is still at its entry bound after sweeping, not only an id
    /// consumed before.
    /// </summary>
    public const string OfferReplayed = "offer_replayed";
    public const string SessionInUse = "session_in_use";
    public const string DialTimeout = "dial_timeout";
    public const string BackendUnreachable = "backend_unreachable";
    public const string BackendCredentialRejected = "backend_credential_rejected";
    public const string BackendUnsupportedAuth = "backend_unsupported_auth";
    public const string BackendNotLoopback = "backend_not_loopback";
    public const string ProtectedStoreUnavailable = "protected_store_unavailable";
    public const string ConfigurationWriteFailed = "configuration_write_failed";
    public const string CredentialMissing = "credential_missing";
    public const string TargetProtectedStoreUnavailable = "target_protected_store_unavailable";
    public const string TargetCredentialMissing = "target_credential_missing";
    public const string ViewerMissing = "viewer_missing";
    /// <summary>
    /// Like every code here, this value is matched exactly by NormalizeKnown, so changing its
    /// string also changes which remote text is recognized.
    /// </summary>
    public const string ViewerLaunchFailed = "viewer_launch_failed";
    /// <summary>The producer launched its local viewer endpoint but it never attached, as distinct
    /// from a viewer that attached and later went silent (<see cref="ViewerNotConfirmed"/>).</summary>
    public const string ViewerNeverAttached = "viewer_never_attached";
    public const string ViewerNotConfirmed = "viewer_not_confirmed";
    public const string RelayDropped = "relay_dropped";
    public const string LeaseExpired = "lease_expired";
    public const string TargetDisabled = "target_disabled";
    public const string SignedOut = "signed_out";
    public const string Disconnected = "disconnected";
    public const string ServerShutdown = "server_shutdown";
    public const string ProtocolFailure = "protocol_failure";
    /// <summary>
    /// Any constant added to this list needs its own arm in NormalizeKnown as well; otherwise the
    /// new code arriving from a peer normalizes to null.
    /// </summary>
    public const string FrameAuthenticationFailed = "frame_authentication_failed";

    /// <summary>Returns the known reason matching the trimmed code, or null for anything
    /// unrecognized, rather than trusting free-form remote text.</summary>
    public static string? NormalizeKnown(string? code) => code?.Trim() switch
    {
        Ok => Ok,
        Disabled => Disabled,
        SetupRequired => SetupRequired,
        TargetOffline => TargetOffline,
        TargetNotReady => TargetNotReady,
        OwnershipMismatch => OwnershipMismatch,
        DeviceRevoked => DeviceRevoked,
        ProtocolVersionMismatch => ProtocolVersionMismatch,
        GatewayVersionMismatch => GatewayVersionMismatch,
        KeyUnavailable => KeyUnavailable,
        KeyFingerprintMismatch => KeyFingerprintMismatch,
        OfferMalformed => OfferMalformed,
        OfferRejected => OfferRejected,
        OfferExpired => OfferExpired,
        OfferFutureDated => OfferFutureDated,
        OfferReplayed => OfferReplayed,
        SessionInUse => SessionInUse,
        DialTimeout => DialTimeout,
        BackendUnreachable => BackendUnreachable,
        BackendCredentialRejected => BackendCredentialRejected,
        BackendUnsupportedAuth => BackendUnsupportedAuth,
        BackendNotLoopback => BackendNotLoopback,
        ProtectedStoreUnavailable => ProtectedStoreUnavailable,
        ConfigurationWriteFailed => ConfigurationWriteFailed,
        CredentialMissing => CredentialMissing,
        TargetProtectedStoreUnavailable => TargetProtectedStoreUnavailable,
        TargetCredentialMissing => TargetCredentialMissing,
        ViewerMissing => ViewerMissing,
        ViewerLaunchFailed => ViewerLaunchFailed,
        ViewerNeverAttached => ViewerNeverAttached,
        ViewerNotConfirmed => ViewerNotConfirmed,
        RelayDropped => RelayDropped,
        LeaseExpired => LeaseExpired,
        TargetDisabled => TargetDisabled,
        SignedOut => SignedOut,
        Disconnected => Disconnected,
        ServerShutdown => ServerShutdown,
        ProtocolFailure => ProtocolFailure,
        FrameAuthenticationFailed => FrameAuthenticationFailed,
        _ => null,
    };
}
