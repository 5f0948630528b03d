using System.IO;
using VellaTor.Core.Crypto;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Decides where the starter folder of the signed-in account goes, so that it
/// never lands on a folder whose on-disk folder id belongs to another
/// (previous) account. Such a folder is left where it is and the starter
/// folder moves to the next free "VellaTor (n)" path.
/// </summary>
internal static class StarterFolderPlacement
{
    internal const string ServiceDirectoryName = ".vellator";
    private const string BindingFileName = "folder-id";

    /// <summary>
    /// Ids of parked folders of other accounts, minus every id the current
    /// account holds (its current folders and its own parked bindings).
    /// </summary>
    public static IReadOnlySet<string> PreviousAccountFolderIds(
        IEnumerable<AccountFolderBinding> parked,
        string? currentUserId,
        IEnumerable<string> currentFolderIds)
    {
        var current = currentUserId?.Trim() ?? string.Empty;
        var bindings = AccountFolderBindingStore.Normalize(parked);
        var own = OwnIds(currentFolderIds);
        // Parked bindings of the current user add their ids to the excluded set, so a folder this
        // account parked is never reported as a previous account's folder. With no current user
        // nothing is added here.
        own.UnionWith(bindings.Where(b => current.Length > 0 && string.Equals(b.UserId, current, StringComparison.Ordinal)).Select(b => b.Folder.FolderId));
        // Ids held by the current account are removed even when another account's parked binding
        // also holds them.
        return bindings.Where(b => !string.Equals(b.UserId, current, StringComparison.Ordinal)).Select(b => b.Folder.FolderId).Where(id => !own.Contains(id)).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Every id a parked binding holds.</summary>
    public static IReadOnlySet<string> ParkedFolderIds(IEnumerable<AccountFolderBinding> parked) => AccountFolderBindingStore.Normalize(parked).Select(b => b.Folder.FolderId).ToHashSet(StringComparer.Ordinal);

    /// <summary>The ids of other accounts' parked bindings, regardless of the current session's folders (unlike <see cref="PreviousAccountFolderIds"/>).</summary>
    public static IReadOnlySet<string> OtherAccountsParkedFolderIds(IEnumerable<AccountFolderBinding> parked, string? currentUserId)
    {
        var current = currentUserId?.Trim() ?? string.Empty;
        return AccountFolderBindingStore.Normalize(parked).Where(b => !string.Equals(b.UserId, current, StringComparison.Ordinal)).Select(b => b.Folder.FolderId).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// The previous account's folder a destination is or overlaps: the path
    /// itself when it holds such a folder and is not a live folder, otherwise
    /// an overlapping parked folder that still holds its id. Null when the
    /// destination is clear.
    /// </summary>
    public static string? PreviousAccountFolderAround(string path, IEnumerable<AccountFolderBinding> parked, IReadOnlySet<string> previousAccountFolderIds, string? takingFolderId = null, IEnumerable<string>? livePaths = null)
    {
        if (previousAccountFolderIds.Count == 0 || string.IsNullOrWhiteSpace(path)) return null;
        var live = livePaths?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList() ?? [];
        // A destination that is itself a live folder is not reported, even when its on-disk id
        // matches a previous account.
        if (!live.Any(p => SamePath(p, path))
            && HoldsPreviousAccountsFolder(path, previousAccountFolderIds, out _, takingFolderId))
            return path;
        // Only parked folders that overlap the destination, are not live, and still hold their
        // parked id on disk are reported; the first such path wins.
        foreach (var binding in AccountFolderBindingStore.Normalize(parked))
        {
            var parkedPath = binding.Folder.LocalPath;
            // A live folder at the parked path is not a previous account's folder.
            if (previousAccountFolderIds.Contains(binding.Folder.FolderId)
                && !live.Any(p => SamePath(p, parkedPath))
                && SyncRootOverlapPolicy.FindConflict(path, [parkedPath]) is not null
                && HoldsPreviousAccountsFolder(parkedPath, previousAccountFolderIds, out _, takingFolderId))
                return parkedPath;
        }
        return null;
    }

    /// <summary>
    /// The folder a new starter lands in: <paramref name="defaultPath"/> unless
    /// it holds a previous account's folder (other than
    /// <paramref name="takingFolderId"/>), in which case the next unique path
    /// that is missing or empty is used and the default path is reported as
    /// left behind.
    /// </summary>
    public static StarterFolderPlacement.Placement Resolve(
        string defaultPath,
        IReadOnlySet<string> previousAccountFolderIds,
        string? takingFolderId = null)
    {
        // The taking folder's own id does not force a move, so a folder being taken over can stay
        // at the default path.
        var relocate = HoldsPreviousAccountsFolder(defaultPath, previousAccountFolderIds, out var foreignFolderId, takingFolderId);
        return relocate
            ? new(FolderPath: LauncherHelpers.GetUniqueFolderPath(defaultPath, candidate => !IsFreshPath(candidate)), LeftBehindPath: defaultPath, LeftBehindFolderId: foreignFolderId)
            : new(FolderPath: defaultPath, LeftBehindPath: null, LeftBehindFolderId: null);
    }

    /// <summary>
    /// Starter folder destination for a verified account. Tries the default
    /// path, then "(2)", "(3)", ... and skips rejected paths, paths that
    /// overlap another account's folder, hold a previous account's folder id,
    /// are links or files, or overlap one of the account's own folders
    /// elsewhere.
    /// </summary>
    /// <remarks>
    /// A candidate that is not one of the account's own folders is used when it
    /// is missing or empty for a starter. Otherwise it is resumed in place only
    /// when <paramref name="allowOwnedResume"/> is set, its on-disk folder id is
    /// the account's own binding at that path, and its directory identity reads
    /// the same twice.
    /// </remarks>
    public static StarterFolderPlacement.Placement ResolveStarter(
        string defaultPath,
        string? currentUserId,
        IEnumerable<AccountFolderBinding> parked,
        IReadOnlySet<string> previousAccountFolderIds,
        IReadOnlySet<string>? rejectedPaths = null,
        bool allowOwnedResume = true)
    {
        // A blank or whitespace user id is treated like no user, so the starter cannot be placed
        // for an unverified session.
        var current = currentUserId?.Trim() ?? string.Empty;
        if (current.Length == 0) throw new StarterFolderPlacementException(StarterFolderPlacementFailureReason.UnverifiedOwner, "The starter folder requires a verified account.");
        var bindings = AccountFolderBindingStore.Normalize(parked);
        var foreignLivePaths = bindings.Where(b => !string.Equals(b.UserId, current, StringComparison.Ordinal)).Select(b => b.Folder.LocalPath).ToList();
        // Own paths stay in the loop: a candidate equal to one of them skips the fresh-path branch
        // and can only be resumed, never treated as a new starter.
        var ownPaths = bindings.Where(b => b.UserId == current).Select(b => b.Folder.LocalPath).ToList();
        var ownIds = bindings.Where(b => current.Length > 0 && string.Equals(b.UserId, current, StringComparison.Ordinal)).Select(b => b.Folder.FolderId).ToHashSet(StringComparer.Ordinal);
        // The default path is checked once before the loop so a relocation is reported even when
        // the loop settles on a later "(n)" candidate; with no foreign id on disk nothing is
        // reported.
        HoldsPreviousAccountsFolder(defaultPath, previousAccountFolderIds, out var earlyForeignFolderId);
        var earlyRelocate = earlyForeignFolderId is not null ? defaultPath : null;
        // Candidates run from the default path through "(999)"; when all of them are skipped the
        // call throws NoDestination instead of returning a path.
        for (var number = 1; number < 1000; number++)
        {
            var candidate = number == 1 ? defaultPath : $"{defaultPath} ({number})";
            if (rejectedPaths is not null && rejectedPaths.Any(p => SamePath(p, candidate))) continue;
            if (SyncRootOverlapPolicy.FindConflict(candidate, foreignLivePaths) is not null) continue;
            if (HoldsPreviousAccountsFolder(candidate, previousAccountFolderIds, out _)) continue;
            if (StarterFolderDestination.IsLink(candidate) || File.Exists(candidate)) continue;
            // An own folder elsewhere that contains or sits inside the candidate would give two
            // overlapping sync roots, so the candidate is skipped; an exact match is allowed and
            // falls through to the resume check.
            if (ownPaths.Any(root => !SamePath(root, candidate) && SyncRootOverlapPolicy.FindConflict(candidate, [root]) is not null)) continue;
            if (!ownPaths.Any(path => SamePath(path, candidate)))
            {
                // A missing directory is created later, so it counts as free; an existing one must
                // pass the starter emptiness rule for this user.
                if (!Directory.Exists(candidate) || StarterFolderDestination.IsEmptyForStarter(candidate, current))
                    return new(FolderPath: candidate, LeftBehindPath: earlyRelocate, LeftBehindFolderId: earlyForeignFolderId, OwnerUserId: current);
            }
            // Resume only the account's own bound folder, and only while its directory identity stays the same.
            var identity = new RenameFileIdentityProvider().Read(candidate, true);
            var id = ReadBinding(candidate);
            if (allowOwnedResume
                && identity is not null
                && id is not null
                && ownIds.Contains(id)
                && bindings.Any(b => b.UserId == current && b.Folder.FolderId == id && SamePath(b.Folder.LocalPath, candidate))
                && identity == new RenameFileIdentityProvider().Read(candidate, true))
                return new(FolderPath: candidate, LeftBehindPath: earlyRelocate, LeftBehindFolderId: earlyForeignFolderId, ResumesOwnFolder: true, OwnerUserId: current, ExpectedOwnedFolderId: id, ExpectedDirectoryIdentity: identity);
        }
        throw new StarterFolderPlacementException(StarterFolderPlacementFailureReason.NoDestination, "No private starter folder destination is available. Choose a folder explicitly.");
    }

    /// <summary>Paths of other accounts' parked folders that still hold their id on disk, are not on screen and are not the signed-in account's own folder.</summary>
    public static IReadOnlyList<string> LeftBehindFolders(IEnumerable<AccountFolderBinding> parked, string? currentUserId, IReadOnlyList<FolderEntry> folders)
    {
        if (string.IsNullOrWhiteSpace(currentUserId)) return [];
        var bindings = AccountFolderBindingStore.Normalize(parked);
        // Only other accounts' parked ids count here, whatever folders the session currently has
        // open.
        var parkedIds = OtherAccountsParkedFolderIds(bindings, currentUserId);
        if (parkedIds.Count == 0) return [];
        var ghosts = new List<string>();
        var current = currentUserId.Trim();
        foreach (var binding in bindings)
        {
            var path = binding.Folder.LocalPath;
            // Each path is listed once, even when several parked bindings point at it or spell it
            // differently.
            if (binding.UserId != current
                && parkedIds.Contains(binding.Folder.FolderId)
                // The on-disk id already names one of the signed-in account's own bindings at that path.
                && !OwnBindingHoldsOnDiskId(bindings, current, path)
                && !folders.Any(f => SamePath(f.LocalPath, path))
                && !ghosts.Any(p => SamePath(p, path))
                && HoldsPreviousAccountsFolder(path, parkedIds, out _))
                ghosts.Add(path);
        }
        return ghosts;
    }

    private static bool OwnBindingHoldsOnDiskId(IReadOnlyList<AccountFolderBinding> bindings, string current, string path)
    {
        // The on-disk id and the stored id are both trimmed before the comparison.
        var onDisk = ReadBinding(path);
        return onDisk is not null && bindings.Any(b => b.UserId == current && SamePath(b.Folder.LocalPath, path) && string.Equals(b.Folder.FolderId?.Trim(), onDisk.Trim(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Whether the folder at <paramref name="path"/> holds one of
    /// <paramref name="previousAccountFolderIds"/> on disk. A folder id equal
    /// to <paramref name="takingFolderId"/> does not count.
    /// </summary>
    public static bool HoldsPreviousAccountsFolder(string path, IReadOnlySet<string> previousAccountFolderIds, out string? foreignFolderId, string? takingFolderId = null)
    {
        foreignFolderId = null;
        if (previousAccountFolderIds.Count == 0 || string.IsNullOrWhiteSpace(path)) return false;
        var onDisk = ReadBinding(path);
        // Ids are compared byte for byte.
        if (onDisk is null || !previousAccountFolderIds.Contains(onDisk) || string.Equals(onDisk, takingFolderId?.Trim(), StringComparison.Ordinal)) return false;
        foreignFolderId = onDisk;
        return true;
    }

    public static string? ReadBinding(string path)
    {
        try
        {
            // The id file is read only inside an existing directory; blank content counts as no
            // binding, and surrounding whitespace is removed.
            return Directory.Exists(path) && FolderSessionPathSafety.TryReadTextFile(Path.Combine(path, ServiceDirectoryName, BindingFileName), out var raw) && !string.IsNullOrWhiteSpace(raw)
                ? raw.Trim()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsFreshPath(string path)
    {
        // A file is never a usable folder; a directory counts only when empty.
        if (File.Exists(path)) return false;
        if (!Directory.Exists(path)) return true;
        try
        {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A directory that cannot be listed is treated as occupied, so it is never chosen.
            return false;
        }
    }

    private static HashSet<string> OwnIds(IEnumerable<string> ids) => ids.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToHashSet(StringComparer.Ordinal);

    /// <summary>One folder per path: different casings / trailing-separator spellings of the same path compare equal, case-sensitively on Linux only.</summary>
    internal static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        // Paths compare case-sensitively on Linux only, since other platforms usually have
        // case-insensitive file systems.
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        try
        {
            // Full paths are compared after trimming a trailing separator, so "C:\\a\\" and
            // "C:\\a" count as the same folder.
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.Trim())), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.Trim())), comparison);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be made absolute falls back to a trimmed text comparison.
            return string.Equals(a.Trim(), b.Trim(), comparison);
        }
    }

    /// <summary>The chosen starter folder, the previous account's folder it moved away from (if any), and what a resume expects to find there.</summary>
    internal sealed record Placement(string FolderPath, string? LeftBehindPath, string? LeftBehindFolderId, bool ResumesOwnFolder = false, string? OwnerUserId = null, string? ExpectedOwnedFolderId = null, string? ExpectedDirectoryIdentity = null)
    {
        /// <summary>Whether the starter folder moved away from a previous account's folder.</summary>
        public bool Relocated => LeftBehindPath is not null;
    }
}

/// <summary>
/// Re-saves the stored key of every current folder before the agent binds it.
/// </summary>
internal static class StartupFolderKeyHandoffPreparation
{
    /// <summary>
    /// For every folder with an id whose binding is current: reads its key and
    /// writes it back when found; any other read state goes to
    /// <paramref name="deferred"/>, exceptions to <paramref name="failed"/>.
    /// Stops as soon as <paramref name="current"/> turns false.
    /// </summary>
    internal static void Prepare(
        IReadOnlyList<FolderEntry> folders,
        Func<bool> current,
        Func<FolderEntry, bool> bindingCurrent,
        Func<string, SecureStoreRead<FolderKey>> read,
        Action<string, FolderKey> write,
        Action<SecureStoreState> deferred,
        Action<Exception> failed)
    {
        foreach (var folder in folders)
        {
            // The caller's session may end between folders; once it does, the remaining folders
            // are left unprocessed.
            if (!current())
                return;
            // Folders with no id or a binding that is no longer current are skipped without
            // reading their key.
            if (string.IsNullOrWhiteSpace(folder.FolderId) || !bindingCurrent(folder)) continue;
            try
            {
                var sideways = read(folder.FolderId);
                // The read may outlast a close or restart: check again before writing.
                if (!current())
                    return;
                if (!bindingCurrent(folder)) continue;
                // Any state other than Found, such as missing or locked, is reported and the key
                // is left unwritten.
                if (sideways.State != SecureStoreState.Found)
                {
                    deferred(sideways.State);
                    continue;
                }
                // Session and binding are checked once more right before the write, so a key is
                // not written for a session that has ended.
                if (!current() || !bindingCurrent(folder))
                    return;
                write(folder.FolderId, sideways.Value);
            }
            catch (Exception e)
            {
                // A failure on one folder is reported and the loop moves on to the next folder.
                failed(e);
            }
        }
    }
}

/// <summary>
/// The result of reading the current account's folder session file.
/// </summary>
internal sealed record StartupFolderSessionRead(
    AgentAuthSessionFile Session,
    AgentAuthSessionFile? Written,
    bool Rejoin);
