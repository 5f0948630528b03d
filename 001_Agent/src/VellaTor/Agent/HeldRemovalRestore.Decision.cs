using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The core's explicit decision for restoring a file/folder change that was
/// withheld in the QUARANTINE folder. <c>Restore</c> queues that change for the core
/// to download from the relay after the agent applies its normal safety checks.
///
/// A tracked row restores only when it has a recorded shared copy and nothing
/// occupies its path. A rename-source hold without a tracked row is refused.
/// A folder delete restores its tracked children that are missing on disk; with
/// none, an authoritative folder delete with no pending restore or unfinished hold
/// below it is cleared once the folder exists. Queue the full pull only after the
/// restore is authorized, so the pull cannot race ahead of the restore and lose it.
/// </summary>
internal static class HeldRemovalRestore
{
    internal const string RestoreQueued = "restore-queued";
    internal const string PathExists = "path-exists-here";
    internal const string NotARemoval = "not-a-held-removal";
    internal const string NothingSyncedHere = "nothing-synced-here";
    internal const string AuthorizationChanged = "restore-authorization-changed";

    /// <summary>
    /// The restore plan's existence probe. A path with no directory entry is
    /// reported absent, and a directory occupying the path is likewise left for
    /// the downloader to report. Any other refusal (permission, I/O) must fail
    /// safe: treating an unreadable path as "not on disk" would queue a pull that
    /// can only overwrite, so it is reported as present.
    /// </summary>
    internal static bool PathPresent(string fullPath)
    {
        try
        {
            return (File.GetAttributes(fullPath) & FileAttributes.Directory) == 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception exception)
        {
            Telemetry.CaptureNotice(
                $"held-restore existence probe uncertain: {exception.GetType().Name}",
                "agent.quarantine",
                "held-restore-exists-probe-uncertain",
                exception.GetType().Name);
            return true;
        }
    }

    /// <summary>
    /// A blank or whitespace-only hash counts as no shared copy, the same as a null state.
    /// </summary>
    internal static bool HasSharedCopy(LocalStateEntry? state)
        => !string.IsNullOrWhiteSpace(state?.LastSyncedHash);

    /// <summary>
    /// A rename-source hold allows restore only at its exact anchor path, while a delete hold also
    /// covers every path below the anchor folder. The trailing slash keeps "a/bc" from matching an
    /// anchor of "a/b".
    /// </summary>
    internal static bool AllowsExplicitRestoreAcrossRenameAbsence(
        HeldRestoreAuthorization? authorization)
        => authorization is not null && (
            (authorization.AnchorMutationKind == "remote-rename-source"
                && authorization.RelativePath == authorization.AnchorPath)
            || (authorization.AnchorMutationKind == "delete"
                && (authorization.RelativePath == authorization.AnchorPath
                    || authorization.RelativePath.StartsWith(
                        authorization.AnchorPath.TrimEnd('/') + "/",
                        StringComparison.Ordinal))));

    /// <summary>
    /// Keep the path absent only when the incoming change is not a delete and nothing is on disk. A
    /// rename-source absence yields only to an explicit rename-source restore, and a held mutation
    /// yields only to an explicit restore.
    /// </summary>
    internal static bool ShouldKeepAbsent(bool incomingDeleted, bool localPathExists,
        bool mutationHeld, bool renameSourceAbsence, bool explicitRestore,
        bool explicitRenameSourceRestore = false)
        => !incomingDeleted
            && !localPathExists
            && ((renameSourceAbsence && !explicitRenameSourceRestore)
                || (mutationHeld && !explicitRestore));

    /// <summary>
    /// Create one directory below the folder root.
    /// </summary>
    internal static void CreateDirectoryRooted(string folderRoot, string relativePath)
        => RootedInboundMutation.EnsureDirectory(folderRoot, relativePath, null);

