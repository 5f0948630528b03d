using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Crash-safe file steps for received and journaled data: files are flushed before they are moved
/// into place, moves are followed by a flush of the directory that now names them (not possible on
/// Windows, whose file system journals its metadata itself), and private directories are created
/// owner-only.
/// </summary>
internal static class NativeReceiveDurability
{
    private const int ORdOnly = 0;
    private const int ODirectory = 0x10000; // Linux; macOS opens directories read-only without it.

    [DllImport("libc", SetLastError = true, EntryPoint = "open")]
    private static extern int OpenNative(string path, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "fsync")]
    private static extern int FsyncNative(int fd);

    [DllImport("libc", SetLastError = true, EntryPoint = "close")]
    private static extern int CloseNative(int fd);

    /// <summary>Creates the directory when missing and limits it to its owner (0700 outside
    /// Windows, where the profile's ACLs already keep other users out).</summary>
    public static void ProtectDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return;
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Creates every missing directory of the path, flushing each parent after a child was
    /// added, so the chain survives a crash.</summary>
    public static void EnsureDirectoryDurably(string directory)
    {
        var full = Path.GetFullPath(directory);
        var missing = new Stack<string>();
        for (var current = full; !string.IsNullOrEmpty(current) && !Directory.Exists(current); current = Path.GetDirectoryName(current))
            missing.Push(current);
        while (missing.Count > 0)
        {
            var next = missing.Pop();
            Directory.CreateDirectory(next);
            var parent = Path.GetDirectoryName(next);
            if (!string.IsNullOrEmpty(parent))
                FlushDirectory(parent);
        }
    }

    /// <summary>
    /// <see cref="EnsureDirectoryDurably"/> followed by <see cref="ProtectDirectory"/>. With a guard the
    /// creation runs inside it and a refusal (the owner changed) throws, so no directory appears for a
    /// context that is gone.
    /// </summary>
    public static void EnsureProtectedDirectoryDurably(string directory, Func<Func<bool>, bool>? mutationGuard)
    {
        bool Create()
        {
            EnsureDirectoryDurably(directory);
            ProtectDirectory(directory);
            return true;
        }
        if (mutationGuard is null)
            Create();
        else if (!mutationGuard(Create))
            throw new IOException("The protected directory owner changed.");
    }

    /// <summary>Moves a written file over the target, replacing it, so readers see the old or the new
    /// contents and never a partial one.</summary>
    public static void MoveReplaceDurably(string source, string destination)
    {
        FlushFile(source);
        File.Move(source, destination, overwrite: true);
        FlushParent(destination);
    }

    /// <summary>Moves a file or a whole directory to a name that must not exist yet; an existing
    /// target throws <see cref="IOException"/>.</summary>
    public static void MoveNoOverwriteDurably(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            if (Directory.Exists(destination) || File.Exists(destination))
                throw new IOException("The destination already exists: " + destination);
            Directory.Move(source, destination);
        }
        else
        {
            FlushFile(source);
            File.Move(source, destination, overwrite: false);
        }
        FlushParent(destination);
        var sourceParent = Path.GetDirectoryName(Path.GetFullPath(source));
        var destinationParent = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (!string.IsNullOrEmpty(sourceParent) && !string.Equals(sourceParent, destinationParent, StringComparison.Ordinal))
            FlushDirectory(sourceParent);
    }

    /// <summary>Forces the file's data and metadata to the disk.</summary>
    public static void FlushFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Forces the directory's entries (names created, moved or removed) to the disk. Windows
    /// offers no directory flush; there this does nothing.</summary>
    public static void FlushDirectory(string directory)
    {
        if (OperatingSystem.IsWindows())
            return;
        int flags = OperatingSystem.IsLinux() ? ORdOnly | ODirectory : ORdOnly;
        int fd = OpenNative(directory, flags);
        if (fd < 0)
            throw new IOException($"Could not open directory for flushing (errno {Marshal.GetLastPInvokeError()}): {directory}");
        try
        {
            if (FsyncNative(fd) != 0)
                throw new IOException($"Could not flush directory (errno {Marshal.GetLastPInvokeError()}): {directory}");
        }
        finally
        {
            CloseNative(fd);
        }
    }

    /// <summary>
    /// Wraps a writable stream so every write runs inside the mutation guard: once the guard refuses
    /// (the account context or the receive owner changed), the next write throws instead of landing.
    /// The inner stream stays owned by the caller.
    /// </summary>
    public static Stream GuardWrites(Stream inner, Func<Func<bool>, bool> mutationGuard)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(mutationGuard);
        return new GuardedWriteStream(inner, mutationGuard);
    }

    private static void FlushParent(string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
            FlushDirectory(parent);
    }

    private sealed class GuardedWriteStream(Stream inner, Func<Func<bool>, bool> guard) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) =>
            Guarded(() => inner.Write(buffer, offset, count));

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The guard is checked before the write starts; the write itself is asynchronous and
            // can't run inside the synchronous guard.
            Guarded(() => { });
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() => Guarded(inner.Flush);

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            Guarded(() => { });
            return inner.FlushAsync(cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private void Guarded(Action write)
        {
            bool ran = false;
            guard(() => { ran = true; write(); return true; });
            if (!ran)
                throw new IOException("The receive write owner changed.");
        }
    }
}
