using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Private on-disk storage for manual-transfer batches: owner-only directories and files,
/// atomic JSON records, bounded reads, and advisory file locks between processes.
/// </summary>
public static class ManualTransferBatchStorage
{
    private const int DefaultMaxReadBytes = 1024 * 1024;
    private static readonly TimeSpan LockPollInterval = TimeSpan.FromMilliseconds(50);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A fixed-length file name for an id: lowercase hex SHA-256, so no id can escape its directory.</summary>
    public static string Name(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }

    /// <summary>Creates the directory (and parents) readable by the owner only.</summary>
    public static void DirectoryPrivate(string? directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(directory);
        else
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Creates a new owner-only file for writing; an existing file is replaced.</summary>
    public static FileStream CreatePrivate(string path)
    {
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        return new FileStream(path, options);
    }

    /// <summary>Reads a JSON record, refusing a file larger than <paramref name="maxBytes"/>.</summary>
    public static T Read<T>(string path, int maxBytes = DefaultMaxReadBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes)
            throw new InvalidDataException("The stored record is larger than allowed.");
        var buffer = new byte[stream.Length];
        stream.ReadExactly(buffer);
        return JsonSerializer.Deserialize<T>(buffer, Json)
               ?? throw new InvalidDataException("The stored record is empty.");
    }

    /// <summary>Writes a JSON record atomically: a private temporary file, flushed, then renamed over the target.</summary>
    public static void Write<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var stream = CreatePrivate(temporary))
            {
                JsonSerializer.Serialize(stream, value, Json);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Moves a file or a whole directory into place. A directory never replaces an existing one;
    /// a file replaces an existing one only when <paramref name="overwrite"/> is set.
    /// </summary>
    public static void Move(string source, string destination, bool overwrite = false)
    {
        if (Directory.Exists(source))
            Directory.Move(source, destination);
        else
            File.Move(source, destination, overwrite);
    }

    /// <summary>Makes a rename inside <paramref name="directory"/> durable (Unix fsync on the directory).</summary>
    public static void FlushDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || OperatingSystem.IsWindows()) return;
        var fd = open(directory, 0);
        if (fd < 0) throw new IOException($"Could not open the directory to flush it (errno {Marshal.GetLastPInvokeError()}).");
        try
        {
            if (fsync(fd) != 0)
                throw new IOException($"Could not flush the directory (errno {Marshal.GetLastPInvokeError()}).");
        }
        finally
        {
            _ = close(fd);
        }
    }

    /// <summary>Takes the lock file exclusively, or returns null at once when another holder has it.</summary>
    public static FileStream? TryLock(string lockPath)
    {
        try
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                Options = FileOptions.None,
            };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            return new FileStream(lockPath, options);
        }
        catch (IOException) when (File.Exists(lockPath))
        {
            return null;
        }
    }

    /// <summary>Waits until the lock file can be taken exclusively.</summary>
    public static async Task<FileStream> LockAsync(string lockPath, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var lease = TryLock(lockPath);
            if (lease is not null) return lease;
            await Task.Delay(LockPollInterval, ct).ConfigureAwait(false);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);
}
