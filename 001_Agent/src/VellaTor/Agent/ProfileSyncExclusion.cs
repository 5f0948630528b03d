using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>
/// Keeps the VellaTor profile (the launcher's app-data folder with its account sessions, keys and
/// locks) out of sync in both directions: a sync folder that contains the profile, or a path that
/// leads into it, is never uploaded, overwritten, moved or deleted, and a file whose content is an
/// account session is never published or uploaded.
/// </summary>
internal sealed class ProfileSyncExclusion
{
    /// <summary>Largest prefix read when checking whether content is an account session.</summary>
    private const int PayloadProbeBytes = 256 * 1024;

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private readonly IReadOnlyList<string> _protectedRoots;

    public ProfileSyncExclusion(IEnumerable<string> protectedRoots)
    {
        _protectedRoots = protectedRoots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)))
            .Distinct(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The profile locations of this process, read from its environment once.</summary>
    public static ProfileSyncExclusion Current { get; } = new(ProfileRootsFromEnvironment());

    /// <summary>
    /// True, with a reason, when <paramref name="fullPath" /> is inside a protected profile folder,
    /// is a folder that contains one, or (with <paramref name="inspectFile" />, for a source about
    /// to be uploaded or staged) is a file whose content is an account session.
    /// </summary>
    public bool TryGetReason(string fullPath, string root, out string? reason, bool inspectFile = false)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(fullPath))
            return false;
        var candidate = Path.TrimEndingDirectorySeparator(Path.IsPathRooted(fullPath)
            ? Path.GetFullPath(fullPath)
            : Path.GetFullPath(fullPath, Path.GetFullPath(root)));
        foreach (var protectedRoot in _protectedRoots)
        {
            if (IsSameOrInside(candidate, protectedRoot))
            {
                reason = "profile-directory";
                return true;
            }
            if (IsSameOrInside(protectedRoot, candidate))
            {
                reason = "contains-profile-directory";
                return true;
            }
        }
        if (inspectFile && File.Exists(candidate))
        {
            try
            {
                using var stream = new FileStream(candidate, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                if (IsAccountSessionPayload(stream))
                {
                    reason = "account-session-payload";
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return false;
    }

    /// <summary>
    /// True when the directory a mutation writes through is a protected profile folder (or inside
    /// one) by path, or is one by identity (reached through a link or another spelling).
    /// </summary>
    public bool IsProtectedDirectoryIdentity(string directoryIdentity, string directory, string target)
    {
        var fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var fullTarget = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        foreach (var protectedRoot in _protectedRoots)
        {
            if (IsSameOrInside(fullDirectory, protectedRoot) || IsSameOrInside(fullTarget, protectedRoot)
                || IsSameOrInside(protectedRoot, fullTarget))
                return true;
            if (!Directory.Exists(protectedRoot))
                continue;
            try
            {
                if (string.Equals(RootedInboundMutation.CaptureRootIdentity(protectedRoot), directoryIdentity,
                        StringComparison.Ordinal))
                    return true;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        return false;
    }

    /// <summary>
    /// True when the stream holds a JSON object carrying both an access token and a refresh token,
    /// the shape of a saved account session. The stream is read from its start and, when seekable,
    /// left where it was.
    /// </summary>
    public static bool IsAccountSessionPayload(Stream reader)
    {
        var restore = reader.CanSeek ? reader.Position : -1;
        try
        {
            if (reader.CanSeek)
                reader.Position = 0;
            var buffer = new byte[PayloadProbeBytes];
            var length = 0;
            int read;
            while (length < buffer.Length && (read = reader.Read(buffer, length, buffer.Length - length)) > 0)
                length += read;
            var span = buffer.AsSpan(0, length).TrimStart("\uFEFF"u8);
            var first = span.TrimStart(" \t\r\n"u8);
            if (first.IsEmpty || first[0] != (byte)'{')
                return false;
            try
            {
                using var document = JsonDocument.Parse(first.ToArray());
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return false;
                var hasAccess = false;
                var hasRefresh = false;
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.String)
                        continue;
                    hasAccess |= string.Equals(property.Name, "accessToken", StringComparison.OrdinalIgnoreCase);
                    hasRefresh |= string.Equals(property.Name, "refreshToken", StringComparison.OrdinalIgnoreCase);
                }
                return hasAccess && hasRefresh;
            }
            catch (JsonException)
            {
                return false;
            }
        }
        finally
        {
            if (restore >= 0)
                reader.Position = restore;
        }
    }

    private static bool IsSameOrInside(string path, string folder)
    {
        if (string.Equals(path, folder, PathComparison))
            return true;
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, PathComparison);
    }

    private static IEnumerable<string> ProfileRootsFromEnvironment()
    {
        var configured = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR")?.Trim();
        if (!string.IsNullOrWhiteSpace(configured))
            yield return configured;
        // The shared app-data folder, where the launcher and agents keep the account session
        // and the auth-refresh lock when no profile folder is configured.
        var appDataRoot = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrWhiteSpace(appDataRoot))
            yield return Path.Combine(appDataRoot, "VellaTor");
    }
}
