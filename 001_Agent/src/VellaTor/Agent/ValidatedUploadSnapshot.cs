using System.Security.Cryptography;

namespace VellaTor.Agent;

/// <summary>
/// An upload source proven to be the expected bytes and held so they stay that way: the file is a
/// regular file inside the sync root (no link leads out), has the expected length and SHA-256, is
/// not an account session payload, and stays open without write sharing while the snapshot lives,
/// so nobody can change it between validation and sending. Every <see cref="OpenRead" /> reads
/// those same bytes from the start.
/// </summary>
internal sealed class ValidatedUploadSnapshot : IDisposable
{
    private readonly FileStream _handle;

    private ValidatedUploadSnapshot(FileStream handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Validates <paramref name="path" /> against <paramref name="contentHash" /> and
    /// <paramref name="length" />. A path under the root's <c>.vellator</c> service folder is
    /// accepted only with <paramref name="allowObjectStore" /> (a staged object). Throws
    /// <see cref="IOException" /> (or <see cref="ProtectedProfilePayloadException" />) when the
    /// source is not exactly what was queued.
    /// </summary>
    public static ValidatedUploadSnapshot Create(
        string? rootFolder,
        string path,
        string contentHash,
        long length,
        bool allowObjectStore,
        CancellationToken cancellationToken)
    {
        var fullPath = Path.GetFullPath(path);
        if (!string.IsNullOrWhiteSpace(rootFolder))
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(rootFolder), fullPath).Replace('\\', '/');
            if (relative == "." || relative.StartsWith("../", StringComparison.Ordinal) || relative == ".."
                || Path.IsPathRooted(relative))
                throw new IOException("Upload source is outside the sync folder.");
            if (!allowObjectStore && (relative == ".vellator" || relative.StartsWith(".vellator/", StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Upload source is inside the sync folder's service area.");
            var resolved = RootedPathGuard.ResolveExistingPath(rootFolder, relative, out var failure);
            if (failure == RootedPathResolutionFailure.Missing || resolved is null && failure == RootedPathResolutionFailure.None)
                throw new FileNotFoundException("Upload source is missing.", fullPath);
            if (failure != RootedPathResolutionFailure.None)
                throw new IOException("Upload source path leaves the sync folder.");
        }

        var attributes = File.GetAttributes(fullPath);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Upload source is not a regular file.");

        // Read sharing only: writers are refused while the snapshot is held.
        var handle = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            128 * 1024, FileOptions.SequentialScan);
        try
        {
            if (handle.Length != length)
                throw new IOException($"Upload source length changed. expected={length} actual={handle.Length}");
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = handle.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                }
                var actual = Convert.ToHexString(sha.GetHashAndReset());
                if (!string.Equals(actual, contentHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Upload source content changed since it was queued.");
            }
            if (ProfileSyncExclusion.IsAccountSessionPayload(handle))
                throw new ProtectedProfilePayloadException();
            handle.Position = 0;
            return new ValidatedUploadSnapshot(handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>A new read-only stream over the validated bytes, starting at offset zero.</summary>
    public Stream OpenRead()
    {
        ObjectDisposedException.ThrowIf(_handle.SafeFileHandle.IsClosed, this);
        return new PositionedHandleReadStream(_handle.SafeFileHandle);
    }

    public void Dispose() => _handle.Dispose();
}
