using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Pure, transport-agnostic RFB (VNC) wire-format helpers: version-banner
/// parsing/negotiation, VNC Authentication's DES-ECB challenge-response, and
/// length-prefixed-byte-string encoding. Contains no socket, file, or process
/// code and performs no secret material logging.
/// </summary>
public static class RfbProtocol
{
    /// <summary>
    /// The banner is 11 ASCII characters plus the trailing LF.
    /// </summary>
    public const int VersionBannerLength = 12;
    public const int VncAuthChallengeLength = 16;
    public const int VncAuthMaxPasswordBytes = 8;

    // RFB security-type byte codes (sent by the server as a security-type list entry
    // for RFB 3.7+, and as a single big-endian Security-type word for RFB 3.3).
    public const byte SecurityTypeInvalid = 0;
    public const byte SecurityTypeNone = 1;
    public const byte SecurityTypeVncAuth = 2;

    // SecurityResult status codes (sent as a big-endian u32).
    public const uint SecurityResultOk = 0;
    public const uint SecurityResultFailed = 1;

    // Hard ceiling on any length prefix; anything larger is never a legitimate
    // desktop name or failure reason.
    public const int MaxLengthPrefixedStringBytes = 8 * 1024;

    // Fixed-size portion of ServerInit that precedes the desktop name.
    public const int ServerInitPrefixLength = 24;

    private const byte Lf = 0x0A;

    /// <summary>
    /// The 12-byte RFB version banner, exactly "RFB ###.###\n". Throws
    /// <see cref="ArgumentOutOfRangeException"/> for an unsupported version.
    /// </summary>
    public static byte[] VersionBanner(RfbVersion version)
    {
        var text = version switch
        {
            RfbVersion.V3_3 => "RFB 003.003",
            RfbVersion.V3_7 => "RFB 003.007",
            RfbVersion.V3_8 => "RFB 003.008",
            _ => throw new ArgumentOutOfRangeException(nameof(version)),
        };
        // The 11-character text fills bytes 0 to 10, and the last byte is always LF.
        var banner = new byte[VersionBannerLength];
        Encoding.ASCII.GetBytes(text).CopyTo(banner, 0);
        banner[^1] = Lf;
        return banner;
    }

    /// <summary>
    /// Parses a 12-byte version banner. Returns
    /// <see cref="RfbVersion.Unsupported"/> for anything that is not exactly
    /// one of the three supported banners — including a banner with the
    /// correct shape but an unrecognized version digit pair.
    /// </summary>
    public static RfbVersion ParseVersionBanner(ReadOnlySpan<byte> banner)
    {
        // Length and LF are checked first, so the slice below is always exactly 11 bytes.
        if (banner.Length != VersionBannerLength || banner[^1] != Lf)
        {
            return RfbVersion.Unsupported;
        }

        // ASCII decoding turns non-ASCII bytes into '?', which none of the accepted banners
        // contains.
        var text = Encoding.ASCII.GetString(banner[..(VersionBannerLength - 1)]);

        return text switch
        {
            "RFB 003.003" => RfbVersion.V3_3,
            "RFB 003.007" => RfbVersion.V3_7,
            "RFB 003.008" => RfbVersion.V3_8,
            _ => RfbVersion.Unsupported,
        };
    }

    /// <summary>
    /// Negotiates the common version per the RFB spec: the client and server
    /// each advertise their own maximum and the session runs at whichever is
    /// lower.
    /// </summary>
    public static RfbVersion Negotiate(RfbVersion server, RfbVersion client)
    {
        if (server == RfbVersion.Unsupported || client == RfbVersion.Unsupported)
        {
            return RfbVersion.Unsupported;
        }

        // This relies on the enum's numeric order matching version order. Unsupported is handled
        // first so its numeric value never enters Min. A server at 3.8 and a client at 3.7 give
        // 3.7.
        return (RfbVersion)Math.Min((int)server, (int)client);
    }

    /// <summary>
    /// True when the server must send the extra u32 SecurityResult word after
    /// a None (no-auth) security type is chosen, for the negotiated version.
    /// RFB 3.7 and earlier skip this word entirely.
    /// </summary>
    public static bool SendsSecurityResultForNone(RfbVersion version) => version == RfbVersion.V3_8;

    /// <summary>
    /// True when a failed SecurityResult is accompanied by a length-prefixed
    /// UTF-8 reason string, for the negotiated version.
    /// </summary>
    public static bool SecurityFailureCarriesReason(RfbVersion version) => version == RfbVersion.V3_8;

