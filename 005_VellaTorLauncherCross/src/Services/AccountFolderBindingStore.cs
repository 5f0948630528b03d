
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decision logic for signed-out cloud folders. It touches no UI state, so
/// the account-boundary decisions can be tested directly before the launcher presents them.
/// </summary>
internal static class AccountFolderBindingStore
{
    internal static List<AccountFolderBinding> Remember(IEnumerable<AccountFolderBinding> bindings,
        string? userId, string? accountEmail, IEnumerable<FolderEntry> folders)
    {
        // Normalize drops incomplete, unresolvable and duplicate rows before any decision.
        var retained = Normalize(bindings);
        var normalizedUserId = NormalizeUserId(userId);
        var liveFolders = folders?.ToList() ?? [];

        // An account-owned row may be removed only when this sync response supplied the exact local
        // path it bound. A signed-out row no longer has a session, so its local copy is the proof.
        retained.RemoveAll(binding =>
            string.Equals(binding.UserId, normalizedUserId, StringComparison.Ordinal)
            && ((!liveFolders.Any(folder => string.Equals(folder.FolderId?.Trim(), binding.Folder.FolderId,
                    StringComparison.Ordinal)) && !HasUnavailableBinding(binding.Folder))
                || liveFolders.Any(folder => SamePath(folder.LocalPath, binding.Folder.LocalPath))));

        // Without a user id, stale rows can still be pruned but nothing new is recorded.
        if (normalizedUserId.Length == 0) return retained;

        var email = string.IsNullOrWhiteSpace(accountEmail) ? null : accountEmail.Trim();
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in liveFolders)
        {
            if (string.IsNullOrWhiteSpace(folder.FolderId) || string.IsNullOrWhiteSpace(folder.LocalPath)
                || !accepted.Add(folder.FolderId.Trim())) continue;
            retained.Add(new AccountFolderBinding(normalizedUserId, email, folder));
        }
        return retained;
    }

    internal static List<AccountFolderBinding> Park(IEnumerable<AccountFolderBinding> bindings,
        string? userId, string? accountEmail, IEnumerable<FolderEntry> folders)
    {
        var retained = Normalize(bindings);
        var normalizedUserId = NormalizeUserId(userId);
        if (normalizedUserId.Length == 0) return retained;
        var email = string.IsNullOrWhiteSpace(accountEmail) ? null : accountEmail.Trim();

        foreach (var folder in folders ?? [])
        {
            var folderId = folder.FolderId?.Trim() ?? string.Empty;
            if (folderId.Length == 0 || string.IsNullOrWhiteSpace(folder.LocalPath)) continue;
            // Supersede the user's stale projection for this folder rather than preserving both rows.
            retained.RemoveAll(binding => string.Equals(binding.UserId, normalizedUserId, StringComparison.Ordinal)
                && string.Equals(binding.Folder.FolderId, folderId, StringComparison.Ordinal)
                && SamePath(binding.Folder.LocalPath, folder.LocalPath));
            retained.Add(new AccountFolderBinding(normalizedUserId, email, folder with { FolderId = folderId }));
        }
        return retained;
    }

    internal static IReadOnlyList<FolderEntry> RestoreForAccount(IEnumerable<AccountFolderBinding> bindings,
        string? userId)
    {
        var normalizedUserId = NormalizeUserId(userId);
        if (normalizedUserId.Length == 0) return [];
        var current = Normalize(bindings)
            .Where(binding => string.Equals(binding.UserId, normalizedUserId, StringComparison.Ordinal))
            .ToList();
        // A foreign same-path row may have displaced a mistaken untagged row, so use the surviving
        // schema-v2 checkout marker as the proof rather than inferring from the collection count.
        if (current.Any(binding => !HasPhysicalBinding(binding.Folder))) ReportUnavailableBindingOnce();
        return current
            .GroupBy(binding => binding.Folder.FolderId.Trim(), StringComparer.Ordinal)
            .Select(group => group.LastOrDefault(binding => HasPhysicalBinding(binding.Folder))?.Folder)
            .OfType<FolderEntry>()
            .ToList();
    }

    internal static List<AccountFolderBinding> Normalize(IEnumerable<AccountFolderBinding> bindings)
    {
        var normalized = new List<AccountFolderBinding>();
        var seen = new Dictionary<(string UserId, string FolderId), HashSet<string>>();
        // Paths compare case-sensitively only on Linux, matching the default file system behaviour
        // of each platform.
        var comparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        foreach (var binding in bindings ?? [])
        {
            var userId = NormalizeUserId(binding.UserId);
            var folderId = binding.Folder.FolderId?.Trim() ?? string.Empty;
            if (userId.Length == 0 || folderId.Length == 0 || string.IsNullOrWhiteSpace(binding.Folder.LocalPath))
                continue;
            if (!TryNormalizePath(binding.Folder.LocalPath, out var path))
            {
                ReportMalformedPathOnce(folderId);
                continue;
            }

            var pair = (userId, folderId);
            if (!seen.TryGetValue(pair, out var paths))
                seen[pair] = paths = new HashSet<string>(comparer);
            // A duplicate of the same user, folder and path is dropped; the first occurrence is
            // kept.
            if (!paths.Add(path)) continue;

            var email = string.IsNullOrWhiteSpace(binding.AccountEmail) ? null : binding.AccountEmail.Trim();
            var folder = binding.Folder with { FolderId = folderId };
            normalized.Add(new AccountFolderBinding(userId, email, folder));
        }
        return normalized;
    }

    private static bool HasPhysicalBinding(FolderEntry folder)
    {
        if (StarterFolderDestination.IsLink(folder.LocalPath)) return false;
        // A sibling or nested listing can be byte-identical while naming another folder. Require the
        // folder's own xattr proof and its surviving key; never restore a projection by child presence.
        var identity = new RenameFileIdentityProvider();
        // The identity is read before and after the binding marker so a folder replaced between
        // the two reads does not pass.
        var key = identity.Read(folder.LocalPath, true);
        return key is not null
            && StarterFolderPlacement.ReadBinding(folder.LocalPath) == folder.FolderId
            && key == identity.Read(folder.LocalPath, true);
    }

    private static bool HasUnavailableBinding(FolderEntry folder)
    {
        try
        {
            var attributes = File.GetAttributes(folder.LocalPath);
            // A folder_id-only signed-out row no longer has a live API proof after this updated client
            // refreshes. Retain it only while its exact path still exposes the surviving checkout marker.
            if ((attributes & FileAttributes.Directory) == 0
                || (attributes & FileAttributes.ReparsePoint) != 0
                || new DirectoryInfo(folder.LocalPath).LinkTarget is not null)
                return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A transient filesystem read failure is not proof that the account stopped syncing it.
            return true;
        }
        var path = folder.LocalPath;
        var identity = new RenameFileIdentityProvider();
        // After the directory checks pass, the row is retained only while both the identity and
        // the binding marker can be read.
        return identity.Read(path, true) is not null && StarterFolderPlacement.ReadBinding(path) is not null;
    }

    private static int _unavailableBindingReported;

    private static void ReportUnavailableBindingOnce()
    {
        // Reports at most once per process, even across threads, so repeated restores do not flood
        // logs or telemetry.
        if (Interlocked.Exchange(ref _unavailableBindingReported, 1) != 0) return;
        Diagnostics.DiagLog.Warn("SETTINGS",
            "a parked folder binding could not be verified; it was left inactive");
        Core.Diagnostics.Telemetry.CaptureNotice(
            "A parked folder binding could not be verified and was left inactive.", "settings",
            "signed-out-binding-unverified");
    }

    private static bool SamePath(string? a, string? b) => StarterFolderPlacement.SamePath(a, b);

    private static bool TryNormalizePath(string path, out string normalizedPath)
    {
        try
        {
            // The trailing separator is removed so a path with and without a final slash counts as
            // one path.
            normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            normalizedPath = string.Empty;
            return false;
        }
    }

    private static int _malformedPathReported;

    private static void ReportMalformedPathOnce(string folderId)
    {
        if (Interlocked.Exchange(ref _malformedPathReported, 1) != 0) return;
        Diagnostics.DiagLog.Warn("SETTINGS",
            "dropped a signed-out folder binding (folder " + folderId
            + ") whose saved path cannot be resolved");
        Core.Diagnostics.Telemetry.CaptureNotice(
            "A saved signed-out folder binding had an unresolvable path and was dropped.", "settings",
            "signed-out-binding-malformed-path");
    }

    private static string NormalizeUserId(string? userId) => userId?.Trim() ?? string.Empty;
}
