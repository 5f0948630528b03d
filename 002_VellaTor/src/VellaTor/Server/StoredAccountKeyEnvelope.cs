namespace VellaTor.Server;

/// <summary>
/// The account-key envelope stored for one device at one key version, bound to the recipient
/// key (fingerprint and revision) it was sealed to. <see cref="EnvelopeFingerprint"/> is what the
/// device echoes back when it acknowledges the import.
/// </summary>
internal sealed record StoredAccountKeyEnvelope(
    int KeyVersion,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce,
    string EnvelopeFingerprint,
    string RecipientPublicKeyFingerprint,
    long RecipientPublicKeyRevision,
    DateTimeOffset? AcknowledgedAtUtc);