    /// <summary>
    /// Computes the VNC Authentication response to a 16-byte challenge: the
    /// standard DES-ECB encryption of the challenge under a key derived purely
    /// from the password (see <see cref="BuildVncAuthKey"/>). Throws
    /// <see cref="CryptographicException"/> if the password maps to a
    /// known-weak DES key, which a caller should treat as an unusable credential.
    /// </summary>
    public static byte[] ComputeVncAuthResponse(string password, ReadOnlySpan<byte> challenge)
    {
        ArgumentNullException.ThrowIfNull(password);
        // 16 bytes is exactly two 8-byte DES blocks.
        if (challenge.Length != VncAuthChallengeLength)
        {
            throw new ArgumentException($"VNC challenge must be {VncAuthChallengeLength} bytes.", nameof(challenge));
        }

        // The key is zeroed in the finally even when DES setup or encryption throws.
        var key = BuildVncAuthKey(password);
        try
        {
            using var des = DES.Create();
            // ECB without padding turns 16 bytes into exactly 16, with each 8-byte block encrypted
            // on its own.
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            des.Key = key;

            using var encryptor = des.CreateEncryptor();
            var result = new byte[VncAuthChallengeLength];
            encryptor.TransformBlock(challenge.ToArray(), 0, VncAuthChallengeLength, result, 0);
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Builds the classic VNC Authentication DES key from a password: take up
    /// to 8 bytes of the password, bit-reverse each byte, and zero-pad to 8
    /// bytes. Bit-reversal (not byte reversal) is the historical RFB quirk and
    /// must match it exactly, or no standard VNC client can ever authenticate.
    /// </summary>
    public static byte[] BuildVncAuthKey(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // The password is encoded as UTF-8, so a non-ASCII character takes several bytes and may
        // be cut at the 8-byte limit. Bytes past the eighth are ignored, so "password1" and
        // "password2" yield the same key.
        var raw = Encoding.UTF8.GetBytes(password);
        var key = new byte[VncAuthMaxPasswordBytes];
        for (var i = 0; i < VncAuthMaxPasswordBytes; i++)
        {
            key[i] = i < raw.Length ? ReverseBits(raw[i]) : (byte)0x00;
        }

        // Reject known-weak DES keys rather than silently produce a replayable
        // or predictable response.
        if (DES.IsWeakKey(key) || DES.IsSemiWeakKey(key))
        {
            // The key is zeroed before throwing so the rejected key does not outlive the call.
            CryptographicOperations.ZeroMemory(key);
            throw new CryptographicException("The configured backend password maps to a cryptographically weak DES key that VNC Authentication cannot use.");
        }

        return key;
    }

    /// <summary>Reverses the bit order of a single byte (0b_abcdefgh -> 0b_hgfedcba).</summary>
    private static byte ReverseBits(byte value)
    {
        uint v = value;
        // Swaps adjacent bits, then bit pairs, then nibbles: 0x12 (0001 0010) becomes 0x48 (0100
        // 1000).
        v = ((v & 0x55u) << 1) | ((v >> 1) & 0x55u);
        v = ((v & 0x33u) << 2) | ((v >> 2) & 0x33u);
        v = ((v & 0x0Fu) << 4) | ((v >> 4) & 0x0Fu);
        return (byte)v;
    }

    /// <summary>
    /// Encodes the RFB 3.7+ security-type list the server sends first: a
    /// single count byte followed by that many security-type bytes.
    /// </summary>
    public static byte[] EncodeSecurityTypeList(params byte[] types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // The count must fit in one byte, and an empty list is rejected here.
        if (types.Length > 255 || types.Length == 0)
        {
            throw new ArgumentException("A security-type list must hold between 1 and 255 entries.", nameof(types));
        }

        var bytes = new byte[1 + types.Length];
        bytes[0] = (byte)types.Length;
        types.CopyTo(bytes, 1);
        return bytes;
    }

    /// <summary>Encodes the single big-endian u32 Security-type word used by RFB 3.3's server-chooses-one model.</summary>
    public static byte[] EncodeSecurityTypeWord(byte type)
    {
        var bytes = new byte[4];
        // The type fills the low byte of a big-endian word: VncAuth (2) becomes 00 00 00 02.
        BinaryPrimitives.WriteUInt32BigEndian(bytes, type);
        return bytes;
    }

    /// <summary>Encodes the big-endian u32 SecurityResult status word.</summary>
    public static byte[] EncodeSecurityResult(uint status)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, status);
        return bytes;
    }

    /// <summary>
    /// Encodes a u32-length-prefixed UTF-8 byte string (used for RFB 3.8's
    /// SecurityResult failure-reason string and the ServerInit desktop name).
    /// </summary>
    public static byte[] EncodeLengthPrefixedString(string value)
    {
        // Null encodes like an empty string, as 00 00 00 00. The ceiling applies to encoded bytes,
        // not characters; "abc" becomes 00 00 00 03 61 62 63.
        var encoded = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (encoded.Length > MaxLengthPrefixedStringBytes)
        {
            throw new ArgumentException("String exceeds the RFB length-prefix ceiling.", nameof(value));
        }

        var bytes = new byte[4 + encoded.Length];
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0, 4), (uint)encoded.Length);
        encoded.CopyTo(bytes, 4);
        return bytes;
    }

    /// <summary>Validates a length prefix against <see cref="MaxLengthPrefixedStringBytes"/>.</summary>
    public static bool IsAcceptableLengthPrefix(uint length) => length <= MaxLengthPrefixedStringBytes;
}
