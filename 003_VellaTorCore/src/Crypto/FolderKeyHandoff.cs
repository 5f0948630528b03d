using VellaTor.Core.Paths;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The daemon child needs the E2EE folder key (base64) but must not receive the secret on
/// its command line. A configured file path may be supplied via an environment variable;
/// otherwise the key is read from the folder root's sync-state copy.
/// </summary>
public static class FolderKeyHandoff
{
    /// <summary>Environment variable pointing at a host-provided base64 folder key. Checked
    /// before the folder-root state file.</summary>
    public const string ConfiguredPathVariable = "VELLATOR_FOLDER_KEY_PATH";

    public static string PathFor(string folderRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderRoot);
        return Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "state", "folder-key");
    }

    public static void Write(string folderRoot, FolderKey key)
        => WriteToPath(PathFor(folderRoot), key);

    public static void WriteToPath(string path, FolderKey key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(key);
        // Failure throws instead of returning, so Write never lets a caller start the child
        // without the file in place.
        if (!FolderSessionPathSafety.TryWriteAtomicFile(path, key.ToBase64()))
            throw new IOException("Could not safely write folder key handoff: " + path);
    }

    public static FolderKey? TryRead(string folderRoot) => TryReadPath(PathFor(folderRoot));

    public static FolderKey? TryReadConfigured(string folderRoot)
        => TryReadConfigured(folderRoot, Environment.GetEnvironmentVariable(ConfiguredPathVariable));

    /// <summary>
    /// The configured path wins only when it yields a key; a blank variable skips it entirely.
    /// </summary>
    internal static FolderKey? TryReadConfigured(string folderRoot, string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) &&
            TryReadPath(configuredPath) is { } configuredKey)
            return configuredKey;

        // An invalid/missing host key must not shut off the folder-root fallback.
        return TryRead(folderRoot);
    }

    /// <summary>
    /// Missing, unreadable, blank or malformed files return null. Only the four listed exception
    /// types are swallowed; others propagate.
    /// </summary>
    public static FolderKey? TryReadPath(string path)
    {
        try
        {
            if (!FolderSessionPathSafety.TryReadTextFile(path, out var raw)) return null;
            // The text is trimmed so a trailing newline in the file does not break base64
            // decoding.
            raw = raw.Trim();
            return string.IsNullOrWhiteSpace(raw) ? null : FolderKey.FromBase64(raw);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Deterministic credential filename for one folder id: the SHA-256 hex of the
    /// id, so repeated handoffs are idempotent without path traversal.</summary>
    public static string ConfiguredPathFor(string directory, string folderId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        byte[] digest = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(folderId.Trim()));
        // 64 hex characters plus ".key" gives a 68-character file name. The id is trimmed first,
        // so " a" and "a" share one file.
        string safeName = Convert.ToHexString(digest).ToLowerInvariant();
        return Path.Combine(directory, safeName + ".key");
    }

    /// <summary>Best-effort removal, e.g. after sign-out of the folder.</summary>
    public static void Clear(string folderRoot)
    {
        // Only IO and access errors are swallowed; other exceptions still propagate.
        try
        {
            // Never delete through an unsafe folder-session path.
            if (!FolderSessionPathSafety.IsSafeFolderSessionPath(folderRoot)) return;
            string p = PathFor(folderRoot);
            if (File.Exists(p)) File.Delete(p);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a stale handoff file is harmless once the child exits.
        }
    }
}
