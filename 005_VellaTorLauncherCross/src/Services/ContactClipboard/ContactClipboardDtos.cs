/*
 * Records that carry contact-clipboard wire data: an error with status, code, retry flag and
 * optional retry delay; a result holding either a value or an error; and a directory key-set entry
 * in string form. The key-set entry becomes a public key set by decoding its base64url fields at
 * fixed byte lengths, validating the set, and comparing its recomputed hash with the stated one.
 */
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed record ContactClipboardWireError(
    System.Net.HttpStatusCode Status,
    string Code,
    bool Retryable,
    int? RetryAfterSeconds,
    string? Reason = null)
{
    /// <summary>
    /// An error that carries no retry-after hint; <paramref name="ReasonCode"/> fills
    /// <see cref="Reason"/>.
    /// </summary>
    public ContactClipboardWireError(
        System.Net.HttpStatusCode Status,
        string Code,
        bool Retryable,
        string? ReasonCode = null)
        : this(Status, Code, Retryable, null, ReasonCode)
    {
    }
}

internal sealed record ContactClipboardWireResult<T>(
    T? Value,
    ContactClipboardWireError? Error)
{
    /// <summary>
    /// A result with neither an error nor a value counts as failed.
    /// </summary>
    public bool Succeeded => Error is null && Value is not null;
}

internal sealed record ContactClipboardKeySetDto(
    string RelayDomain,
    string ParticipantId,
    string KeySetId,
    string ReceivePublicKey,
    string SigningPublicKey,
    string SelfSignature,
    string KeySetHash,
    long DirectoryRevision,
    long GrantEpoch,
    string State,
    string? Custody = null)
{
    /// <summary>
    /// Only the exact ordinal string "approval_required" sets this; null or any other casing reads
    /// false.
    /// </summary>
    public bool CustodyApprovalRequired => string.Equals(
        Custody, "approval_required", StringComparison.Ordinal);

    /// <summary>The owner participant, parsed from <see cref="ParticipantId"/>.</summary>
    [JsonIgnore]
    public Guid Participant => ContactClipboardCanonical.ParseParticipantId(ParticipantId);

    /// <summary>The key set's signing public key (65-byte uncompressed point), parsed from <see cref="SigningPublicKey"/>.</summary>
    [JsonIgnore]
    public byte[] SigningKey => ContactClipboardCanonical.ParseBase64Url(SigningPublicKey, 65, nameof(SigningPublicKey));

    public ContactClipboardPublicKeySet ToPublicKeySet()
    {
        // KeySetId goes through the same parser as ParticipantId. Both keys are decoded as 65-byte
        // values and the signature as 64 bytes.
        var keySet = new ContactClipboardPublicKeySet(
            RelayDomain,
            ContactClipboardCanonical.ParseParticipantId(ParticipantId),
            ContactClipboardCanonical.ParseParticipantId(KeySetId),
            ContactClipboardCanonical.ParseBase64Url(ReceivePublicKey, 65, nameof(ReceivePublicKey)),
            ContactClipboardCanonical.ParseBase64Url(SigningPublicKey, 65, nameof(SigningPublicKey)),
            ContactClipboardCanonical.ParseBase64Url(SelfSignature, 64, nameof(SelfSignature)));
        // Validation runs before the hash check, so a set that fails it is never compared.
        keySet.Validate();
        // The stated hash is decoded as 32 bytes and compared in fixed time against the recomputed
        // hash. A mismatch rejects the whole key set.
        if (!CryptographicOperations.FixedTimeEquals(
                keySet.Hash(),
                ContactClipboardCanonical.ParseBase64Url(
                    KeySetHash, 32, nameof(KeySetHash))))
            throw new CryptographicException("Contact directory key-set hash is invalid.");
        return keySet;
    }
}
