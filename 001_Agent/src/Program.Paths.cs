using System.Text.RegularExpressions;

internal partial class Program
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>A byte count for log lines, in 1024-based units (see <see cref="ObjectStoreGc" />).</summary>
    internal static string FormatBytes(long bytes) => ObjectStoreGc.FormatBytes(bytes);

    /// <summary>
    /// The '/'-separated path of <paramref name="fullPath" /> relative to <paramref name="rootFolder" />;
    /// false for the root itself and for any path outside it.
    /// </summary>
    internal static bool TryGetRelativePath(string rootFolder, string fullPath, out string relativePath)
    {
        relativePath = string.Empty;
        if (string.IsNullOrWhiteSpace(rootFolder) || string.IsNullOrWhiteSpace(fullPath))
            return false;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(fullPath));
        var prefix = root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, PathComparison) || full.Length == prefix.Length)
            return false;
        relativePath = full[prefix.Length..].Replace('\\', '/');
        return true;
    }

    /// <summary>
    /// True when the user's exclude patterns cover <paramref name="fullPath" />. A pattern without
    /// '/' matches any single name along the path ("*.tmp", "node_modules"); a pattern with '/'
    /// matches the whole relative path from the root ("build/*.log"). '*' matches within one name,
    /// '**' across folders, '?' one character. Paths outside the root are never excluded.
    /// </summary>
    internal static bool IsExcluded(string fullPath, string rootFolder, IReadOnlySet<string>? excludePatterns)
    {
        if (excludePatterns is null || excludePatterns.Count == 0)
            return false;
        if (!TryGetRelativePath(rootFolder, fullPath, out var relativePath))
            return false;
        var segments = relativePath.Split('/');
        foreach (var raw in excludePatterns)
        {
            var pattern = raw?.Trim().Replace('\\', '/').Trim('/');
            if (string.IsNullOrEmpty(pattern))
                continue;
            var regex = GlobToRegex(pattern);
            if (pattern.Contains('/'))
            {
                // A folder pattern also covers everything beneath the folder.
                if (regex.IsMatch(relativePath) || segments.Select((_, i) => string.Join('/', segments.Take(i + 1))).Any(regex.IsMatch))
                    return true;
            }
            else if (segments.Any(regex.IsMatch))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The SHA-256 of a file's content (uppercase hex).</summary>
    internal static Task<string> ComputeFileHash(string path) =>
        FileContentHasher.ComputeAsync(path, CancellationToken.None);

    /// <summary>The SHA-256 of a file's content (uppercase hex), cancellable.</summary>
    internal static Task<string> ComputeFileHashAsync(string path, CancellationToken cancellationToken) =>
        FileContentHasher.ComputeAsync(path, cancellationToken);

    private static Regex GlobToRegex(string pattern)
    {
        var body = Regex.Escape(pattern)
            .Replace(@"\*\*", "\u0001", StringComparison.Ordinal)
            .Replace(@"\*", "[^/]*", StringComparison.Ordinal)
            .Replace(@"\?", "[^/]", StringComparison.Ordinal)
            .Replace("\u0001", ".*", StringComparison.Ordinal);
        var options = RegexOptions.CultureInvariant | (OperatingSystem.IsLinux() ? RegexOptions.None : RegexOptions.IgnoreCase);
        return new Regex("^" + body + "$", options);
    }

    internal static bool UploadQueueEntryHasLocalSource(DurableUploadQueueEntry entry, string? rootFolder)
    {
        var localPath = UploadQueueEntryLocalPath(entry, rootFolder);
        // The resolved full path must stay under the root (or equal it); a relative path that
        // escapes via ".." returns false even if the file exists.
        if (!localPath.StartsWith(
                rootFolder + Path.DirectorySeparatorChar,
                StringComparison.Ordinal)
            && !string.Equals(localPath, rootFolder, StringComparison.Ordinal))
        {
            return false;
        }
        return File.Exists(localPath);
    }

    internal static string UploadQueueEntryLocalPath(DurableUploadQueueEntry entry, string rootFolder)
        => Path.GetFullPath(Path.Combine(rootFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    ///   Path of the stored delta signature for a folder-relative path: the relative path under the signatures root with a ".sig" suffix.
    /// </summary>
    internal static string SignaturePathFor(string signaturesRoot, string relativePath)
    {
        return Path.Combine(signaturesRoot, relativePath.Replace('/', Path.DirectorySeparatorChar) + ".sig");
    }

    /// <summary>A record's path in the form manifests compare it: forward slashes, no leading "./" or "/", NFC.</summary>
    internal static string NormalizedItemPath(ServerFileRecord item)
        => VellaTor.Core.Sync.ManifestShortfall.NormalizePathKey(item.RelativePath ?? string.Empty);

    /// <summary>
    /// Best-effort delete of an agent-owned temporary file (a delta signature, a staging leftover);
    /// a file already gone, locked or not permitted is left and reported false.
    /// </summary>
    internal static bool TryDeleteLocalFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// True for the agent's own state area inside the sync root: ".vellator" itself and anything
    /// under it (objects, signatures, state). Such paths are never trashed, deleted on the relay or
    /// reported as user files.
    /// </summary>
    internal static bool IsReservedStatePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var firstSlash = normalized.IndexOf('/');
        var first = firstSlash < 0 ? normalized : normalized[..firstSlash];
        return string.Equals(first, ".vellator", PathComparison);
    }

    /// <summary>
    /// Records that the agent itself just changed <paramref name="fullPath" /> (deleted or
    /// rewrote it): the cached content hash for that path no longer describes the disk, so it is
    /// dropped under <paramref name="gate" /> and the next look at the path hashes it afresh.
    /// </summary>
    internal static void NoteOwnMutation(string fullPath, Dictionary<string, string> knownHashes, object gate)
    {
        lock (gate)
        {
            knownHashes.Remove(fullPath);
        }
    }
}
