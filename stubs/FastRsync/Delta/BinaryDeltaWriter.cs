// Stands in for FastRsyncNet (no registry here serves it): writes a delta in this stand-in's binary layout.
using System.Text;
using FastRsync.Core;

namespace FastRsync.Delta;

/// <summary>
/// Data handed in pieces is gathered (up to <c>bufferSize</c> bytes) into one data command;
/// <c>stream</c> stays open and owned by the caller.
/// </summary>
public sealed class BinaryDeltaWriter : IDeltaWriter
{
    private readonly BinaryWriter _writer;
    private readonly byte[] _pending;
    private int _pendingLength;

    public BinaryDeltaWriter(Stream stream, int bufferSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize);
        _writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        _pending = new byte[bufferSize];
        _writer.Write(BinaryFormat.DeltaHeader);
    }

    public void WriteCopyCommand(long offset, long length)
    {
        FlushData();
        _writer.Write(BinaryFormat.CopyCommand);
        _writer.Write(offset);
        _writer.Write(length);
    }

    public void WriteDataCommand(ReadOnlySpan<byte> data)
    {
        while (!data.IsEmpty)
        {
            var take = Math.Min(data.Length, _pending.Length - _pendingLength);
            data[..take].CopyTo(_pending.AsSpan(_pendingLength));
            _pendingLength += take;
            data = data[take..];
            if (_pendingLength == _pending.Length) FlushData();
        }
    }

    public void FinishWriting(ReadOnlySpan<byte> newFileHash)
    {
        FlushData();
        _writer.Write(BinaryFormat.EndCommand);
        _writer.Write((byte)newFileHash.Length);
        _writer.Write(newFileHash);
        _writer.Flush();
    }

    private void FlushData()
    {
        if (_pendingLength == 0) return;
        _writer.Write(BinaryFormat.DataCommand);
        _writer.Write(_pendingLength);
        _writer.Write(_pending, 0, _pendingLength);
        _pendingLength = 0;
    }
}
