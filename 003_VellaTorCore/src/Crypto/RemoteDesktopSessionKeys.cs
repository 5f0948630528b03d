using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The per-session frame keys both ends derive from the negotiated 32-byte session key: one
/// AES-256-GCM channel per direction, each with its own strictly increasing frame sequence.
///
/// <para>Wire frame: version (1) · frame type (1) · big-endian sequence (8) · ciphertext ·
/// GCM tag (16). The 10-byte header and the session id are the AAD; the 12-byte nonce is the
/// direction word followed by the sequence, so no nonce repeats under one key.</para>
/// </summary>
public sealed class RemoteDesktopSessionKeys : IDisposable
{
    public const byte WireVersion = 1;
    public const int HeaderBytes = 10;
    public const int TagBytes = 16;
    public const int MaxPlaintextBytes = 65536 + 256 - HeaderBytes - TagBytes;

    private static readonly byte[] Info = Encoding.UTF8.GetBytes("vellator-remote-desktop-frames-v1");

    private readonly byte[] _sessionKey;

    private RemoteDesktopSessionKeys(byte[] sessionKey, string sessionId, bool producer)
    {
        _sessionKey = sessionKey;
        var sessionIdBytes = Encoding.UTF8.GetBytes(sessionId);
        var forward = new Channel(sessionKey, sessionIdBytes, RemoteDesktopDirection.InitiatorToTarget);
        var backward = new Channel(sessionKey, sessionIdBytes, RemoteDesktopDirection.TargetToInitiator);
        Outbound = producer ? forward : backward;
        Inbound = producer ? backward : forward;
    }

    /// <summary>Frames this end seals.</summary>
    public Channel Outbound { get; }

    /// <summary>Frames this end opens.</summary>
    public Channel Inbound { get; }

    /// <summary>
    /// Takes ownership of <paramref name="sessionKey"/> (wiped on dispose). The producer is the
    /// initiator: its outbound channel runs initiator to target.
    /// </summary>
    public static RemoteDesktopSessionKeys Adopt(byte[] sessionKey, string sessionId, bool producer)
    {
        ArgumentNullException.ThrowIfNull(sessionKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        if (sessionKey.Length != RemoteDesktopSessionEnvelope.SessionKeySizeBytes)
            throw new ArgumentException("Session key must be 32 bytes.", nameof(sessionKey));
        return new RemoteDesktopSessionKeys(sessionKey, sessionId, producer);
    }

    public void Dispose()
    {
        Outbound.Dispose();
        Inbound.Dispose();
        CryptographicOperations.ZeroMemory(_sessionKey);
    }

    /// <summary>One direction's key and sequence. Not thread-safe: callers serialize sends.</summary>
    public sealed class Channel : IDisposable
    {
        private readonly AesGcm _aead;
        private readonly byte[] _sessionId;
        private readonly uint _direction;
        private bool _disposed;

        internal Channel(byte[] sessionKey, byte[] sessionId, RemoteDesktopDirection direction)
        {
            _sessionId = sessionId;
            _direction = (uint)direction;
            Span<byte> info = stackalloc byte[Info.Length + 1];
            Info.CopyTo(info);
            info[^1] = (byte)direction;
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, sessionKey, 32, sessionId, info.ToArray());
            try { _aead = new AesGcm(key, TagBytes); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }

        /// <summary>The sequence the next frame carries; equals the number of frames so far.</summary>
        public ulong NextSequence { get; private set; }

        /// <summary>True once a Close frame passed this channel; nothing follows it.</summary>
        public bool IsClosed { get; private set; }

        public byte[] Seal(RemoteDesktopFrameType frameType, ReadOnlySpan<byte> plaintext)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsClosed) throw new InvalidOperationException("The channel is closed.");
            if (plaintext.Length > MaxPlaintextBytes)
                throw new ArgumentException("Frame plaintext is too large.", nameof(plaintext));
            var wire = new byte[HeaderBytes + plaintext.Length + TagBytes];
            WriteHeader(wire, frameType, NextSequence);
            Span<byte> nonce = stackalloc byte[12];
            Nonce(nonce, NextSequence);
            _aead.Encrypt(nonce, plaintext, wire.AsSpan(HeaderBytes, plaintext.Length),
                wire.AsSpan(HeaderBytes + plaintext.Length, TagBytes), Aad(wire.AsSpan(0, HeaderBytes)));
            NextSequence++;
            if (frameType == RemoteDesktopFrameType.Close) IsClosed = true;
            return wire;
        }

        /// <summary>
        /// Opens the next frame. A frame out of sequence, of an unknown type or version, or that
        /// fails authentication throws <see cref="CryptographicException"/>.
        /// </summary>
        public (RemoteDesktopFrameType FrameType, byte[] Plaintext) Open(ReadOnlySpan<byte> wire)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsClosed) throw new CryptographicException("The channel is closed.");
            if (wire.Length < HeaderBytes + TagBytes || wire[0] != WireVersion)
                throw new CryptographicException("Malformed remote desktop frame.");
            var frameType = (RemoteDesktopFrameType)wire[1];
            if (!Enum.IsDefined(frameType)) throw new CryptographicException("Unknown remote desktop frame type.");
            var sequence = BinaryPrimitives.ReadUInt64BigEndian(wire.Slice(2, 8));
            if (sequence != NextSequence) throw new CryptographicException("Remote desktop frame out of sequence.");
            var length = wire.Length - HeaderBytes - TagBytes;
            var plaintext = new byte[length];
            Span<byte> nonce = stackalloc byte[12];
            Nonce(nonce, sequence);
            _aead.Decrypt(nonce, wire.Slice(HeaderBytes, length), wire.Slice(HeaderBytes + length, TagBytes),
                plaintext, Aad(wire[..HeaderBytes]));
            NextSequence++;
            if (frameType == RemoteDesktopFrameType.Close) IsClosed = true;
            return (frameType, plaintext);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _aead.Dispose();
        }

        private static void WriteHeader(Span<byte> wire, RemoteDesktopFrameType frameType, ulong sequence)
        {
            wire[0] = WireVersion;
            wire[1] = (byte)frameType;
            BinaryPrimitives.WriteUInt64BigEndian(wire.Slice(2, 8), sequence);
        }

        private void Nonce(Span<byte> nonce, ulong sequence)
        {
            BinaryPrimitives.WriteUInt32BigEndian(nonce[..4], _direction);
            BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], sequence);
        }

        private byte[] Aad(ReadOnlySpan<byte> header)
        {
            var aad = new byte[header.Length + _sessionId.Length];
            header.CopyTo(aad);
            _sessionId.CopyTo(aad, header.Length);
            return aad;
        }
    }
}
