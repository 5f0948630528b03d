/*
 * Wraps a private scratch file in a Stream that rejects any write or resize past a fixed maximum
 * length. Each instance lives in its own GUID-named directory under the storage root's
 * .delta-workspaces folder, beside an owner.lock file that holds a marker and stays open
 * exclusively while the stream is alive. A one-slot semaphore serializes every position, length,
 * read, write and flush call on the shared FileStream. Disposal closes the data file first, then
 * the workspace deletes the scratch file, lock and directory. SweepAbandoned reclaims directories
 * whose lock can be opened exclusively and whose layout is as expected, and leaves everything else
 * for a one-time telemetry notice.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

/// <summary>
/// Owns one private delta scratch file and its workspace lease.
/// <para>
/// Writes and resizes beyond the declared maximum length are rejected, so a malformed or unbounded
/// producer cannot grow this private store past that length.
/// </para>
/// </summary>
internal sealed class ServerDeltaScratchStream : Stream
{
    internal const string NamespaceName = ".delta-workspaces";
    internal const string LeaseMarker = "TB-DELTA-1";
    /// <summary>
    /// Full paths of roots already reported by Notice, kept for the life of the process, so each
    /// root produces at most one telemetry event however often cleanup is deferred.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Notices = new(StringComparer.Ordinal);
    private readonly Workspace _workspace;
    private readonly FileStream _data;
    private readonly long _maximumLength;
    /// <summary>
    /// One permit, so at most one operation touches _data or its position at a time, whether called
    /// synchronously or asynchronously.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    private ServerDeltaScratchStream(Workspace workspace, long maximumLength)
    {
        _workspace = workspace;
        _maximumLength = maximumLength;
        // CreateNew fails if data.scratch already exists, and FileShare.None keeps other handles
        // off the file while this stream owns it.
        _data = new FileStream(
            Path.Combine(workspace.DirectoryPath, "data.scratch"),
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            80 * 1024,
            FileOptions.Asynchronous);
    }

    internal static ServerDeltaScratchStream Create(
        string storageRoot,
        long maximumLength = long.MaxValue)
    {
        // Zero is allowed, and then any write of one or more bytes is rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLength);
        // The workspace and its lease must exist before the data file can be created inside its
        // directory; if the FileStream constructor throws, the lease is released and the workspace
        // removed.
        var workspace = Workspace.Create(storageRoot);
        try
        {
            return new ServerDeltaScratchStream(workspace, maximumLength);
        }
        catch
        {
            workspace.Dispose();
            throw;
        }
    }

    internal string Name => _data.Name;

    public override bool CanRead => _data.CanRead;
    public override bool CanSeek => _data.CanSeek;
    public override bool CanWrite => _data.CanWrite;
    /// <summary>
    /// Length and Position go through the semaphore too, so they never observe a write that is
    /// still running.
    /// </summary>
    public override long Length => WithIo(() => _data.Length);

    public override long Position
    {
        get => WithIo(() => _data.Position);
        set => WithIo(() => _data.Position = value);
    }

    public override long Seek(long offset, SeekOrigin origin)
        => WithIo(() => _data.Seek(offset, origin));

    public override void SetLength(long value)
    {
        WithIo(() =>
        {
            // Validation runs inside the lock, so the size check and the resize form one step
            // against concurrent writes.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            if (value > _maximumLength)
            {
                throw new ServerDeltaOutputLimitException(_maximumLength, value);
            }
            _data.SetLength(value);
        });
    }

    /// <summary>
    /// Callers must hold _io, because the check reads the current position and must not race the
    /// write that follows. A write of zero or fewer bytes always passes, even when the position is
    /// past the limit.
    /// </summary>
    private void RequireWriteFits(int count)
    {
        long start = _data.Position;
        // Comparing against _maximumLength - start avoids overflowing start + bytes. Example: with
        // a limit of 100, position 90 and count 20, 20 > 10, so the write throws with an attempted
        // length of 110.
        if (count is > 0 and var bytes && (start > _maximumLength || bytes > _maximumLength - start))
        {
            throw new ServerDeltaOutputLimitException(
                _maximumLength,
                start > long.MaxValue - bytes ? long.MaxValue : start + bytes);
        }
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Building the span checks offset and count against the array and throws before the lock
        // is taken.
        _ = buffer.AsSpan(offset, count);
        WithIo(() =>
        {
            RequireWriteFits(count);
            _data.Write(buffer, offset, count);
        });
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // A ReadOnlySpan cannot be captured by a lambda, so this overload takes and releases the
        // semaphore directly instead of calling WithIo.
        _io.Wait();
        try
        {
            RequireWriteFits(buffer.Length);
            _data.Write(buffer);
        }
        finally
        {
            _io.Release();
        }
    }

    public override void WriteByte(byte value)
    {
        WithIo(() =>
        {
            RequireWriteFits(1);
            _data.WriteByte(value);
        });
    }

    public override Task WriteAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // AsMemory checks the range. The call then shares the memory overload's locking and limit
        // check.
        return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        // WaitAsync gives up without holding the permit if cancellation fires, so the finally only
        // releases a permit that was actually taken.
        await _io.WaitAsync(cancellationToken);
        try
        {
            RequireWriteFits(buffer.Length);
            await _data.WriteAsync(buffer, cancellationToken);
        }
        finally
        {
            _io.Release();
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
        => WithIo(() => _data.Read(buffer, offset, count));

    public override int Read(Span<byte> buffer)
    {
        // Like the span Write, this cannot use WithIo because the span cannot be captured.
        _io.Wait();
        try
        {
            return _data.Read(buffer);
        }
        finally
        {
            _io.Release();
        }
    }

    public override int ReadByte() => WithIo(() => _data.ReadByte());

    public override Task<int> ReadAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        await _io.WaitAsync(cancellationToken);
        try
        {
            return await _data.ReadAsync(buffer, cancellationToken);
        }
        finally
        {
            _io.Release();
        }
    }

    public override void Flush() => WithIo(_data.Flush);

    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _io.WaitAsync(cancellationToken);
        try
        {
            await _data.FlushAsync(cancellationToken);
        }
        finally
        {
            _io.Release();
        }
    }

    /// <summary>
    /// Runs a synchronous action while holding the single permit, and releases it even if the
    /// action throws.
    /// </summary>
    private void WithIo(Action action)
    {
        _io.Wait();
        try
        {
            action();
        }
        finally
        {
            _io.Release();
        }
    }

    private T WithIo<T>(Func<T> action)
    {
        _io.Wait();
        try
        {
            return action();
        }
        finally
        {
            _io.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The workspace is disposed in the finally, so the lease is still released and cleanup
        // still attempted if closing the data file throws. The data file has to be closed before
        // the workspace tries to delete it.
        try
        {
            if (disposing)
            {
                _data.Dispose();
            }
        }
        finally
        {
            if (disposing)
            {
                _workspace.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Same order as Dispose: the data file is closed before the workspace deletes it, and the
    /// workspace is disposed even if closing fails.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        try
        {
            await _data.DisposeAsync();
        }
        finally
        {
            _workspace.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Removes only lease-dead delta workspaces under one configured root.  An
    /// unrecognized, linked, or unverifiable child is left untouched and is
    /// reported once as telemetry.
    /// </summary>
    internal static int SweepAbandoned(string storageRoot)
    {
        // Counts only workspaces that still held a data.scratch file. Empty or scratch-less
        // directories are removed but not counted.
        int removed = 0;
        try
        {
            string owned = Path.Combine(Path.GetFullPath(storageRoot), NamespaceName);
            if (!Directory.Exists(owned))
            {
                return 0;
            }
            // Throws if the namespace directory itself is a link. The outer catch turns that into
            // a notice for the whole root.
            RequireDirectory(owned, owned);
            foreach (DirectoryInfo child in new DirectoryInfo(owned).EnumerateDirectories())
            {
                // Only names in Guid "N" format (32 hex digits, no dashes) are candidates,
                // matching what Workspace.Create generates.
                if (!Guid.TryParseExact(child.Name, "N", out _) || IsLink(child))
                {
                    Notice(owned);
                    continue;
                }

                FileStream? retainedLease = null;
                try
                {
                    string lease = Path.Combine(child.FullName, "owner.lock");
                    // Snapshot of the child's contents. The checks below reject anything but plain
                    // owner.lock and data.scratch files.
                    var entries = child.EnumerateFileSystemInfos().ToArray();
                    if (entries.Length == 0)
                    {
                        // Workspace creation can leave an empty guid directory before its lease exists.
                        Directory.Delete(child.FullName);
                        continue;
                    }
                    if (entries.Any(entry => entry is not FileInfo || IsLink(entry)
                        || entry.Name is not ("owner.lock" or "data.scratch")))
                    {
                        Notice(owned);
                        continue;
                    }
                    if (!File.Exists(lease))
                    {
                        Notice(owned);
                        continue;
                    }
                    try
                    {
                        // Opening with FileShare.None succeeds only if no live owner still holds
                        // its own exclusive handle. Holding this handle until the files are gone
                        // also keeps another sweep off the same directory.
                        retainedLease = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException)
                    {
                        // Exclusive marker ownership is the liveness signal.
                        continue;
                    }
                    string scratch = Path.Combine(child.FullName, "data.scratch");
                    // A lease shorter or longer than the marker is accepted only when no scratch
                    // file exists. That is the case of an owner that stopped between creating
                    // owner.lock and writing the marker.
                    if (retainedLease.Length != LeaseMarker.Length)
                    {
                        if (File.Exists(scratch))
                        {
                            Notice(owned);
                            continue;
                        }
                        // An owner dying after lease creation but before marker bytes is an empty orphan only.
                    }
                    else
                    {
                        // leaveOpen keeps retainedLease open after the reader is disposed, so the
                        // exclusive hold lasts through the deletes below.
                        using var reader = new StreamReader(retainedLease, Encoding.ASCII, false, 128, true);
                        if (reader.ReadToEnd() != LeaseMarker)
                        {
                            Notice(owned);
                            continue;
                        }
                    }
                    if (File.Exists(scratch))
                    {
                        File.Delete(scratch);
                        removed++;
                    }
                    // The handle is closed before owner.lock is deleted, so this process's own
                    // exclusive handle cannot block the delete. The null assignment stops the
                    // finally from disposing it a second time.
                    retainedLease.Dispose();
                    retainedLease = null;
                    File.Delete(lease);
                    // The non-recursive delete fails if anything new appeared in the directory,
                    // and that failure becomes a notice.
                    Directory.Delete(child.FullName, recursive: false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Notice(owned);
                }
                finally
                {
                    retainedLease?.Dispose();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Notice(storageRoot);
        }
        return removed;
    }

    /// <summary>
    /// Treats both symbolic links and any other reparse point as a link.
    /// </summary>
    private static bool IsLink(FileSystemInfo info)
        => info.LinkTarget is not null
            || info.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Walks upward from path through each parent, throwing on the first link. It succeeds on
    /// reaching ownedRoot by ordinal full-path comparison, and throws if the filesystem root is
    /// reached first. When path equals ownedRoot, only that one directory is checked.
    /// </summary>
    private static void RequireDirectory(string path, string ownedRoot)
    {
        string owned = Path.GetFullPath(ownedRoot);
        for (var directory = new DirectoryInfo(Path.GetFullPath(path));
            directory is not null;
            directory = directory.Parent)
        {
            if (IsLink(directory))
            {
                throw new IOException("Delta workspace has a linked ancestor.");
            }
            if (string.Equals(directory.FullName, owned, StringComparison.Ordinal))
            {
                return;
            }
        }
        throw new IOException("Delta workspace is outside its owned namespace.");
    }

    private static void Notice(string root)
    {
        // TryAdd returns false for a root that was already reported, which suppresses repeat
        // telemetry.
        if (!Notices.TryAdd(Path.GetFullPath(root), 0))
        {
            return;
        }
        Telemetry.CaptureNotice(
            "Delta scratch cleanup was deferred because ownership or file layout could not be verified; unknown files remain untouched.",
            "relay-storage",
            "delta-scratch-cleanup-deferred");
    }

    /// <summary>
    /// Owns the child directory, marker, and lease.  The exclusive lease
    /// makes both server recovery and another application instance observe
    /// temporary scratch bytes as live until ordinary disposal completes.
    /// </summary>
    private sealed class Workspace : IDisposable
    {
        private FileStream? _lease;

        internal string DirectoryPath { get; }

        private Workspace(string directoryPath, FileStream lease)
        {
            DirectoryPath = directoryPath;
            _lease = lease;
        }

        internal static Workspace Create(string storageRoot)
        {
            string root = Path.GetFullPath(storageRoot);
            string owned = Path.Combine(root, NamespaceName);
            // Creating the storage root and namespace is idempotent, so existing directories are
            // reused.
            Directory.CreateDirectory(storageRoot);
            Directory.CreateDirectory(owned);
            // Checked again inside the loop, because the namespace could be swapped for a link
            // between attempts.
            RequireDirectory(owned, owned);
            const int MaxAttempts = 3;
            for (int attempt = 1; ; attempt++)
            {
                string directory = Path.Combine(owned, Guid.NewGuid().ToString("N"));
                bool created = false;
                FileStream? lease = null;
                try
                {
                    RequireDirectory(owned, owned);
                    Directory.CreateDirectory(directory);
                    created = true;
                    lease = new FileStream(
                        Path.Combine(directory, "owner.lock"),
                        FileMode.CreateNew,
                        FileAccess.ReadWrite,
                        FileShare.None);
                    // The full marker is written and flushed to disk before the workspace is
                    // returned. A sweep that finds a lease of the exact marker length can then
                    // compare its contents.
                    lease.Write(Encoding.ASCII.GetBytes(LeaseMarker));
                    lease.Flush(flushToDisk: true);
                    return new Workspace(directory, lease);
                }
                catch (DirectoryNotFoundException) when (created && lease is null
                    && attempt < MaxAttempts && Directory.Exists(owned)
                    && !Directory.Exists(directory) && !File.Exists(directory))
                {
                    // A concurrent sweep can remove the still-empty child before its lease exists.
                    // Retry a bounded number of times.
                }
                catch
                {
                    lease?.Dispose();
                    Notice(owned);
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose call take the lease; later or concurrent calls
            // see null and return.
            FileStream? lease = Interlocked.Exchange(ref _lease, null);
            if (lease is null)
            {
                return;
            }
            try
            {
                // Verifies that neither the workspace directory nor its parent namespace is a link
                // before deleting anything. Otherwise nothing is deleted, and only the lease is
                // released.
                RequireDirectory(DirectoryPath, Path.GetDirectoryName(DirectoryPath) ?? DirectoryPath);
                var scratch = new FileInfo(Path.Combine(DirectoryPath, "data.scratch"));
                if (scratch.Exists && IsLink(scratch))
                {
                    throw new IOException("Delta scratch was replaced with a link.");
                }
                // The scratch file is deleted while the lease is still held, so a sweep cannot
                // treat the directory as abandoned until the scratch file is gone.
                File.Delete(scratch.FullName);
                lease.Dispose();
                File.Delete(Path.Combine(DirectoryPath, "owner.lock"));
                Directory.Delete(DirectoryPath, recursive: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Notice(Path.GetDirectoryName(DirectoryPath) ?? DirectoryPath);
            }
            finally
            {
                // Releases the lease on every path. If the deletes failed, the directory stays
                // behind and a later sweep can reclaim it.
                lease.Dispose();
            }
        }
    }
}

/// <summary>A write or resize would exceed the scratch stream's declared maximum length.</summary>
internal sealed class ServerDeltaOutputLimitException : IOException
{
    /// <summary>
    /// AttemptedLength is the end offset the rejected write or resize would have reached, clamped
    /// to long.MaxValue when it would overflow.
    /// </summary>
    public ServerDeltaOutputLimitException(long maximumLength, long attemptedLength)
        : base("Delta output exceeds its declared size.")
    {
        MaximumLength = maximumLength;
        AttemptedLength = attemptedLength;
    }

    internal long MaximumLength { get; }
    internal long AttemptedLength { get; }
}
