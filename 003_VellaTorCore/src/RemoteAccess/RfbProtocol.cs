using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Pure codecs for the fixed RFB byte sequences the native remote-interface path produces and
/// checks itself: the 12-byte protocol version banner, the 16-byte VNC Authentication response,
/// and the security-type / security-result words around them.
///
/// <para>No I/O, no clock, no network: every method is a deterministic transformation over
/// already-framed bytes.</para>
/// </summary>
public static class RfbProtocol
{
	/// <summary>Exact length, in bytes, of every RFB protocol version banner.</summary>
	public const int VersionBannerLength = 12;

	/// <summary>Exact length, in bytes, of a VNC Authentication challenge or response.</summary>
	public const int VncAuthChallengeLength = 16;

	/// <summary>A classic VNC password contributes at most 8 bytes to the DES key.</summary>
	public const int VncAuthMaxPasswordBytes = 8;

	/// <summary><c>0</c> in a security-type list signals failed security-type selection.</summary>
	public const byte SecurityTypeInvalid = 0;

	/// <summary>Security type <c>1</c> = None.</summary>
	public const byte SecurityTypeNone = 1;

	/// <summary>Security type <c>2</c> = VNC Authentication.</summary>
	public const byte SecurityTypeVncAuth = 2;

	/// <summary>Security-result <c>0</c> = OK.</summary>
	public const uint SecurityResultOk = 0;

	/// <summary>Security-result <c>1</c> = Failed.</summary>
	public const uint SecurityResultFailed = 1;

	/// <summary>Upper bound, in bytes, a length-prefixed UTF-8 string may claim. A longer length
	/// prefix is malformed.</summary>
	public const int MaxLengthPrefixedStringBytes = 8192;

	/// <summary>Length, in bytes, of the fixed-size prefix of a ServerInit message, excluding the
	/// desktop-name bytes: width 2 / height 2 / pixel_format 16 / name_length 4.</summary>
	public const int ServerInitPrefixLength = 24;

	private const byte Lf = (byte)'\n';

	/// <summary>
	/// Encodes a protocol version as its 12-byte banner: the version string (<c>"RFB 003.003"</c>,
	/// <c>"RFB 003.007"</c>, or <c>"RFB 003.008"</c>) followed by a single <c>\n</c>.
	/// </summary>
	/// <param name="version">Must be a concrete supported version — <see cref="RfbVersion.Unsupported"/>
	/// throws.</param>
	public static byte[] VersionBanner(RfbVersion version)
	{
		var versionString = version switch
		{
			RfbVersion.V3_3 => "RFB 003.003",
			RfbVersion.V3_7 => "RFB 003.007",
			RfbVersion.V3_8 => "RFB 003.008",
			_ => throw new ArgumentOutOfRangeException(nameof(version)),
		};

		var banner = new byte[VersionBannerLength];
		// The 11 ASCII characters fill bytes 0 to 10, leaving byte 11 for the newline.
		Encoding.ASCII.GetBytes(versionString).CopyTo(banner, 0);
		banner[11] = Lf;
		return banner;
	}

	/// <summary>
	/// Parses a 12-byte protocol version banner into a supported <see cref="RfbVersion"/>. Any other
	/// byte pattern is reported as <see cref="RfbVersion.Unsupported"/> rather than throwing.
	/// </summary>
	public static RfbVersion ParseVersionBanner(ReadOnlySpan<byte> banner)
	{
		// Length and terminator are checked before decoding, so a short or unterminated banner
		// cannot throw.
		if (banner.Length != VersionBannerLength || banner[11] != Lf)
		{
			return RfbVersion.Unsupported;
		}

		// Non-ASCII bytes decode to '?', so they can never match a supported version.
		var version = Encoding.ASCII.GetString(banner[..11]);
		return version switch
		{
			"RFB 003.003" => RfbVersion.V3_3,
			"RFB 003.007" => RfbVersion.V3_7,
			"RFB 003.008" => RfbVersion.V3_8,
			_ => RfbVersion.Unsupported,
		};
	}