    /// <summary>
    /// A missing creator, or an IO or access failure, reports false, so the caller refuses the
    /// restore instead of throwing.
    /// </summary>
    private static bool TryCreateDirectory(Action<string>? createDirectory, string relativePath)
    {
        if (createDirectory is null)
        {
            return false;
        }

        try
        {
            createDirectory(relativePath);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal static (PreservedLocalOutcome Outcome, string? Status) Restore(
        AuthorizationMutationQuarantineStore quarantine,
        string relativePath,
        Func<string, LocalStateEntry?> getState,
        Func<string, IReadOnlyList<LocalStateEntry>> trackedChildren,
        Func<string, bool> existsOnDisk,
        Func<string, bool> existsAsDirectory,
        HeldRemovalRestoreScope scope,
        int expectedEpoch,
        Action requestFullPull,
        CancellationToken cancellationToken,
        string? resultRequestId = null,
        Action<string>? createDirectory = null)
    {
        // The scope is rechecked before each phase and per child, so a superseded scope or a
        // cancelled token stops the restore before anything is authorized.
        scope.RequireCurrent(cancellationToken);
        // Both the root itself and any path that escapes the folder are refused before the
        // quarantine is read.
        if (SyncPathSafety.IsRootOrEscapes(scope.FolderRoot, relativePath)
            || !RelativeInboundPath.TryParse(relativePath, out _))
        {
            return (PreservedLocalOutcome.Refused, "path outside this folder");
        }

        AuthorizationQuarantineEntry? entry = quarantine.Get(relativePath);
        if (entry is null)
        {
            // Without a hold there is nothing to restore, so this is reported as no change rather
            // than as a refusal.
            return (PreservedLocalOutcome.NoChange, null);
        }
        if (!AuthorizationMutationQuarantineStore.IsRestorableHold(entry))
        {
            return (PreservedLocalOutcome.Refused, NotARemoval);
        }

        LocalStateEntry? state = getState(relativePath);
        var plan = new List<HeldRestoreTarget>();
        if (state is not null)
        {
            // A tracked row whose path is occupied is never overwritten by a pull.
            if (existsOnDisk(relativePath))
            {
                return (PreservedLocalOutcome.ResolutionChanged, PathExists);
            }

            if (!HasSharedCopy(state))
            {
                return (PreservedLocalOutcome.Refused, NothingSyncedHere);
            }
            plan.Add(new HeldRestoreTarget(relativePath, entry));
        }
        else
        {
            if (entry.MutationKind == "remote-rename-source")
            {
                return (PreservedLocalOutcome.Refused, NothingSyncedHere);
            }
            // A directory at the path is allowed, because its tracked children may still be
            // restored into it. Only a non-directory occupant blocks the restore.
            if (existsOnDisk(relativePath) && !existsAsDirectory(relativePath))
            {
                return (PreservedLocalOutcome.ResolutionChanged, PathExists);
            }
            string childPrefix = relativePath.TrimEnd('/') + "/";
            foreach (LocalStateEntry child in trackedChildren(childPrefix))
            {
                scope.RequireCurrent(cancellationToken);
                // Each child is re-filtered because the lookup result is not assumed to honor the
                // prefix. Folder markers, unsynced rows and children already on disk are skipped.
                if (child.RelativePath.StartsWith(childPrefix, StringComparison.Ordinal)
                    && RelativeInboundPath.TryParse(child.RelativePath, out _)
                    && !SyncPathSafety.IsRootOrEscapes(scope.FolderRoot, child.RelativePath)
                    && !child.RelativePath.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(child.LastSyncedHash)
                    && !existsOnDisk(child.RelativePath))
                {
                    AuthorizationQuarantineEntry? childEntry = quarantine.Get(child.RelativePath);
                    // A child joins the plan only if it has no hold of its own or a plain delete
                    // hold. Rename-linked holds are left to their own resolution.
                    if (childEntry is null || (childEntry.MutationKind == "delete"
                        && childEntry.RelatedPath is null))
                    {
                        plan.Add(new HeldRestoreTarget(child.RelativePath, childEntry));
                    }
                }
            }

            if (plan.Count == 0)
            {
                // With no children to restore, only a plain folder delete is cleared. Pending
                // restores or unfinished holds below it keep it held, so clearing it cannot lose
                // them.
                if (entry.MutationKind == "delete" && entry.RelatedPath is null
                    && !quarantine.HasPendingRestoreAnchoredAt(relativePath)
                    && !quarantine.HasUnfinishedHoldBelow(relativePath))
                {
                    if (existsAsDirectory(relativePath) || TryCreateDirectory(createDirectory, relativePath))
                    {
                        // The hold is cleared only once the folder exists on disk, so nothing is
                        // queued for download.
                        quarantine.ClearAfterAuthoritativeApply(entry);
                        return (PreservedLocalOutcome.NoChange, null);
                    }
                }
                return (PreservedLocalOutcome.Refused, NothingSyncedHere);
            }
        }

        scope.RequireCurrent(cancellationToken);

        // Authorization couples every restore target and the supervisor epoch
        // in one queue transaction.
        if (!quarantine.AuthorizeHeldRestore(entry, plan, scope, expectedEpoch, cancellationToken,
            resultRequestId))
        {
            // A false result means the hold, the plan or the epoch moved since planning, and
            // nothing was queued.
            return (PreservedLocalOutcome.ResolutionChanged, AuthorizationChanged);
        }

        scope.RequireCurrent(cancellationToken);
        // The pull is queued only after authorization, so it cannot run before the restore targets
        // are recorded.
        requestFullPull();
        return (PreservedLocalOutcome.Restored, RestoreQueued);
    }
}
