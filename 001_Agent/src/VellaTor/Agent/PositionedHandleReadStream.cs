/*
 * Wraps an open file handle as a read-only Stream that keeps its position in its own field and
 * passes that position as the offset of each RandomAccess read. Each instance therefore reads the
 * shared handle at its own position, independent of other instances.
 */
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Agent;

/// <summary>
/// A read-only, seekable view of an open file handle. Reads are positioned
/// (<see cref="RandomAccess" />), so the handle's own file offset is never moved, and disposing
/// the view leaves the handle open for its owner.
/// </summary>
internal sealed class PositionedHandleReadStream : Stream
{
    private readonly SafeFileHandle _handle;
    private long _position;

    public PositionedHandleReadStream(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // A closed or invalid handle is rejected here; if the handle is closed later, CanRead and
        // CanSeek turn false.
        if (handle.IsInvalid || handle.IsClosed)
            throw new ArgumentException("The file handle is not open.", nameof(handle));
        _handle = handle;
    }

    public override bool CanRead => !_handle.IsClosed;
    public override bool CanSeek => !_handle.IsClosed;
    public override bool CanWrite => false;
    /// <summary>
    /// The length is queried from the handle on every call, so it follows a file that grows or
    /// shrinks.
    /// </summary>
    public override long Length => RandomAccess.GetLength(_handle);

    public override long Position
    {
        get => _position;
        set
        {
            // Positions past the end are accepted, and a read there returns 0.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _position = value;
        }
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // The position advances only by the bytes actually read, so a short read near the end
        // moves it only that far.
        var read = RandomAccess.Read(_handle, buffer, _position);
        _position += read;
        return read;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var read = await RandomAccess.ReadAsync(_handle, buffer, _position, cancellationToken);
        _position += read;
        return read;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override long Seek(long offset, SeekOrigin origin)
    {
        // The target is validated by the Position setter, so a result below zero throws; for
        // example, Seek(-5, Current) at position 3 throws.
        var target = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => Length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin)),
        };
        Position = target;
        return _position;
    }

    /// <summary>
    /// Flush does nothing, since nothing is ever written.
    /// </summary>
    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException("The stream is read-only.");

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException("The stream is read-only.");
}
