/*
 * Copies a local file into a private temporary file that deletes itself on close, and rejects the
 * copy if the source changes during the work. It checks size and timestamps before and after, and
 * hashes the source in two separate reads that must match. The resulting snapshot hands out
 * independent read streams over one shared handle. The staged file is closed and its directory
 * removed only after the snapshot and every reader stream are disposed. A cache keeps one snapshot
 * per client transfer id so retries reuse the same staged bytes, and ProgressStreamContent sends a
 * stream of declared length as an HTTP body while reporting cumulative progress.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace VellaTor.Core.Transfers;

public sealed class ManualTransferUploadSnapshot : IDisposable
{
    /// <summary>
    /// Used both as the staged FileStream buffer size and as the copy buffer length, 64 KiB.
    /// </summary>
    private const int BufferBytes = 64 * 1024;

    private readonly string _directory;
    /// <summary>
    /// Owned by the snapshot; set to null once CloseIfUnused has disposed it, which also deletes
    /// the file through DeleteOnClose.
    /// </summary>
    private FileStream? _file;
    /// <summary>
    /// Incremented by OpenRead and decremented by ReleaseReader when a reader stream is disposed;
    /// while above zero the file stays open even after Dispose.
    /// </summary>
    private int _readers;
    private bool _disposed;
    /// <summary>
    /// Guards _readers, _disposed and _file together so closing can't race with opening a reader.
    /// </summary>
    private readonly object _gate = new();

    private ManualTransferUploadSnapshot(FileStream file, string directory, long length, byte[] hash)
    {
        _file = file;
        _directory = directory;
        Length = length;
        // SHA-256 gives 32 bytes, so this is a 64-character lowercase hex string.
        ContentHash = Convert.ToHexString(hash).ToLowerInvariant();
    }

    public long Length { get; }
    public string ContentHash { get; }

    public static Task<ManualTransferUploadSnapshot> CreateAsync(string sourcePath, long maxBytes, CancellationToken cancellationToken) =>
        CreateVerifiedAsync(sourcePath, maxBytes, cancellationToken, null);

    /// <summary>
    /// beforeVerification runs after the copy pass and before the verification read, so it sees a
    /// fully staged file whose hash is not yet confirmed.
    /// </summary>
    internal static async Task<ManualTransferUploadSnapshot> CreateVerifiedAsync(string sourcePath, long maxBytes, CancellationToken cancellationToken, Func<CancellationToken, Task>? beforeVerification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // Zero is allowed, which only admits empty files.
        if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        cancellationToken.ThrowIfCancellationRequested();

        var before = SourceStamp.Read(sourcePath);
        // Rejecting oversized files here happens before any temporary directory is created.
        if (before.Length > maxBytes) throw new IOException("The file exceeds the relay upload limit.");

        // A unique directory per snapshot; it is removed on failure or when the last reader
        // closes.
        var directory = Directory.CreateTempSubdirectory("vellator-manual-send-").FullName;
        FileStream? staged = null;
        var completed = false;

        try
        {
            // CreateNew fails if the file exists, FileShare.None keeps other handles out, and
            // DeleteOnClose removes the file when this stream is disposed.
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                Options = FileOptions.DeleteOnClose | FileOptions.Asynchronous,
                BufferSize = BufferBytes
            };
            // On Unix the staged file is created readable and writable by its owner only.
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            staged = new FileStream(Path.Combine(directory, "payload"), options);

            var buffer = new byte[BufferBytes];
            using var sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            await using (var source = TransferFileAccess.OpenSequentialRead(sourcePath))
            {
                if (source.Length != before.Length) throw SourceChanged();
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Stops as soon as the source yields more than the limit or the stamped
                    // length. For example, with before.Length 100 and length 96, a read of 8
                    // exceeds the remaining 4 and throws.
                    if (read > maxBytes - length || read > before.Length - length) throw SourceChanged();
                    await staged.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    sourceHash.AppendData(buffer, 0, read);
                    length += read;
                }
            }
            // Catches a source that shrank, or whose length, last write time or creation time
            // differs from the first stamp.
            if (length != before.Length || SourceStamp.Read(sourcePath) != before) throw SourceChanged();
            await staged.FlushAsync(cancellationToken).ConfigureAwait(false);
            // GetHashAndReset also resets the hasher so the same instance can hash the
            // verification pass.
            var stagedHash = sourceHash.GetHashAndReset();
            if (beforeVerification is not null) await beforeVerification(cancellationToken).ConfigureAwait(false);

            long verifiedLength = 0;
            await using (var source = TransferFileAccess.OpenSequentialRead(sourcePath))
            {
                if (source.Length != length) throw SourceChanged();
                for (int read; (read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Same growth guard as the copy pass, measured against the length actually
                    // staged.
                    if (read > length - verifiedLength) throw SourceChanged();
                    sourceHash.AppendData(buffer, 0, read);
                    verifiedLength += read;
                }
            }
            // Catches content that changed between the two reads even when the timestamps look
            // unchanged; the staged bytes are the ones hashed in the first pass.
            if (verifiedLength != length || SourceStamp.Read(sourcePath) != before || !CryptographicOperations.FixedTimeEquals(stagedHash, sourceHash.GetHashAndReset()))
                throw SourceChanged();

            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = new ManualTransferUploadSnapshot(staged, directory, length, stagedHash);
            // Clearing staged hands ownership to the snapshot, so the finally block won't dispose
            // the returned file.
            staged = null;
            completed = true;
            return snapshot;
        }
        finally
        {
            if (!completed)
            {
                // Disposing the stream deletes the file through DeleteOnClose; the explicit delete
                // covers a file left behind if creation failed partway, and its errors are
                // ignored.
                if (staged is not null) await staged.DisposeAsync().ConfigureAwait(false);
                try { File.Delete(Path.Combine(directory, "payload")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                TryRemoveDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Each call returns a new stream with its own position over the same handle, and counts it so
    /// the file stays open until that stream is disposed.
    /// </summary>
    public Stream OpenRead()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _readers++;
            // The stream reads by offset through RandomAccess, so readers don't move each other's
            // positions or the FileStream's.
            return new SnapshotReadStream(this, _file!.SafeFileHandle);
        }
    }

    /// <summary>
    /// Repeated calls do nothing; if readers are still open, closing is left to the last
    /// ReleaseReader.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            CloseIfUnused();
        }
    }

    private void ReleaseReader()
    {
        lock (_gate)
        {
            _readers--;
            CloseIfUnused();
        }
    }

    /// <summary>
    /// Callers hold _gate. Closes only when disposed, no readers remain and the file is still open,
    /// so it runs at most once.
    /// </summary>
    private void CloseIfUnused()
    {
        if (!_disposed || _readers != 0 || _file is null) return;
        _file.Dispose();
        _file = null;
        TryRemoveDirectory(_directory);
    }

    /// <summary>
    /// Directory.Delete without recursion only removes an empty directory; failures are ignored.
    /// </summary>
    private static void TryRemoveDirectory(string directory)
    {
        try { Directory.Delete(directory); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static IOException SourceChanged() => new("The file changed while preparing the send. Finish saving it, then try again.");

    /// <summary>
    /// Record equality compares all three values, which is what the != checks in
    /// CreateVerifiedAsync rely on.
    /// </summary>
    private sealed record SourceStamp(long Length, DateTime LastWriteTimeUtc, DateTime CreationTimeUtc)
    {
        public static SourceStamp Read(string path)
        {
            var info = new FileInfo(path);
            // A missing file becomes FileNotFoundException rather than a stamp describing a
            // nonexistent file.
            if (!info.Exists) throw new FileNotFoundException("The source file is no longer available.", path);
            return new SourceStamp(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
        }
    }

    private sealed class SnapshotReadStream(ManualTransferUploadSnapshot owner, SafeFileHandle handle) : Stream
    {
        /// <summary>
        /// 0 while open, 1 once disposed; swapped atomically in Dispose.
        /// </summary>
        private int _closed;
        private long _position;

        public override bool CanRead => Volatile.Read(in _closed) == 0;
        public override bool CanSeek => Volatile.Read(in _closed) == 0;
        public override bool CanWrite => false;
        public override long Length
        {
            get
            {
                ThrowIfClosed();
                return owner!.Length;
            }
        }

        public override long Position
        {
            get
            {
                ThrowIfClosed();
                return _position;
            }
            set
            {
                ThrowIfClosed();
                // Positions past Length are accepted; reads there return 0.
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                _position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            ThrowIfClosed();
            if (_position >= owner!.Length) return 0;
            // Clamps the read to the bytes left. For example, Length 100, position 90 and a
            // 64-byte buffer read at most 10.
            var count = RandomAccess.Read(handle, buffer[..(int)Math.Min(buffer.Length, owner.Length - _position)], _position);
            _position += count;
            return count;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            ThrowIfClosed();
            cancellationToken.ThrowIfCancellationRequested();
            if (_position >= owner!.Length) return 0;
            var count = await RandomAccess.ReadAsync(handle, buffer[..(int)Math.Min(buffer.Length, owner.Length - _position)], _position, cancellationToken).ConfigureAwait(false);
            _position += count;
            return count;
        }

        /// <summary>
        /// For example, SeekOrigin.End with offset -10 on Length 100 gives 90; checked turns an
        /// overflowing sum into OverflowException.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            var start = origin switch
            {
                SeekOrigin.Begin => 0L,
                SeekOrigin.Current => Position,
                SeekOrigin.End => Length,
                _ => throw new ArgumentOutOfRangeException(nameof(origin))
            };
            var target = checked(start + offset);
            if (target < 0) throw new IOException("Cannot seek before the beginning of the snapshot.");
            Position = target;
            return target;
        }
        /// <summary>
        /// Nothing is buffered, so this only fails on a closed stream.
        /// </summary>
        public override void Flush() => ThrowIfClosed();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The exchange makes repeated or concurrent disposal release the reader only once.
            if (Interlocked.Exchange(ref _closed, 1) == 0) owner!.ReleaseReader();
            base.Dispose(disposing);
        }

        private void ThrowIfClosed() => ObjectDisposedException.ThrowIf(Volatile.Read(in _closed) != 0, this);
    }
}

/// <summary>
/// Holds at most one binding and its snapshot at a time.
/// </summary>
public sealed class ManualTransferUploadSnapshotCache : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// Serialises the whole get-or-create, including the async copy, which the lock can't span
    /// because it can't be held across await.
    /// </summary>
    private readonly SemaphoreSlim _preparation = new(1, 1);
    private ManualTransferUploadBinding? _binding;
    private ManualTransferUploadSnapshot? _snapshot;
    private bool _disposed;

    public async Task<ManualTransferUploadSnapshot> GetOrCreateAsync(
        ManualTransferUploadBinding binding,
        string sourcePath,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        await _preparation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                ThrowIfDisposed(cancellationToken);
                // Same transfer id: the binding must compare equal, and an existing snapshot is
                // returned unchanged.
                if (_binding?.ClientTransferId == binding.ClientTransferId)
                {
                    if (_binding != binding) throw new InvalidOperationException("A retry cannot change the original transfer metadata.");
                    if (_snapshot is not null) return _snapshot;
                }

                // A different id, or the same id with no snapshot, discards the previous snapshot;
                // its file stays open until its open readers are disposed.
                _snapshot?.Dispose();
                _snapshot = null;
                // Recorded before the copy, so after a failed copy the same id finds no snapshot
                // and builds a new one.
                _binding = binding;
            }

            var snapshot = await ManualTransferUploadSnapshot.CreateAsync(sourcePath, maxBytes, cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                // If the cache was disposed or cancellation arrived during the copy, the new
                // snapshot is disposed and never stored.
                if (_disposed || cancellationToken.IsCancellationRequested)
                {
                    snapshot.Dispose();
                    ThrowIfDisposed(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                _snapshot = snapshot;
                return snapshot;
            }
        }
        finally
        {
            _preparation.Release();
        }
    }

    /// <summary>
    /// Takes only the lock, not the semaphore; a creation still in progress sees _disposed after
    /// its copy.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _snapshot?.Dispose();
            _snapshot = null;
            _binding = null;
        }
    }

    private void ThrowIfDisposed(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}

/// <summary>
/// HTTP content that sends exactly a declared number of bytes from a stream.
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream _source;
    private readonly long _length;
    private readonly long _start;
    private readonly Action<long> _written;
    private bool _serialized;

    public ProgressStreamContent(Stream source, long length, Action<long> written)
    {
        _source = source;
        _length = length;
        // Remembers where the body starts so a second serialization can rewind to it.
        _start = source.CanSeek ? source.Position : 0;
        _written = written;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // A repeated serialization rewinds a seekable source and throws for one that can't seek.
        if (_serialized)
        {
            if (!_source.CanSeek) throw new InvalidOperationException("The upload source cannot be replayed.");
            _source.Position = _start;
        }
        _serialized = true;
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            long sent = 0;
            while (sent < _length)
            {
                // Never asks for more than the remaining declared bytes, so data beyond _length is
                // never sent.
                var count = await _source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(64 * 1024L, _length - sent)), cancellationToken).ConfigureAwait(false);
                // A source that ends early throws rather than sending a body shorter than the
                // declared length.
                if (count == 0) throw new EndOfStreamException("The upload source ended before its declared length.");
                await stream.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
                sent += count;
                // Reports the cumulative total, for example 65536 and then 131072, not the size of
                // each chunk.
                _written(sent);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// A known length lets HttpClient send a Content-Length header.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The content owns the source; disposing a snapshot reader stream here releases its hold
        // on the staged file.
        if (disposing) _source.Dispose();
        base.Dispose(disposing);
    }
}
