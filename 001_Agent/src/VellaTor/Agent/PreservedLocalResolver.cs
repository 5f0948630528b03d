using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// Resolves a user-driven or Desktop-requested preserved-local resolution for one folder item: either
/// accept the conflicting deletion (recoverable trash capture, then removal of the unchanged file, then
/// clearing the local record) or keep the file and clear the flag so the scanner re-uploads it as an
/// ordinary create/update on its next pass. The trash capture must succeed before the on-device file
/// removal, and the keep path only reports success once the cleared record is durably present.
/// </summary>
internal sealed class PreservedLocalResolver
{
    private readonly string _folderRoot;
    private readonly IPreservedLocalStateStore _stateStore;
    private readonly LocalTrashStore _trash;
    private readonly Func<string, Task<string?>> _computeHash;
    private readonly Action<string> _evictKnownHash;
    private readonly Func<bool> _requestRescan;

    public PreservedLocalResolver(
        string folderRoot,
        IPreservedLocalStateStore stateStore,
        LocalTrashStore trash,
        Func<string, Task<string?>> computeHash,
        Action<string> evictKnownHash,
        Func<bool> requestRescan)
    {
        _folderRoot = folderRoot;
        _stateStore = stateStore;
        _trash = trash;
        _computeHash = computeHash;
        _evictKnownHash = evictKnownHash;
        _requestRescan = requestRescan;
    }

    /// <summary>Resolves a user-relative path strictly inside the folder root, or false with the refusal reason.</summary>
    public bool TryResolveFullPath(string relativePath, out string fullPath, out string? failureDetail)
    {
        fullPath = string.Empty;
        failureDetail = null;
        if (!PreservedLocalResolution.IsSafeRelativePath(relativePath))
        {
            failureDetail = "path escapes the folder root";
            return false;
        }

        var rootFull = Path.GetFullPath(_folderRoot);
        // The trailing separator stops a sibling such as root-other from passing the prefix test
        // against root.
        var root = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(rootFull, relativePath));
        // Windows and macOS file systems usually ignore case, so a case-only difference in the
        // path must not count as escaping.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Checked again after full normalisation because a relative path with dot segments or a
        // rooted part can land outside the root.
        if (!candidate.StartsWith(root, comparison))
        {
            failureDetail = "path escapes the folder root";
            return false;
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>Classifies the requested resolution against the current file and state, then applies it.</summary>
    public async Task<(PreservedLocalOutcome Outcome, string? Failure)> ResolveAsync(
        string relativePath,
        string fullPath,
        PreservedLocalAction action,
        CancellationToken cancellationToken)
    {
        var state = _stateStore.Get(relativePath);
        var fileExists = File.Exists(fullPath);
        // The hash is taken before classifying so a file edited since the conflict was recorded
        // classifies as Modified.
        var currentHash = fileExists ? await _computeHash(fullPath) : null;

        var outcome = PreservedLocalResolution.Classify(
            state is not null,
            state?.PreservedLocal == true,
            fileExists,
            state?.LastSyncedHash,
            currentHash,
            action);

        if (outcome != PreservedLocalOutcome.Applied)
        {
            return (outcome, outcome == PreservedLocalOutcome.Modified
                ? "the file changed since this conflict was recorded; re-audit and choose again"
                : null);
        }

        // Without a state record the version falls back to 0.
        var version = state?.Version ?? 0;
        if (action == PreservedLocalAction.AcceptRemoteDelete)
        {
            return await AcceptDeleteAsync(relativePath, fullPath, version, fileExists, currentHash, cancellationToken);
        }

        return KeepAndRepublish(relativePath, fullPath, version);
    }

    /// <summary>
    /// Recoverable trash capture first (refusal of the capture refuses the accept action), then the
    /// file is removed only if its bytes are still unchanged; only then is the preserved-conflict
    /// state cleared.
    /// </summary>
    private async Task<(PreservedLocalOutcome Outcome, string? Failure)> AcceptDeleteAsync(
        string relativePath,
        string fullPath,
        int version,
        bool fileExists,
        string? expectedHash,
        CancellationToken cancellationToken)
    {
        if (fileExists)
        {
            var trashed = await _trash.CaptureFileAsync(
                fullPath,
                relativePath,
                version,
                TrashReason.RemoteDelete,
                "preserved-local-accept-delete",
                cancellationToken);
            // The trash copy must exist before anything is deleted; without a trash id the file is
            // left in place.
            if (!PreservedLocalResolution.MayDeleteAfterTrashCapture(trashed?.Id))
            {
                return (
                    PreservedLocalOutcome.CaptureFailed,
                    "could not put a recoverable copy in the trash, so the file was left untouched");
            }

            Console.WriteLine($"[sync][IMPORTANT][TRASH] reason=remote-delete path={LogValue.Escape(relativePath)} trashId={trashed!.Id}");
            // A missing expected hash means the bytes cannot be confirmed unchanged, so the file
            // is not removed.
            var removed = !string.IsNullOrWhiteSpace(expectedHash)
                && await RemoteDeleteCommitGuard.TryDeleteIfUnchangedAsync(
                    _folderRoot,
                    relativePath,
                    expectedHash,
                    version,
                    _trash,
                    cancellationToken,
                    TrashReason.RemoteDelete);
            if (!removed)
            {
                return (
                    PreservedLocalOutcome.Modified,
                    "the file changed while its recoverable copy was being prepared; re-audit and choose again");
            }

            // A later file at this path must compute its own hash, not reuse the removed file's.
            _evictKnownHash(fullPath);
        }

        // The record is cleared only after removal succeeded, or straight away when no file
        // existed.
        _stateStore.Upsert(relativePath, version, null, null, null, false);
        return (PreservedLocalOutcome.Applied, null);
    }

    /// <summary>
    /// Keep: clear the flag and the last synced hash so the scanner sees the existing file as an
    /// ordinary upload, confirm the cleared record reads back, then request a rescan; when the rescan
    /// request cannot be recorded, the periodic scan still picks the file up.
    /// </summary>
    private (PreservedLocalOutcome Outcome, string? Failure) KeepAndRepublish(string relativePath, string fullPath, int version)
    {
        // Clearing the last synced hash is what makes the scanner treat the file as a new upload
        // rather than already synced.
        _stateStore.Upsert(relativePath, version, null, null, null, false);
        // The scanner must hash the kept file afresh rather than reuse a known hash.
        _evictKnownHash(fullPath);
        var state = _stateStore.Get(relativePath);
        // The cleared record is read back; success needs it present, unflagged and without a
        // synced hash.
        if (!PreservedLocalResolution.MayClearPreservedFlagAfterRepublish(state is not null && !state.PreservedLocal && state.LastSyncedHash == null))
        {
            return (
                PreservedLocalOutcome.CaptureFailed,
                "the re-upload could not be recorded durably, so the file is still marked as a conflict");
        }

        // A failed rescan request is only logged; the outcome is still Applied because the
        // periodic scan picks the file up.
        if (!_requestRescan())
        {
            Console.WriteLine(
                $"[sync] preserved-local keep: rescan marker not written for '{LogValue.Escape(relativePath)}'; the next periodic scan will still re-upload it");
        }

        return (PreservedLocalOutcome.Applied, null);
    }
}
