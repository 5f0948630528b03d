/*
 * Holds the byte-level rules that clipboard contact crypto depends on, and a journal that records
 * how far applying an offer has got. Relay origins are normalized to one canonical text, and the
 * listed production hosts collapse into a single origin. Participant ids, strings, lengths and
 * integers become fixed big-endian, length-prefixed fields; Encode and SigningInput join them into
 * the exact bytes that get signed or hashed. P-256 keys move as 65-byte uncompressed points or
 * SPKI, and signature checks return false instead of throwing. The journal entry only moves
 * forward one step at a time, is validated before and after each step, and maps its state to a
 * recovery action after a restart.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

public static class ContactClipboardCanonical
{
    /// <summary>
    /// Encoder with no BOM that throws on invalid input, so an unpaired surrogate or a bad byte
    /// sequence fails instead of being silently replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    private const string ProductionRelayOrigin = "https://relay-main.example";

    /// <summary>
    /// Ordinal comparison is enough because hosts are lowercased before lookup.
    /// </summary>
    private static readonly HashSet<string> ProductionRelayHosts = new(StringComparer.Ordinal)
    {
        "relay-one.example",
        "www.relay-one.example",
        "origin.relay-one.example",
        "r1.relay-one.example",
        "r2.relay-one.example",
        "relay-main.example",
        "www.relay-main.example",
        "origin.relay-main.example",
        "sync.relay-partner.example"
    };

    /// <summary>
    /// Each entry is an HTTPS origin whose host is in ProductionRelayHosts, so each one normalizes
    /// to ProductionRelayOrigin.
    /// </summary>
    public static IReadOnlyList<string> LegacyProductionRelayOrigins { get; } =
    [
        "https://relay-one.example",
        "https://www.relay-one.example",
        "https://origin.relay-one.example",
        "https://r1.relay-one.example",
        "https://r2.relay-one.example",
        "https://www.relay-main.example",
        "https://origin.relay-main.example",
        "https://sync.relay-partner.example"
    ];

    public static string NormalizeRelayOrigin(string? value)
    {
        var origin = value?.Trim();
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) ||
            !(uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
              uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback) ||
            !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/" || !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new FormatException("Relay origin must be an HTTPS origin without credentials, path, query, or fragment.");
        }

        // The host is lowercased in its IDN (punycode) form, so visually different spellings of
        // one host give the same text.
        var host = uri.IdnHost.ToLowerInvariant();
        var defaultPort = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? 443 : 80;
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            uri.Port == defaultPort && ProductionRelayHosts.Contains(host))
        {
            return ProductionRelayOrigin;
        }

        // Brackets an IPv6 host so that the port suffix stays separate from the address.
        if (uri.HostNameType == UriHostNameType.IPv6)
            host = $"[{host}]";
        return $"{uri.Scheme.ToLowerInvariant()}://{host}{(uri.Port == defaultPort ? string.Empty : $":{uri.Port}")}";
    }

    public static void RequireCanonicalRelayOrigin(string value)
    {
        // The input must already equal its own normalized form, so trailing "/", uppercase, an
        // explicit default port or a legacy production host all fail here.
        if (!NormalizeRelayOrigin(value).Equals(value, StringComparison.Ordinal))
            throw new FormatException("Relay origin must use its canonical lowercase origin form.");
    }

    public static Guid ParseParticipantId(string? value)
    {
        var text = value ?? string.Empty;
        // Only the 32-character "N" and 36-character "D" forms are accepted, so braces,
        // parentheses and other lengths are rejected. A null value is treated as empty and throws.
        if ((text.Length != 32 && text.Length != 36) ||
            !Guid.TryParseExact(text, text.Length == 32 ? "N" : "D", out var guid))
        {
            throw new FormatException("Participant id must be a canonical Guid N or D value.");
        }

        return guid;
    }

    public static string ParticipantIdText(Guid value) => value.ToString("D").ToLowerInvariant();

    public static byte[] ParticipantIdBytes(Guid value)
    {
        var result = new byte[16];
        // Writes the Guid in big-endian byte order, where the text "00112233-…" gives first byte
        // 0x00, rather than in Guid's default mixed-endian layout.
        if (!value.TryWriteBytes(result, bigEndian: true, out var written) || written != result.Length)
            throw new CryptographicException("Could not encode participant id.");
        return result;
    }

    /// <summary>
    /// The label is length-prefixed, but the fields are appended raw, so a caller must pass
    /// variable-length data through Bytes or Text to keep the encoding unambiguous.
    /// </summary>
    public static byte[] Encode(string label, params byte[][] fields)
    {
        using var stream = new MemoryStream();
        WriteText(stream, label);
        foreach (var field in fields)
            stream.Write(field);
        return stream.ToArray();
    }

    /// <summary>
    /// A null value throws ArgumentNullException rather than encoding as empty.
    /// </summary>
    public static byte[] Text(string value) => Bytes(StrictUtf8.GetBytes(value ?? throw new ArgumentNullException(nameof(value))));

    public static string ReadStrictUtf8(ReadOnlySpan<byte> value) => StrictUtf8.GetString(value);

    public static byte[] Bytes(ReadOnlySpan<byte> value)
    {
        // Layout is a 4-byte big-endian length, then the data: [0xAA, 0xBB] becomes 00 00 00 02 AA
        // BB, and empty input becomes 00 00 00 00. The checked arithmetic throws on overflow.
        var result = new byte[checked(4 + value.Length)];
        BinaryPrimitives.WriteUInt32BigEndian(result, checked((uint)value.Length));
        value.CopyTo(result.AsSpan(4));
        return result;
    }

    public static byte[] U32(uint value)
    {
        var result = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(result, value);
        return result;
    }

    public static byte[] U64(ulong value)
    {
        var result = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(result, value);
        return result;
    }

    /// <summary>
    /// Standard base64 with the padding removed and "+" and "/" swapped for "-" and "_".
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Gives the unpadded character count, ceil(8n/6). For example, 32 bytes gives (256+5)/6 = 43
    /// characters, and 16 bytes gives 22.
    /// </summary>
    private static int Base64UrlEncodedLength(int byteLength) => checked(byteLength * 8 + 5) / 6;

    public static byte[] ParseBase64Url(string? value, int exactLength, string field)
    {
        // The length is checked first, so a null value or a wrong size fails before any character
        // scan.
        if (exactLength < 0 || value?.Length != Base64UrlEncodedLength(exactLength))
            throw new FormatException(field + " has an invalid encoded length.");
        if (string.IsNullOrEmpty(value) || value.Contains('=') ||
            value.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')))
        {
            throw new FormatException(field + " is not strict unpadded base64url.");
        }

        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that Convert needs. A 43-character value has a remainder of 3 and
        // gets "=". A remainder of 1 can never come from whole bytes.
        base64 += (base64.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException(field + " has an invalid length.")
        };

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            throw new FormatException(field + " is not valid base64url.", ex);
        }

        // Re-encoding must reproduce the input exactly. This rejects values whose unused low bits
        // in the last character are not zero, so each byte array has one accepted spelling.
        if (bytes.Length != exactLength || !Base64Url(bytes).Equals(value, StringComparison.Ordinal))
            throw new FormatException(field + " has a noncanonical value or invalid decoded length.");
        return bytes;
    }

    internal static void RequireP256(ECParameters parameters, string field)
    {
        // The curve is compared by OID string, so an explicit curve with no OID fails here.
        if (!string.Equals(parameters.Curve.Oid.Value, ECCurve.NamedCurves.nistP256.Oid.Value, StringComparison.Ordinal))
            throw new CryptographicException(field + " must use the P-256 named curve.");
    }

    public static byte[] ExportRawPublic(ECDiffieHellman key) => RawPoint(key.ExportParameters(includePrivateParameters: false));

    public static byte[] ExportRawPublic(ECDsa key) => RawPoint(key.ExportParameters(includePrivateParameters: false));

    /// <summary>
    /// Builds the key from an uncompressed point. If import throws, the new key is disposed before
    /// the exception is rethrown; on success the caller owns and must dispose it.
    /// </summary>
    public static ECDiffieHellman ImportEcdhPublic(ReadOnlySpan<byte> raw)
    {
        var parameters = PublicParameters(raw);
        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportParameters(parameters);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public static ECDsa ImportEcdsaPublic(ReadOnlySpan<byte> raw)
    {
        var parameters = PublicParameters(raw);
        var key = ECDsa.Create();
        try
        {
            key.ImportParameters(parameters);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public static byte[] Sha256(ReadOnlySpan<byte> value) => SHA256.HashData(value);

    /// <summary>
    /// The bytes a signature under <paramref name="label"/> covers: the length-prefixed label, then
    /// the length-prefixed <paramref name="body"/>, so no body can pass for one under another label.
    /// </summary>
    public static byte[] SigningInput(string label, ReadOnlySpan<byte> body) => Encode(label, Bytes(body));

    /// <summary>
    /// Verifies an ECDSA P-256 / SHA-256 signature (64-byte IEEE P1363) over
    /// <paramref name="signingInput"/>. The key is a 65-byte uncompressed point or P-256 SPKI. A
    /// malformed key or signature verifies as false instead of throwing.
    /// </summary>
    public static bool VerifyWithChallenge(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> signature,
        ReadOnlySpan<byte> signingInput)
    {
        if (signature.Length != 64 || publicKey.IsEmpty) return false;
        try
        {
            // Exactly 65 bytes is read as a raw point; any other non-empty length is tried as
            // SPKI. Only CryptographicException is turned into false.
            using var verifier = publicKey.Length == 65 ? ImportEcdsaPublic(publicKey) : ImportEcdsaSpki(publicKey);
            return verifier.VerifyData(signingInput, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static ECDsa ImportEcdsaSpki(ReadOnlySpan<byte> spki)
    {
        var key = ECDsa.Create();
        try
        {
            // The read count is checked after the curve test, so extra bytes after a valid SPKI
            // are rejected instead of ignored.
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            RequireP256(key.ExportParameters(false), "Device signing key");
            if (read != spki.Length) throw new CryptographicException("Device signing key has trailing bytes.");
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    public static string FormatSecurityCode(ReadOnlySpan<byte> digest)
    {
        if (digest.Length < 20)
            throw new ArgumentException("Security-code digest must contain at least 20 bytes.", nameof(digest));
        // Uses only the first 20 bytes, giving 40 uppercase hex characters shown as ten
        // space-separated groups of four, such as "1A2B 3C4D …".
        var hex = Convert.ToHexString(digest[..20]);
        return string.Join(' ', Enumerable.Range(0, 10).Select(index => hex.Substring(index * 4, 4)));
    }

    internal static byte[] DeriveKey(ReadOnlySpan<byte> shared, ReadOnlySpan<byte> salt, string info) =>
        DeriveKey(shared, salt, StrictUtf8.GetBytes(info));

    /// <summary>
    /// HKDF-SHA256 with a 32-byte output. The inputs are copied into arrays for the byte[]
    /// overload, and the copies are zeroed in finally whether or not derivation throws. The
    /// caller's spans are left as they are.
    /// </summary>
    internal static byte[] DeriveKey(ReadOnlySpan<byte> shared, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
    {
        var ikm = shared.ToArray();
        var managedSalt = salt.ToArray();
        var managedInfo = info.ToArray();
        try
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, managedSalt, managedInfo);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ikm);
            CryptographicOperations.ZeroMemory(managedSalt);
            CryptographicOperations.ZeroMemory(managedInfo);
        }
    }

    private static void WriteText(Stream stream, string value)
    {
        var bytes = Text(value);
        stream.Write(bytes);
    }

    private static byte[] RawPoint(ECParameters parameters)
    {
        var x = parameters.Q.X;
        var y = parameters.Q.Y;
        // Requires 32-byte coordinates, so a key on a curve with another coordinate size, such as
        // 48 bytes, throws instead of producing a wrong-length point.
        if (x is null || x.Length != 32 || y is null || y.Length != 32)
            throw new CryptographicException("P-256 public key has an invalid shape.");
        var result = new byte[65];
        result[0] = 0x04;
        x.CopyTo(result, 1);
        y.CopyTo(result, 33);
        return result;
    }

    private static ECParameters PublicParameters(ReadOnlySpan<byte> raw)
    {
        // Requires the 0x04 uncompressed prefix and exactly 65 bytes, so compressed points are not
        // accepted.
        if (raw.Length != 65 || raw[0] != 0x04)
            throw new CryptographicException("P-256 public key must be a 65-byte uncompressed point.");
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = raw.Slice(1, 32).ToArray(), Y = raw.Slice(33, 32).ToArray() }
        };
    }
}

/// <summary>
/// Values start at 1, so a default of 0 is undefined and Validate rejects it. Advance only allows
/// the order Claimed, Ready, WriteStarted, Applied, Acked.
/// </summary>
public enum ContactClipboardApplyState
{
    Claimed = 1,
    Ready = 2,
    WriteStarted = 3,
    Applied = 4,
    Acked = 5,
    // Names the launcher uses for the same states: a claim in hand, an unfinished write, an
    // applied entry awaiting its acknowledgement, and an acknowledged (receipted) entry.
    Claiming = Claimed,
    Applying = WriteStarted,
    AckPending = Applied,
    Acknowledged = Acked,
    Receipted = Acked,
    Confirmed = Acked
}

/// <summary>
/// RecoveryAction maps each state to one of these actions; the aliases below share the same numeric
/// values.
/// </summary>
public enum ContactClipboardRecoveryAction
{
    ResumePreparation = 1,
    ReportUnknown = 2,
    RetryAcknowledgement = 3,
    Complete = 4,
    // Names the launcher's incoming refresh uses: an applied entry waits for its acknowledgement
    // heartbeat, and an unknown write outcome is verified again before anything is copied.
    AwaitHeartbeat = RetryAcknowledgement,
    VerifyAtomically = ReportUnknown
}

/// <summary>
/// An immutable journal record. Each step returns a copy through "with", and that copy shares its
/// byte arrays with the entry it came from.
/// </summary>
public sealed record ContactClipboardApplyJournalEntry(
    string RelayDomain,
    Guid OwnerParticipantId,
    Guid OfferId,
    Guid ApplyAttemptId,
    byte[] EnvelopeDigest,
    ContactClipboardApplyState State,
    long Revision,
    long UpdatedAtUnixMs,
    byte[]? ClaimToken = null,
    byte[]? ReceiptSignature = null,
    ulong? ReceiptAppliedAtUnixMs = null,
    byte[]? ReceiptRecipientKeySetHash = null,
    byte[]? ReceiptSignerSigningPublicKey = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    uint? AppliedFormat = null)
{
    public void Validate()
    {
        ContactClipboardCanonical.RequireCanonicalRelayOrigin(RelayDomain);
        // Enforces these rules: non-empty ids, a 32-byte digest, a revision of at least 1, and a
        // defined state. A claim token, if present, is 32 bytes. A receipt signature (64 bytes)
        // and its applied time appear together. The key-set hash (32 bytes) and signer key (65
        // bytes) appear only as a pair and only with a signature. A supported AppliedFormat is
        // allowed only in Applied or Acked.
        if (OwnerParticipantId == Guid.Empty || OfferId == Guid.Empty || ApplyAttemptId == Guid.Empty ||
            EnvelopeDigest.Length != 32 || Revision < 1 || UpdatedAtUnixMs < 0 ||
            !Enum.IsDefined(State) || ClaimToken?.Length is not null and not 32 ||
            (ReceiptSignature is null) != !ReceiptAppliedAtUnixMs.HasValue ||
            ReceiptSignature?.Length is not null and not 64 ||
            (ReceiptSignature is null && (ReceiptRecipientKeySetHash is not null ||
                                          ReceiptSignerSigningPublicKey is not null)) ||
            ReceiptRecipientKeySetHash?.Length is not null and not 32 ||
            ReceiptSignerSigningPublicKey?.Length is not null and not 65 ||
            (ReceiptRecipientKeySetHash is null) != (ReceiptSignerSigningPublicKey is null) ||
            (AppliedFormat is { } format && (!ContactClipboardOfferHeader.IsSupportedFormat(format) ||
                (State != ContactClipboardApplyState.Applied &&
                 State != ContactClipboardApplyState.Acked))))
        {
            throw new CryptographicException("Contact clipboard apply journal entry is invalid.");
        }
    }

    public ContactClipboardApplyJournalEntry Advance(
        ContactClipboardApplyState next,
        long nowUnixMs,
        uint? appliedFormat = null)
    {
        // Checks the current entry first, so a corrupt entry cannot advance.
        Validate();
        if (nowUnixMs < UpdatedAtUnixMs)
            throw new InvalidOperationException("Contact clipboard journal time cannot move backwards.");
        // A format may be supplied only on the WriteStarted to Applied step. This check runs
        // before the same-state shortcut, so Advance(Applied, now, format) on an Applied entry
        // throws.
        if (appliedFormat.HasValue && (State != ContactClipboardApplyState.WriteStarted ||
                                       next != ContactClipboardApplyState.Applied ||
                                       !ContactClipboardOfferHeader.IsSupportedFormat(appliedFormat.Value)))
        {
            throw new InvalidOperationException("Actual format belongs to the Applied transition.");
        }
        // Repeating the current state returns this entry unchanged, keeping its revision and
        // timestamp as they were.
        if (next == State)
            return this;
        var allowed = (State, next) is
            (ContactClipboardApplyState.Claimed, ContactClipboardApplyState.Ready) or
            (ContactClipboardApplyState.Ready, ContactClipboardApplyState.WriteStarted) or
            (ContactClipboardApplyState.WriteStarted, ContactClipboardApplyState.Applied) or
            (ContactClipboardApplyState.Applied, ContactClipboardApplyState.Acked);
        if (!allowed)
            throw new InvalidOperationException("Contact clipboard journal transition is not allowed.");
        // For example, Revision 3 in WriteStarted, advanced to Applied with format f, gives
        // Revision 4, the new time and AppliedFormat f. Later steps keep f because a null argument
        // falls back to the stored value.
        var advanced = this with
        {
            State = next,
            Revision = checked(Revision + 1),
            UpdatedAtUnixMs = nowUnixMs,
            AppliedFormat = appliedFormat ?? AppliedFormat
        };
        // Validates the result as well, so the step cannot produce an entry that breaks the rules
        // above.
        advanced.Validate();
        return advanced;
    }

    public ContactClipboardRecoveryAction RecoveryAction()
    {
        Validate();
        // Claimed and Ready can resume preparation. WriteStarted means the clipboard write may or
        // may not have happened. Applied still needs its acknowledgement, and Acked is finished.
        return State switch
        {
            ContactClipboardApplyState.Claimed or ContactClipboardApplyState.Ready =>
                ContactClipboardRecoveryAction.ResumePreparation,
            ContactClipboardApplyState.WriteStarted =>
                ContactClipboardRecoveryAction.ReportUnknown,
            ContactClipboardApplyState.Applied =>
                ContactClipboardRecoveryAction.RetryAcknowledgement,
            ContactClipboardApplyState.Acked =>
                ContactClipboardRecoveryAction.Complete,
            _ => throw new CryptographicException("Contact clipboard journal state is unsupported.")
        };
    }
}
