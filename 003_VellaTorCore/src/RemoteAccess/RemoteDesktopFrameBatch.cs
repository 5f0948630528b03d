/*
 * Packs fully serialized remote desktop wire frames into one buffer, putting a four-byte
 * big-endian length before each frame, and splits such buffers back into separate frame arrays.
 * Every frame passes the same length-range and version-byte check when encoding and when decoding.
 * The sequence and type readers run that check before reading at fixed offsets. Both encode
 * overloads size all frames in a first pass, so the output is allocated once, then copy them in a
 * second pass.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// Length-prefixed batching of encoded remote desktop wire frames.
/// </summary>
public static class RemoteDesktopFrameBatch
{
    public const int LengthPrefixBytes = 4;
    public const byte WireVersion = 1;

    /// <summary>Minimum encoded frame wire size.</summary>
    public const int MinFrameWireBytes = 26;

    /// <summary>
    /// For example, a 30-byte frame takes 34 bytes in a batch.
    /// </summary>
    public static int EncodedFrameLength(int wireLength) => LengthPrefixBytes + wireLength;

    public static void ValidateFrame(ReadOnlySpan<byte> wire)
    {
        // The 26-byte minimum guarantees that the header bytes read at offsets 0 through 9 exist.
        if (wire.Length < MinFrameWireBytes || wire.Length > 65792)
        {
            throw new InvalidDataException("Remote desktop frame wire length is out of bounds.");
        }

        if (wire[0] != WireVersion)
        {
            throw new InvalidDataException("Remote desktop frame carries an unsupported wire version.");
        }
    }

    /// <summary>Reads the per-frame sequence from an encoded wire frame.</summary>
    public static ulong ReadSequence(ReadOnlySpan<byte> wire)
    {
        ValidateFrame(wire);
        // The sequence sits in bytes 2 to 9, after the version byte and the type byte.
        return BinaryPrimitives.ReadUInt64BigEndian(wire.Slice(2, 8));
    }

    /// <summary>Reads the frame type from an encoded wire frame.</summary>
    public static RemoteDesktopFrameType ReadFrameType(ReadOnlySpan<byte> wire)
    {
        ValidateFrame(wire);
        // Any byte value is returned cast as-is, whether or not it names a declared member.
        return (RemoteDesktopFrameType)wire[1];
    }

    /// <summary>Encodes uniform pre-serialized wire frames into one batch payload.</summary>
    public static byte[] Encode(IReadOnlyList<byte[]> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        // An empty list yields an empty payload, which Decode turns back into an empty list.
        if (frames.Count == 0)
        {
            return Array.Empty<byte>();
        }

        var total = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i] ?? throw new InvalidDataException("Null frame in remote desktop batch.");
            ValidateFrame(frame);
            // The checked sum throws OverflowException instead of wrapping to a smaller buffer.
            // For example, frames of 26 and 40 bytes give 4+26+4+40 = 74.
            total = checked(total + LengthPrefixBytes + frame.Length);
        }

        var payload = new byte[total];
        var offset = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i];

            // The prefix counts only the frame bytes, not the prefix itself.
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(offset, LengthPrefixBytes), (uint)frame.Length);
            offset += LengthPrefixBytes;
            frame.CopyTo(payload, offset);
            offset += frame.Length;
        }

        return payload;
    }

    /// <summary>Encodes wire frames; each frame must already be fully serialized.</summary>
    public static byte[] Encode(IReadOnlyList<ReadOnlyMemory<byte>> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0)
        {
            return Array.Empty<byte>();
        }

        var total = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            // A default ReadOnlyMemory gives an empty span, which fails validation as shorter than
            // 26 bytes.
            var frame = frames[i].Span;
            ValidateFrame(frame);
            total = checked(total + LengthPrefixBytes + frame.Length);
        }

        var payload = new byte[total];
        var offset = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            var frame = frames[i].Span;
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(offset, LengthPrefixBytes), (uint)frame.Length);
            offset += LengthPrefixBytes;
            frame.CopyTo(payload.AsSpan(offset, frame.Length));
            offset += frame.Length;
        }

        return payload;
    }

    /// <summary>Decodes a batch payload into wire frame byte arrays (each is a full encoded wire frame).</summary>
    public static IReadOnlyList<byte[]> Decode(ReadOnlySpan<byte> batch)
    {
        if (batch.IsEmpty)
        {
            return Array.Empty<byte[]>();
        }

        var frames = new List<byte[]>();
        var offset = 0;

        while (offset < batch.Length)
        {
            if (batch.Length - offset < LengthPrefixBytes)
            {
                throw new InvalidDataException("Truncated frame length prefix in remote desktop batch.");
            }

            var frameLength = BinaryPrimitives.ReadUInt32BigEndian(batch.Slice(offset, LengthPrefixBytes));
            // The bounds are checked on the raw unsigned value before the int cast, so a huge
            // prefix is rejected as invalid data. The 65792 cap keeps the cast below within range.
            if (frameLength < MinFrameWireBytes || frameLength > 65792)
            {
                throw new InvalidDataException("Remote desktop batch frame length is out of bounds.");
            }

            offset += LengthPrefixBytes;
            var length = checked((int)frameLength);

            // Comparing the remaining bytes, rather than offset plus length, avoids integer
            // overflow.
            if (batch.Length - offset < length)
            {
                throw new InvalidDataException("Truncated frame payload in remote desktop batch.");
            }

            var wire = batch.Slice(offset, length);
            // This repeats the length check and adds the version-byte check.
            ValidateFrame(wire);

            // ToArray copies the frame, so returned frames do not refer to the caller's batch
            // memory.
            frames.Add(wire.ToArray());
            offset += length;
        }

        return frames;
    }
}
