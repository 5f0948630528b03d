/*
 * Turns a relay-supplied device grant into a checked grant envelope. Each base64url field is
 * strictly decoded into bytes within fixed length bounds, and the envelope's shape is validated. A
 * SHA-256 digest is then recomputed locally over a labelled canonical encoding and compared with
 * the relay's claimed digest. The Grant and PeerPublicKeyBase64 properties redo this parsing on
 * every read, so malformed input throws instead of yielding partial values.
 */
using System.Text.Json.Serialization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// The relay responses are untrusted. Re-derive every usable commitment locally.
internal sealed record ContactClipboardDeviceGrantDto(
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
    string Ciphertext,
    string EnvelopeDigest,
    DateTimeOffset? CreatedAtUtc)
{
    /// <summary>The grant envelope rebuilt from these fields (<see cref="ToEnvelope"/>; digest checked).</summary>
    [JsonIgnore]
    public ContactClipboardDeviceGrantEnvelope Grant => ToEnvelope();

    /// <summary>The device id the relay claims for the joining (new) device.</summary>
    [JsonIgnore]
    public string ClaimedDeviceId => JoiningDeviceId;

    /// <summary>The joining device's public key as base64 SPKI (the form <see cref="DeviceKeyPair.PublicKeyBase64"/> has).</summary>
    [JsonIgnore]
    public string PeerPublicKeyBase64 => Convert.ToBase64String(
        ParseVariableBase64Url(JoiningDevicePublicKey, 80, 160, nameof(JoiningDevicePublicKey)));

    public ContactClipboardDeviceGrantEnvelope ToEnvelope()
    {
        // Public keys may be 80 to 160 bytes and the ciphertext 97 to 1,024 bytes. The key-set
        // hash must be exactly 32 bytes and the nonce exactly 12.
        var envelope = new ContactClipboardDeviceGrantEnvelope(
            new ContactClipboardDeviceGrantTranscript(
                RelayDomain,
                ContactClipboardCanonical.ParseParticipantId(OwnerParticipantId),
                ContactClipboardCanonical.ParseParticipantId(JoinRequestId),
                GrantingDeviceId,
                ParseVariableBase64Url(GrantingDevicePublicKey, 80, 160, nameof(GrantingDevicePublicKey)),
                JoiningDeviceId,
                ParseVariableBase64Url(JoiningDevicePublicKey, 80, 160, nameof(JoiningDevicePublicKey))),
            GrantEpoch,
            ContactClipboardCanonical.ParseBase64Url(KeySetHash, 32, nameof(KeySetHash)),
            ContactClipboardCanonical.ParseBase64Url(Nonce, 12, nameof(Nonce)),
            ParseVariableBase64Url(Ciphertext, 97, 1_024, nameof(Ciphertext)));
        envelope.ValidateShape();

        // The claimed digest is parsed to exactly 32 bytes, so a wrong-length digest fails here as
        // a format error, not as a mismatch.
        var claimed = ContactClipboardCanonical.ParseBase64Url(EnvelopeDigest, 32, nameof(EnvelopeDigest));
        // The label and the order of encoded fields define the digest. Changing either makes every
        // correctly formed grant fail the comparison below.
        var computed = ContactClipboardCanonical.Sha256(ContactClipboardCanonical.Encode(
            "vellator-contact-custody-carrier-v1",
            envelope.Transcript.CanonicalBytes(),
            ContactClipboardCanonical.U64(envelope.GrantEpoch),
            envelope.KeySetHash,
            envelope.Nonce,
            envelope.Ciphertext));
        // Comparison in fixed time does not reveal how many leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(computed, claimed))
        {
            throw new CryptographicException("Contact device grant digest is invalid.");
        }

        return envelope;
    }

    private static byte[] ParseVariableBase64Url(string value, int minLength, int maxLength, string field)
    {
        // Rejects null, empty, any padding, and any character outside ASCII letters, digits, '-'
        // and '_'.
        if (string.IsNullOrEmpty(value) || value.Contains('=') || value.Any(ch =>
                !char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_')))
        {
            throw new FormatException(field + " is not strict unpadded base64url.");
        }

        var standard = value.Replace('-', '+').Replace('_', '/');
        // A length with remainder 1 can never be valid base64. For example, "AAA" has remainder 3,
        // gets one "=" and decodes to 2 bytes.
        var padding = (standard.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException(field + " has an invalid encoded length."),
        };
        var decoded = Convert.FromBase64String(standard + padding);
        // Re-encoding and comparing rejects non-canonical spellings. For example, "AB" decodes to
        // the single byte 0x00, which re-encodes as "AA", so "AB" fails. This gives each byte
        // string exactly one accepted form.
        if (decoded.Length < minLength || decoded.Length > maxLength
            || !string.Equals(ContactClipboardCanonical.Base64Url(decoded), value, StringComparison.Ordinal))
        {
            throw new FormatException(field + " has an invalid encoded value.");
        }

        return decoded;
    }
}
