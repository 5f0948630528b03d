// Stands in for FastRsyncNet (no registry here serves it): reads a delta written by BinaryDeltaWriter.
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;

namespace FastRsync.Delta;

/// <summary>
/// Reads <c>stream</c> (left open) front to back; a data command is passed on in pieces of at
/// most <c>readBufferSize</c> bytes. A foreign header, an unknown command or a delta cut short
/// is refused.
/// </summary>
public sealed class BinaryDeltaReader(Stream stream, IProgress<ProgressReport>? progressHandler, int readBufferSize)
    : IDeltaReader
{
    private const string Operation = "ApplyingDelta";

    public byte[] Apply(Action<ReadOnlyMemory<byte>> writeData, Action<long, long> copy)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (!reader.ReadBytes(BinaryFormat.DeltaHeader.Length).AsSpan().SequenceEqual(BinaryFormat.DeltaHeader))
            throw new InvalidDataException("Not a delta file.");
        var buffer = new byte[readBufferSize];
        while (true)
        {
            var command = reader.ReadByte();
            switch (command)
            {
                case BinaryFormat.CopyCommand:
                    var offset = reader.ReadInt64();
                    var length = reader.ReadInt64();
                    if (offset < 0 || length <= 0)
                        throw new InvalidDataException($"Bad delta copy command offset={offset} length={length}.");
                    copy(offset, length);
                    break;
                case BinaryFormat.DataCommand:
                    var remaining = reader.ReadInt32();
                    if (remaining <= 0)
                        throw new InvalidDataException($"Bad delta data command length={remaining}.");
                    while (remaining > 0)
                    {
                        var piece = Math.Min(remaining, buffer.Length);
                        stream.ReadExactly(buffer, 0, piece);
                        writeData(buffer.AsMemory(0, piece));
                        remaining -= piece;
                    }
                    break;
                case BinaryFormat.EndCommand:
                    var hash = reader.ReadBytes(reader.ReadByte());
                    if (stream.CanSeek)
                        progressHandler?.Report(new ProgressReport(Operation, stream.Position, stream.Length));
                    return hash;
                default:
                    throw new InvalidDataException($"Unknown delta command 0x{command:X2}.");
            }
            if (stream.CanSeek)
                progressHandler?.Report(new ProgressReport(Operation, stream.Position, stream.Length));
        }
    }
}