	/// <summary>
	/// Negotiates the lower of the server's and the client's advertised version. Returns
	/// <see cref="RfbVersion.Unsupported"/> when either side is unsupported.
	/// </summary>
	public static RfbVersion Negotiate(RfbVersion server, RfbVersion client)
	{
		if (server == RfbVersion.Unsupported || client == RfbVersion.Unsupported)
		{
			return RfbVersion.Unsupported;
		}

		// This relies on the numeric values of RfbVersion rising with the protocol version.
		return (RfbVersion)Math.Min((int)server, (int)client);
	}

	/// <summary>
	/// Whether the server sends a security-result word after the None security type is selected.
	/// </summary>
	public static bool SendsSecurityResultForNone(RfbVersion version) => version == RfbVersion.V3_8;

	/// <summary>
	/// Whether a security-result failure word carries a reason string.
	/// </summary>
	public static bool SecurityFailureCarriesReason(RfbVersion version) => version == RfbVersion.V3_8;

	/// <summary>
	/// Computes the client's 16-byte response to a VNC Authentication challenge: the challenge
	/// encrypted with DES-ECB and no padding under <see cref="BuildVncAuthKey"/> of the password.
	/// <para>
	/// <paramref name="password"/> is the raw credential — never logged or placed in an error message.
	/// </para>
	/// </summary>
	/// <exception cref="ArgumentException">
	/// <paramref name="challenge"/> is not exactly <see cref="VncAuthChallengeLength"/> bytes.
	/// </exception>
	/// <exception cref="CryptographicException">
	/// The derived DES key is weak or semi-weak — see <see cref="BuildVncAuthKey"/>.
	/// </exception>
	public static byte[] ComputeVncAuthResponse(string password, ReadOnlySpan<byte> challenge)
	{
		ArgumentNullException.ThrowIfNull(password);
		if (challenge.Length != VncAuthChallengeLength)
		{
			throw new ArgumentException(
				"VNC challenge must be 16 bytes.",
				nameof(challenge));
		}

		var key = BuildVncAuthKey(password);
		try
		{
			using var des = DES.Create();
			des.Mode = CipherMode.ECB;
			des.Padding = PaddingMode.None;
			des.Key = key;
			using var encryptor = des.CreateEncryptor();
			var response = new byte[VncAuthChallengeLength];
			// With ECB mode and no padding, the 16-byte challenge is encrypted as two independent
			// 8-byte blocks into exactly 16 output bytes.
			encryptor.TransformBlock(challenge.ToArray(), 0, VncAuthChallengeLength, response, 0);
			return response;
		}
		finally
		{
			// The derived DES key is a projection of the raw backend credential — it must never
			// outlive this call on the heap.
			CryptographicOperations.ZeroMemory(key);
		}
	}

	/// <summary>
	/// Derives the classic-VNC 8-byte DES key from the configured password: the first
	/// <see cref="VncAuthMaxPasswordBytes"/> UTF-8 bytes, each independently bit-reversed, with the
	/// remaining positions zero-padded.
	/// </summary>
	/// <returns>A fresh 8-byte array of key material.</returns>
	/// <exception cref="CryptographicException">
	/// The derived key is a weak or semi-weak DES key; the key bytes are zeroed before throwing.
	/// </exception>
	public static byte[] BuildVncAuthKey(string password)
	{
		ArgumentNullException.ThrowIfNull(password);
		var passwordBytes = Encoding.UTF8.GetBytes(password);
		var key = new byte[VncAuthMaxPasswordBytes];
		// Only the first 8 UTF-8 bytes count, so longer passwords are truncated, possibly in the
		// middle of a character. For example, "ab" gives 0x86, 0x46 and then six zero bytes.
		for (var position = 0; position < VncAuthMaxPasswordBytes; position++)
		{
			key[position] = position < passwordBytes.Length
				? ReverseBits(passwordBytes[position])
				: (byte)0;
		}

		// The check runs here, so the caller gets this message instead of a failure from the DES
		// key setter, and the key is zeroed before throwing.
		if (DES.IsWeakKey(key) || DES.IsSemiWeakKey(key))
		{
			CryptographicOperations.ZeroMemory(key);
			throw new CryptographicException(
				"The configured backend password maps to a cryptographically weak DES key that VNC Authentication cannot use.");
		}

		return key;
	}

