/*
 * Declares immutable request records that carry device-grant and clipboard-offer payloads as plain
 * strings and integers; they hold no validation or behavior of their own.
 */
namespace VellaTor.Server.ContactClipboard;

internal static partial class ContactClipboardEndpoints
{
    internal sealed partial record ContactClipboardAutoDeviceGrantsPutRequest;

    /// <summary>
    /// Pairs one grant with the directory revision the caller expects and a compared-code flag,
    /// keeping these outside the grant itself.
    /// </summary>
    internal sealed record ContactClipboardDeviceGrantPutRequest(
        long ExpectedDirectoryRevision,
        bool ComparedCodeConfirmed,
        ContactClipboardDeviceGrantWire Grant);

    /// <summary>
    /// GrantEpoch is unsigned, so it cannot be negative; keys, hash, nonce and ciphertext all
    /// travel as strings.
    /// </summary>
    internal sealed record ContactClipboardDeviceGrantWire(
        string RelayDomain,
        string OwnerParticipantId,
        string JoinRequestId,
        string GrantingDeviceId,
        string GrantingDevicePublicKey,
        string JoiningDeviceId,
        string JoiningDevicePublicKey,
        ulong GrantEpoch,
        string KeySetHash,
        string Nonce,
        string Ciphertext);
    /// <summary>
    /// The Unix-millisecond timestamps are unsigned, so moments before 1970 cannot be expressed.
    /// </summary>
    internal sealed record ContactClipboardOfferCreateRequest(
        string RelayDomain,
        string OfferId,
        string SenderParticipantId,
        string RecipientParticipantId,
        string SenderKeySetHash,
        string RecipientKeySetHash,
        ulong CreatedAtUnixMs,
        ulong ExpiresAtUnixMs,
        uint Format,
        uint BundleLength,
        string EphemeralPublicKey,
        string ContentNonce,
        string ContentDigest,
        string WrapNonce,
        string WrappedKey,
        string SenderSignature,
        string EnvelopeDigest);
}
