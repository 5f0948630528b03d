/*
 * Wraps another stream so that an IOException from flush, read, write or set-length becomes a
 * ManualTransferLocalStorageException built from the original error and the _what label.
 * Synchronous calls go through the Local helpers, and the Memory-based async overrides catch in
 * their own try blocks. The array-based async overloads route into the Memory-based ones so they
 * share that conversion. Capability properties, Length, Position and Seek pass straight to the
 * inner stream with no conversion.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Local temporary storage. Local IO failures remain distinct
/// from network outcomes so callers do not pause or retry as if reconnecting.
/// </summary>
internal sealed class LocalStorageStream : Stream
{
    private readonly Stream _inner;
    /// <summary>
    /// Label passed to the exception factory with every caught IOException.
    /// </summary>
    private readonly string _what;

    public LocalStorageStream(Stream inner, string what)
    {
        _inner = inner;
        _what = what;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }

    public override void Flush() => Local(() => _inner.Flush());

    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        // The catch works here because awaiting rethrows the inner task's IOException inside this
        // try.
        try { await _inner.FlushAsync(cancellationToken).ConfigureAwait(false); }
        catch (IOException e) { throw ManualTransferLocalStorageException.From(e, _what); }
    }

    public override int Read(byte[] buffer, int offset, int count)
        => Local(() => _inner.Read(buffer, offset, count));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        try { return await _inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false); }
        catch (IOException e) { throw ManualTransferLocalStorageException.From(e, _what); }
    }

    /// <summary>
    /// Invalid offset or count makes AsMemory throw ArgumentOutOfRangeException before any IO, so
    /// that error is not converted.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count)
        => Local(() => _inner.Write(buffer, offset, count));

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        try { await _inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false); }
        catch (IOException e) { throw ManualTransferLocalStorageException.From(e, _what); }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);

    public override void SetLength(long value) => Local(() => _inner.SetLength(value));

    /// <summary>
    /// Adapts a void action to Local&lt;T&gt; by returning a dummy 0, so one try/catch serves both
    /// shapes.
    /// </summary>
    private void Local(Action action)
        => Local<int>(() => { action(); return 0; });

    /// <summary>
    /// Only IOException is converted; OperationCanceledException and every other exception
    /// propagate unchanged.
    /// </summary>
    private T Local<T>(Func<T> action)
    {
        try { return action(); }
        catch (IOException e) { throw ManualTransferLocalStorageException.From(e, _what); }
    }

    protected override void Dispose(bool disposing) => base.Dispose(disposing);

    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
