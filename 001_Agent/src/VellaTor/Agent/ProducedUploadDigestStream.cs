/*
 * Sits between a writer and its destination, passing each write on to the inner stream and adding
 * the same bytes to a running SHA-256 and byte count. The writer calls Complete once after its
 * last write to get the length and hash; after that every write throws. Disposal releases the hash
 * and, unless leaveOpen was set, the inner stream.
 */
using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// A write-only pass-through that hashes and counts exactly the bytes written to the inner stream,
/// so a produced artifact (a delta) is described by what was actually written, not by a second
/// read of the file.
/// </summary>
internal sealed class ProducedUploadDigestStream : Stream
{
    private readonly Stream _inner;
    private readonly bool _leaveOpen;
    /// <summary>
    /// The hash state lives as long as the stream, and only Complete reads it.
    /// </summary>
    private readonly IncrementalHash _sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long _length;
    private bool _completed;

    public ProducedUploadDigestStream(Stream inner, bool leaveOpen = false)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _leaveOpen = leaveOpen;
    }

    /// <summary>The length and uppercase hex SHA-256 of everything written.</summary>
    internal readonly record struct Digest(long Length, string ContentHash);

    /// <summary>Ends the stream's writing and returns the digest of the bytes written.</summary>
    public Digest Complete()
    {
        if (_completed)
            throw new InvalidOperationException("The digest was already completed.");
        _completed = true;
        // Complete does not flush the inner stream; for example, after three writes of one byte
        // each, Length is 3 and ContentHash is the uppercase hex SHA-256 of those three bytes.
        return new Digest(_length, Convert.ToHexString(_sha.GetHashAndReset()));
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    /// <summary>
    /// CanWrite turns false after Complete, and also whenever the inner stream cannot write.
    /// </summary>
    public override bool CanWrite => !_completed && _inner.CanWrite;
    public override long Length => _length;

    public override long Position
    {
        // The position is the count of bytes written, the same value as Length.
        get => _length;
        set => throw new NotSupportedException("The stream is write-only and forward-only.");
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (_completed)
            throw new InvalidOperationException("The digest was already completed.");
        // The inner write comes first, so bytes that fail to write are neither hashed nor counted.
        _inner.Write(buffer);
        _sha.AppendData(buffer);
        _length += buffer.Length;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_completed)
            throw new InvalidOperationException("The digest was already completed.");
        await _inner.WriteAsync(buffer, cancellationToken);
        // The asynchronous path keeps the same order: only a completed inner write is hashed.
        _sha.AppendData(buffer.Span);
        _length += buffer.Length;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush() => _inner.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException("The stream is write-only.");

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException("The stream is forward-only.");

    public override void SetLength(long value) => throw new NotSupportedException("The stream is forward-only.");

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The hash is released even when Complete was never called; the inner stream is left
            // open only when leaveOpen is true.
            _sha.Dispose();
            if (!_leaveOpen)
                _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
