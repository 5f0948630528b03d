/*
 * Stores blobs as files under one root directory. Each slash-separated blob name maps to a nested
 * path once normalization has rejected absolute paths and dot segments, and a final check keeps
 * the resolved path inside the root. Both the direct PutAsync write and the staged write (begin,
 * upload, then commit or abort) first write into a temporary file under the root's .staged folder
 * and then move it onto the destination, so the destination is replaced only after the copy has
 * been flushed. Listing walks the whole tree while hiding .staged, and stats are derived from that
 * listing; presigned URLs yield null.
 */
namespace VellaTor.Core.Storage;

public sealed class LocalFileBlobStorage : IStagedBlobStorage
{
    /// <summary>
    /// SweepStalePutTemps matches only this suffix, and staged-write files end in the session id
    /// followed by .tmp, so the sweep does not select them.
    /// </summary>
    internal const string PutTempSuffix = ".put.tmp";
    private readonly string _rootPath;
    /// <summary>
    /// Root with exactly one trailing separator, used as the containment prefix so that a sibling
    /// such as /data/store2 does not pass as inside /data/store.
    /// </summary>
    private readonly string _rootPathWithSeparator;

    public LocalFileBlobStorage(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(rootPath));
        }

        // Resolving once here makes a relative root absolute, so every later path is built from
        // the same fixed location.
        _rootPath = Path.GetFullPath(rootPath);
        _rootPathWithSeparator = _rootPath.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(_rootPath);
    }

    public async Task PutAsync(string blobName, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        var fullPath = ResolveBlobPath(blobName);
        var parentDirectory = Path.GetDirectoryName(fullPath);

        if (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            Directory.CreateDirectory(parentDirectory);
        }

        // For blob "a/b.bin" this gives .staged/a/b.bin.{32 hex digits}.put.tmp under the root;
        // the GUID keeps concurrent puts to the same name from sharing a temp file.
        var temporaryPath = ResolveBlobPath($".staged/{NormalizeBlobName(blobName)}.{Guid.NewGuid():N}{PutTempSuffix}");
        var temporaryDirectory = Path.GetDirectoryName(temporaryPath);
        try
        {
            await using (var output = OpenTempForWrite(temporaryPath, temporaryDirectory, FileOptions.Asynchronous))
            {
                await content.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }

            // Overwrite means the last put to finish replaces any earlier content for the same
            // name.
            File.Move(temporaryPath, fullPath, overwrite: true);
            // Removes the staging folders for this name if the move left them empty.
            TryPruneEmptyTemporaryDirectory(temporaryDirectory);
        }
        catch
        {
            // On any failure, cancellation included, the partial temp file is removed; IO and
            // permission errors are swallowed so the original exception is the one rethrown.
            try { File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            TryPruneEmptyTemporaryDirectory(temporaryDirectory);
            throw;
        }
    }

    /// <summary>
    /// Opens with CreateNew so an existing file is never overwritten, and recreates the directory
    /// before each try because a concurrent prune or sweep can remove an empty staging folder
    /// between creation and open. The filter admits retries only while attempt is below 4, so there
    /// are at most five attempts and the fifth failure propagates.
    /// </summary>
    private static FileStream OpenTempForWrite(string temporaryPath, string? temporaryDirectory, FileOptions options)
    {
        for (var attempt = 0;; attempt++)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(temporaryDirectory))
                    Directory.CreateDirectory(temporaryDirectory);
                return new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    options);
            }
            catch (IOException ex) when (attempt < 4 && IsVanishedTempDirectory(ex, temporaryDirectory))
            {
            }
        }
    }

    /// <summary>
    /// Treats the error as a vanished folder when it is a DirectoryNotFoundException, when it
    /// carries the UnixEinval code on a non-Windows system, or when the folder no longer exists at
    /// the time of the check.
    /// </summary>
    internal static bool IsVanishedTempDirectory(IOException ex, string? temporaryDirectory)
        => ex is DirectoryNotFoundException
            || (!OperatingSystem.IsWindows() && ex.HResult == UnixEinval)
            || (!string.IsNullOrWhiteSpace(temporaryDirectory) && !Directory.Exists(temporaryDirectory));

    private const int UnixEinval = 22;

    /// <summary>
    /// Remove abandoned <c>.put.tmp</c> files older than the supplied cutoff and then
    /// make a best-effort pass over now-empty staging directories.
    /// </summary>
    public static int SweepStalePutTemps(string rootPath, DateTime cutoffUtc)
    {
        // Only the .staged subtree of the given root is touched, and the method needs no instance.
        var stagedRoot = Path.Combine(Path.GetFullPath(rootPath), ".staged");
        if (!Directory.Exists(stagedRoot))
        {
            return 0;
        }

        var deleted = 0;
        // Errors raised by the enumeration itself end the sweep early, and the count of files
        // deleted so far is still returned.
        try
        {
            foreach (var path in Directory.EnumerateFiles(stagedRoot, "*.put.tmp", SearchOption.AllDirectories))
            {
                try
                {
                    var information = new FileInfo(path);
                    // Files written at or after the cutoff are kept: with a 10:00 UTC cutoff, a
                    // file last written at 09:59 is deleted and one written at 10:00 stays.
                    if (information.LastWriteTimeUtc >= cutoffUtc)
                    {
                        continue;
                    }

                    information.Delete();
                    deleted++;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Longest paths come first, so child folders are visited before their parents;
            // recently modified folders are skipped, and the non-recursive delete removes only
            // empty ones.
            foreach (var directory in Directory.EnumerateDirectories(stagedRoot, "*", SearchOption.AllDirectories)
                .OrderByDescending(directory => directory.Length))
            {
                if (Directory.GetLastWriteTimeUtc(directory) >= cutoffUtc)
                {
                    continue;
                }

                TryDeleteEmptyDirectory(directory);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return deleted;
    }

    /// <summary>
    /// Walks upward from the temp file's folder, deleting each empty directory until one is not
    /// empty or the path leaves .staged. For .staged/a/b it removes b, then a, and stops at .staged
    /// itself, because the prefix test needs a separator after it.
    /// </summary>
    private void TryPruneEmptyTemporaryDirectory(string? directory)
    {
        var stagedRoot = Path.Combine(_rootPath, ".staged");
        var current = directory;
        while (!string.IsNullOrEmpty(current)
            && current.StartsWith(stagedRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && TryDeleteEmptyDirectory(current))
        {
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// A non-recursive delete fails on a folder that still has entries, so false means not empty or
    /// not removable, and that stops the upward prune.
    /// </summary>
    private static bool TryDeleteEmptyDirectory(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the name only, since ResolveBlobPath throws on an invalid one, and returns a fresh
    /// 32-hex-digit GUID as the session id; nothing is written to disk until the upload.
    /// </summary>
    public Task<string> BeginStagedWriteAsync(string blobName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _ = ResolveBlobPath(blobName);
        return Task.FromResult(Guid.NewGuid().ToString("N"));
    }

    public async Task<string> UploadStagedWriteAsync(
        string blobName,
        string sessionId,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        var stagedPath = ResolveStagedPath(blobName, sessionId);
        // The object becomes visible only when CommitStagedWriteAsync moves the staged
        // file into the production path.
        var temporaryDirectory = Path.GetDirectoryName(stagedPath);
        // WriteThrough is added here, and CreateNew makes a second upload for the same session
        // fail instead of replacing the first.
        await using (var output = OpenTempForWrite(
            stagedPath,
            temporaryDirectory,
            FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await content.CopyToAsync(output, cancellationToken);
            await output.FlushAsync(cancellationToken);
            // The fixed token "local" is the only value CommitStagedWriteAsync accepts.
            return "local";
        }
    }

    public Task CommitStagedWriteAsync(
        string blobName,
        string sessionId,
        string commitToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any token other than exactly "local" is rejected before the file system is touched.
        if (!string.Equals(commitToken, "local", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid local staged-write commit token.");
        }
        var stagedPath = ResolveStagedPath(blobName, sessionId);
        var destination = ResolveBlobPath(blobName);
        var parentDirectory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrWhiteSpace(parentDirectory))
        {
            Directory.CreateDirectory(parentDirectory);
        }
        // If the session was never uploaded or was already committed or aborted, the source is
        // missing and the move throws.
        File.Move(stagedPath, destination, overwrite: true);
        return Task.CompletedTask;
    }

    public Task AbortStagedWriteAsync(
        string blobName,
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stagedPath = ResolveStagedPath(blobName, sessionId);
        // A missing staged file is not an error, so aborting twice, or after a commit, is
        // harmless.
        if (File.Exists(stagedPath))
        {
            File.Delete(stagedPath);
        }
        return Task.CompletedTask;
    }

    public Task<Stream> OpenReadAsync(string blobName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = ResolveBlobPath(blobName);
        // A missing blob throws here instead of returning null; the caller owns the returned
        // stream and must dispose it.
        Stream stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            options: FileOptions.Asynchronous);

        return Task.FromResult(stream);
    }

    public Task<BlobObjectDescriptor?> GetDescriptorAsync(string blobName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = ResolveBlobPath(blobName);
        // The descriptor carries the normalized name, so a request for "a\\b" is reported as
        // "a/b", and it is null when the file does not exist.
        var normalizedBlobName = NormalizeBlobName(blobName);
        return Task.FromResult(TryCreateDescriptor(fullPath, normalizedBlobName));
    }

    public Task DeleteIfExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var fullPath = ResolveBlobPath(blobName);
        if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }

        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string blobName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fullPath = ResolveBlobPath(blobName);
        return Task.FromResult(File.Exists(fullPath));
    }

    public Task<Uri?> GetPresignedDownloadUrlAsync(
        string blobName,
        TimeSpan expiry,
        string? downloadFileName = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Local files have no download URL, so callers always get null here.
        return Task.FromResult<Uri?>(null);
    }

    public Task<IReadOnlyList<BlobObjectDescriptor>> ListAsync(string? prefix = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedPrefix = NormalizePrefix(prefix);
        // Each file's path relative to the root, with forward slashes, becomes its blob name.
        // Files that vanish between enumeration and stat are dropped, .staged entries are hidden,
        // and the ordinal prefix test is case-sensitive: prefix "img" becomes "img/", which
        // matches "img/a.png" but not "imgx/b".
        var objects = Directory
            .EnumerateFiles(_rootPath, "*", SearchOption.AllDirectories)
            .Select(path => TryCreateDescriptor(
                path,
                Path.GetRelativePath(_rootPath, path).Replace('\\', '/')))
            .Where(item => item is not null)
            .Select(item => item!)
            .Where(item => !item.BlobName.StartsWith(".staged/", StringComparison.Ordinal))
            .Where(item => normalizedPrefix is null || item.BlobName.StartsWith(normalizedPrefix, StringComparison.Ordinal))
            .OrderBy(item => item.BlobName, StringComparer.Ordinal)
            .ToList();

        return Task.FromResult<IReadOnlyList<BlobObjectDescriptor>>(objects);
    }

    internal static BlobObjectDescriptor? TryCreateDescriptor(string fullPath, string blobName)
    {
        var fileInfo = new FileInfo(fullPath);
        // Refresh reads current file state, so a file removed after enumeration yields null
        // instead of a stale entry; LengthKnown keeps its default of true.
        fileInfo.Refresh();
        if (!fileInfo.Exists)
        {
            return null;
        }

        return new BlobObjectDescriptor(
            blobName,
            fileInfo.Length,
            new DateTimeOffset(fileInfo.LastWriteTimeUtc));
    }

    public async Task<BlobStorageStats> GetStatsAsync(string? prefix = null, CancellationToken cancellationToken = default)
    {
        var objects = await ListAsync(prefix, cancellationToken);
        // Uses the same prefix rules as ListAsync; two files of 100 and 250 bytes give a count of
        // 2 and 350 total bytes.
        var totalBytes = objects.Sum(x => x.LengthBytes);
        return new BlobStorageStats(objects.Count, totalBytes);
    }

    private string ResolveBlobPath(string blobName)
    {
        var normalizedBlobName = NormalizeBlobName(blobName);
        var segments = normalizedBlobName.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Rebuilding from segments uses the platform separator, so root /data/store with name
        // "a/b" resolves to /data/store/a/b.
        var fullPath = Path.GetFullPath(Path.Combine(_rootPath, Path.Combine(segments)));

        // A second check after normalization; because the prefix includes the trailing separator,
        // the root itself is never accepted as a blob path.
        if (!fullPath.StartsWith(_rootPathWithSeparator, StringComparison.OrdinalIgnoreCase)
        )
        {
            throw new InvalidOperationException("Blob path escapes the storage root.");
        }

        return fullPath;
    }

    private string ResolveStagedPath(string blobName, string sessionId)
    {
        // The session must be exactly 32 hex digits, which keeps separators and dot segments out
        // of the staged file name.
        if (!Guid.TryParseExact(sessionId, "N", out _))
        {
            throw new InvalidDataException("Invalid local staged-write session.");
        }

        var normalizedBlobName = NormalizeBlobName(blobName);
        // For blob "a/b" this yields .staged/a/b.{session}.tmp under the root.
        return ResolveBlobPath($".staged/{normalizedBlobName}.{sessionId}.tmp");
    }

    private static string NormalizeBlobName(string blobName)
    {
        if (string.IsNullOrWhiteSpace(blobName))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(blobName));
        }

        // The drive-letter test rejects forms like "C:x" on every platform, including systems
        // where IsPathRooted does not treat them as rooted.
        if (Path.IsPathRooted(blobName) || (blobName.Length >= 2 && char.IsLetter(blobName[0]) && blobName[1] == ':'))
        {
            throw new InvalidOperationException("Absolute paths are not allowed as blob names.");
        }

        // Backslashes become slashes, the whole string is trimmed and empty segments are dropped,
        // so " a//b\\c " becomes "a/b/c".
        var segments = blobName
            .Replace('\\', '/')
            .Trim()
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0)
        {
            throw new ArgumentException("Blob name must contain at least one segment.", nameof(blobName));
        }

        foreach (var segment in segments)
        {
            if (segment == "." || segment == "..")
            {
                throw new InvalidOperationException("Relative path segments are not allowed in blob names.");
            }
        }

        return string.Join('/', segments);
    }

    private static string? NormalizePrefix(string? prefix)
    {
        // A null or whitespace prefix means no filter.
        if (string.IsNullOrWhiteSpace(prefix))
        {
            return null;
        }

        var normalized = NormalizeBlobName(prefix);
        // The trailing slash makes the prefix match whole folder segments only.
        return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
    }
}
