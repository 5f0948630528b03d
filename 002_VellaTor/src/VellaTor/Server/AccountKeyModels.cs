/*
 * Request and identity records for distributing encrypted account keys to devices. Uploads,
 * acknowledgements and identities each carry a public key fingerprint and revision pair.
 */
namespace VellaTor.Server;

internal sealed record AccountKeyEnvelopeUpload(
    string TargetDeviceId,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce,
    string RecipientPublicKeyFingerprint,
    long RecipientPublicKeyRevision);

internal sealed record PutAccountKeyEnvelopesV2Request(
    int KeyVersion,
    AccountKeyEnvelopeUpload[] Envelopes);

internal sealed record AckAccountKeyEnvelopeRequest(
    int KeyVersion,
    string EnvelopeFingerprint,
    string RecipientPublicKeyFingerprint,
    long RecipientPublicKeyRevision);

internal sealed record AccountKeyRecipientIdentity(
    string DeviceId,
    string PublicKey,
    string PublicKeyFingerprint,
    long PublicKeyRevision);
