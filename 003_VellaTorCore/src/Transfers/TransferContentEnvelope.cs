/*
 * Carries the data for manual end-to-end transfers: a signed admission paired with its base64
 * manifest, a binary manifest format, a disposable 32-byte content key, and a published key-set
 * root. ValidateManifest ties the manifest text to the admission by hash. The encrypted manifest
 * writes a fixed 45-byte header plus an optional UTF-8 note, and Decode reverses that with strict
 * size checks. The root builds a public key set for a relay and requires its recomputed hash to
 * match the stored one, while From produces a root from an existing set.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;
namespace VellaTor.Core.Transfers;

public sealed record ManualTransferKeyEnvelope(ManualTransferAdmission Admission, string Manifest)
{
    public void ValidateManifest()
    {
        // Runs Manifest through B64Range with bounds 73 and 16457 and hashes the returned bytes
        // with SHA-256. The hex digest must equal Admission.ManifestHash, or validation fails with
        // manual_e2e_manifest_invalid.
        ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Hex(SHA256.HashData(
            ManualTransferE2eProtocol.B64Range(Manifest, 73,
                16457))) == Admission.ManifestHash,
            "manual_e2e_manifest_invalid");
        // Both results are discarded, so these two calls matter only for any checks they make on
        // the admission.
        Admission.SigningBytes();
        ManualTransferE2eProtocol.B64(Admission.Signature, 64);
    }
}

public sealed record ManualTransferEncryptedManifest(
    long Length,
    string Hash,
    string? Note)
{
    /// <summary>
    /// The bytes the item occupies once received. Manual transfer items travel as they are (no
    /// compression layer), so this equals <see cref="Length"/>.
    /// </summary>
    public long CompressedByteCount => Length;

    public byte[] Encode()
    {
        ManualTransferE2eProtocol.Require(Length >= 0 &&
            Length <= 1073741824L,
            "manual_e2e_logical_length_invalid");
        // The encoder is built to throw on invalid input, so a note with unpaired surrogates fails
        // here instead of being replaced.
        var note = Note is null ? null : new UTF8Encoding(false, true).GetBytes(Note);
        // This limits UTF-16 characters, not encoded bytes. 4096 characters encode to at most
        // 12288 bytes, which fits under Decode's 16384-byte cap.
        ManualTransferE2eProtocol.Require(Note is null ||
            Note.Length <= 4096,
            "manual_e2e_note_invalid");
        // Layout: byte 0 is version 1, bytes 1–8 hold the length in big-endian order, bytes 9–40
        // hold the hash, and bytes 41–44 hold the note size, with uint.MaxValue meaning no note.
        // Note bytes follow. For example, note "hi" gives 47 bytes.
        var bytes = new byte[45 + (note?.Length ?? 0)];
        bytes[0] = 1;
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(1), (ulong)Length);
        ManualTransferE2eProtocol.HashBytes(Hash).CopyTo(bytes, 9);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(41),
            note is null ? uint.MaxValue : (uint)note.Length);
        note?.CopyTo(bytes, 45);
        return bytes;
    }

    public static ManualTransferEncryptedManifest Decode(ReadOnlySpan<byte> bytes)
    {
        ManualTransferE2eProtocol.Require(bytes.Length >= 45 && bytes[0] == 1,
            "manual_e2e_manifest_invalid");
        var length = BinaryPrimitives.ReadUInt64BigEndian(bytes[1..9]);
        var noteSize = BinaryPrimitives.ReadUInt32BigEndian(bytes[41..45]);
        // With no note the input must be exactly 45 bytes. Otherwise the total must be exactly 45
        // plus the note size, so any trailing bytes are rejected.
        ManualTransferE2eProtocol.Require(length <= 1073741824UL &&
            (noteSize == uint.MaxValue ? bytes.Length == 45 :
            noteSize <= 16384u &&
            bytes.Length == 45 + (int)noteSize), "manual_e2e_manifest_invalid");
        var note = noteSize == uint.MaxValue ? null
            : new UTF8Encoding(false, true).GetString(bytes[45..]);
        ManualTransferE2eProtocol.Require(note is null ||
            note.Length <= 4096, "manual_e2e_note_invalid");
        // The checked cast cannot overflow because length is already capped at 1 GiB.
        return new(checked((long)length), ManualTransferE2eProtocol.Hex(bytes.Slice(9, 32)), note);
    }
}

/// <summary>
/// Holds the caller's array itself, not a copy. Dispose zeroes that array, and Bytes throws once
/// the key is disposed.
/// </summary>
public sealed class TransferContentKey : IDisposable
{
    private readonly byte[] _bytes;
    private bool _disposed;

    internal TransferContentKey(byte[] bytes)
    {
        ManualTransferE2eProtocol.Require(bytes.Length == 32,
            "manual_e2e_dek_invalid");
        _bytes = bytes;
    }

    internal ReadOnlySpan<byte> Bytes =>
        _disposed ? throw new ObjectDisposedException(nameof(TransferContentKey))
                  : _bytes;
    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_disposed) return;
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }
}

public sealed record ManualTransferRoot(
    string ParticipantId,
    string KeySetId,
    string KeySetHash,
    string ReceivePublicKey,
    string SigningPublicKey,
    string SelfSignature,
    long Epoch)
{
    /// <summary>
    /// The epoch must be positive. The fields are parsed to their fixed sizes before Validate runs,
    /// and only then is the recomputed hash compared with KeySetHash.
    /// </summary>
    public ContactClipboardPublicKeySet PublicKeySet(string relay)
    {
        ManualTransferE2eProtocol.Require(Epoch > 0, "manual_e2e_key_epoch_invalid");
        var key = new ContactClipboardPublicKeySet(
            relay, ManualTransferE2eProtocol.Participant(ParticipantId),
            ManualTransferE2eProtocol.Participant(KeySetId),
            ManualTransferE2eProtocol.B64(ReceivePublicKey, 65),
            ManualTransferE2eProtocol.B64(SigningPublicKey, 65),
            ManualTransferE2eProtocol.B64(SelfSignature, 64));
        key.Validate();
        ManualTransferE2eProtocol.Require(ManualTransferE2eProtocol.Hex(key.Hash()) ==
            KeySetHash, "manual_e2e_directory_invalid");
        return key;
    }

    /// <summary>
    /// Formats the two IDs with "D" and base64-encodes the keys and the signature. The relay is not
    /// stored, so PublicKeySet needs it passed back in.
    /// </summary>
    public static ManualTransferRoot From(ContactClipboardPublicKeySet key,
        long epoch) =>
        new(key.ParticipantId.ToString("D"), key.KeySetId.ToString("D"),
            ManualTransferE2eProtocol.Hex(key.Hash()),
            Convert.ToBase64String(key.ReceivePublicKey),
            Convert.ToBase64String(key.SigningPublicKey),
            Convert.ToBase64String(key.SelfSignature), epoch);
}