	private static byte ReverseBits(byte value)
	{
		// Every step works on a uint; only the final result is cast down to a byte.
		var source = (uint)value;
		// The first step swaps adjacent bits, the second swaps bit pairs and the third swaps
		// nibbles. For example, 0x01 becomes 0x80 and 0x61 becomes 0x86.
		source = ((source & 0x55u) << 1) | ((source >> 1) & 0x55u);
		source = ((source & 0x33u) << 2) | ((source >> 2) & 0x33u);
		source = ((source & 0x0Fu) << 4) | ((source >> 4) & 0x0Fu);
		return (byte)source;
	}

	/// <summary>
	/// Prefixes a security-type list with its 1-byte count and concatenates the types, in order given.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// <paramref name="types"/> is empty or holds more than 255 entries.
	/// </exception>
	public static byte[] EncodeSecurityTypeList(params byte[] types)
	{
		ArgumentNullException.ThrowIfNull(types);
		// The count must fit in the single leading byte, and an empty list is rejected.
		if (types.Length is > 255 or 0)
		{
			throw new ArgumentException(
				"A security-type list must hold between 1 and 255 entries.",
				nameof(types));
		}

		var encoded = new byte[1 + types.Length];
		// For example, types 1 and 2 encode as 02 01 02.
		encoded[0] = (byte)types.Length;
		types.CopyTo(encoded, 1);
		return encoded;
	}

	/// <summary>
	/// Encodes a security type as a 4-byte big-endian word.
	/// </summary>
	public static byte[] EncodeSecurityTypeWord(byte type)
	{
		var word = new byte[4];
		// The byte is widened to a 32-bit big-endian word, so type 2 becomes 00 00 00 02.
		BinaryPrimitives.WriteUInt32BigEndian(word, type);
		return word;
	}

	/// <summary>
	/// Encodes a 4-byte big-endian security-result word — 0 for OK, 1 for Failed.
	/// </summary>
	public static byte[] EncodeSecurityResult(uint status)
	{
		var result = new byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(result, status);
		return result;
	}
	/// <summary>
	/// Encodes a 4-byte big-endian length prefix followed by the string's UTF-8 bytes; a null string
	/// is encoded as empty.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// The encoded UTF-8 length exceeds <see cref="MaxLengthPrefixedStringBytes"/>.
	/// </exception>
	public static byte[] EncodeLengthPrefixedString(string value)
	{
		// A null string encodes as the four bytes 00 00 00 00.
		var payload = Encoding.UTF8.GetBytes(value ?? string.Empty);
		// The limit applies to UTF-8 bytes, not characters. For example, 3000 three-byte
		// characters make 9000 bytes and are rejected.
		if (payload.Length > MaxLengthPrefixedStringBytes)
		{
			throw new ArgumentException(
				"String exceeds the RFB length-prefix ceiling.",
				nameof(value));
		}

		var encoded = new byte[4 + payload.Length];
		// For example, "ok" encodes as 00 00 00 02 6F 6B.
		BinaryPrimitives.WriteUInt32BigEndian(encoded.AsSpan(0, 4), (uint)payload.Length);
		payload.CopyTo(encoded, 4);
		return encoded;
	}
	/// <summary>
	/// Whether a length prefix is within <see cref="MaxLengthPrefixedStringBytes"/>.
	/// </summary>
	public static bool IsAcceptableLengthPrefix(uint length) => length <= MaxLengthPrefixedStringBytes;
}
