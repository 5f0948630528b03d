using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A cross-process lease on one purpose of one received-transfer file (its journal, one batch, one
/// notification): an exclusively opened lock file beside the file, removed again when the lease is
/// disposed. Another launcher process that holds the same lease makes <see cref="TryAcquire"/> return
/// null instead of waiting.
/// </summary>
internal sealed class ReceivedTransferLease : IDisposable
{
    private readonly FileStream _lock;

    private ReceivedTransferLease(FileStream lockFile) => _lock = lockFile;

    /// <summary>Takes the lease, or returns null when another holder has it or the lock file can't be
    /// created.</summary>
    public static ReceivedTransferLease? TryAcquire(string path, string purpose)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(directory))
            return null;
        // The purpose is hashed into the name, so any purpose text gives a valid file name.
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(purpose ?? string.Empty)))[..16].ToLowerInvariant();
        var lockPath = full + ".lease-" + suffix;
        try
        {
            Directory.CreateDirectory(directory);
            var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);
            return new ReceivedTransferLease(stream);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Dispose() => _lock.Dispose();
}
