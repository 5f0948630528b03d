/*
 * Holds one stored offer from a sender to a recipient as an immutable record: identities, key-set
 * hashes, lifetime, encrypted envelope fields, the blob holding the ciphertext, and state,
 * revision, claim and receipt data. Header projects only the identifying and bounding subset.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Server.ContactClipboard;

internal sealed record ContactClipboardOfferRecord(
    string RelayDomain,
    Guid OfferId,
    string SenderUserId,
    Guid SenderParticipantId,
    string RecipientUserId,
    Guid RecipientParticipantId,
    byte[] SenderKeySetHash,
    byte[] RecipientKeySetHash,
    ulong CreatedAtUnixMs,
    ulong ExpiresAtUnixMs,
    uint Format,
    uint BundleLength,
    byte[] EphemeralPublicKey,
    byte[] ContentNonce,
    byte[] ContentDigest,
    byte[] WrapNonce,
    byte[] WrappedKey,
    byte[] SenderSignature,
    byte[] EnvelopeDigest,
    string BlobName,
    long CiphertextLength,
    string State,
    long Revision,
    string ClaimDeviceId,
    Guid? ClaimAttemptId,
    byte[] ClaimTokenHash,
    ulong? ClaimedAtUnixMs,
    ulong? ClaimDeadlineUnixMs,
    ulong? ReceiptAppliedAtUnixMs,
    byte[] ReceiptSignature,
    DateTimeOffset? TerminalAtUtc,
    DateTimeOffset? PayloadDeletedAtUtc,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    uint? ReceiptAppliedFormat = null)
{
    /// <summary>
    /// Builds a new header on every access from the current values, carrying participant ids but
    /// not SenderUserId, RecipientUserId, envelope key material or lifecycle fields.
    /// </summary>
    public ContactClipboardOfferHeader Header => new(
        RelayDomain,
        OfferId,
        SenderParticipantId,
        RecipientParticipantId,
        SenderKeySetHash,
        RecipientKeySetHash,
        CreatedAtUnixMs,
        ExpiresAtUnixMs,
        Format,
        BundleLength);
}
