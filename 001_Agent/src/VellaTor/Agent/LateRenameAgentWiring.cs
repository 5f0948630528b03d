using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>Agent-only dependency wiring for <see cref="LateRenameConvergence"/>.</summary>
internal static class LateRenameAgentWiring
{
    /// <summary>
    /// Long enough for FSEvents to report the convergence lane's deliberately delayed old-name
    /// move after it has completed, without needing delicate double registration or platform
    /// timestamp arithmetic.
    /// </summary>
    internal static readonly TimeSpan OwnMoveWatcherSuppression = TimeSpan.FromSeconds(3);

    internal static LateRenameConvergence Create(string folderPath, string databasePath,
        string scope, Func<string, LocalStateEntry?> state, Func<string, bool> usable,
        Func<string, CancellationToken, Task<string>> hash,
        InboundMoveSuppressionRegistry? moves, string serviceRoot,
        Action<string, DateTimeOffset> suppressWatcher) => new(
        folderPath, databasePath, scope, state, usable, hash,
        AgentReaderMode.QuarantineRemoteRenameSource,
        moves)
    {
        // Called only after the retained source paired with its applied rename and the
        // authorization-scope compare-and-set cleared together.
        ReleaseHold = ReleaseRemoteRenameSourceHold,
        KeptBoth = (source, destination) => RemoteRenameKeptBothListing.Record(serviceRoot,
            new RemoteRenameKeptBothEntry(source, destination, DateTimeOffset.UtcNow)),
        Listed = (entry, mayWait) => RenamePreservedCopiesListing.Record(serviceRoot, entry,
            mayWait),
        BeforeMove = (from, to) =>
        {
            // Both names share one deadline, three seconds after the move starts.
            var until = DateTimeOffset.UtcNow + OwnMoveWatcherSuppression;
            suppressWatcher(from, until);
            suppressWatcher(to, until);
        },
    };

    internal enum WatcherDeleteAdmission
    {
        OwnMove,
        Unreconciled,
        Proceed,
        /// <summary>The name the watcher handlers use for <see cref="OwnMove" />: the delete is consumed.</summary>
        Suppressed = OwnMove,
    }

    /// <summary>A watcher delete is ok to act on only once its authorization is reconciled.
    /// Without that an unreconciled grant lets a local delete propagate; the late-rename lane
    /// converts it into the unsafe quarantine row and a later reset deletes the local copy.
    /// The lane deletes the old name itself as part of converging a rename; that move
    /// echoes back as a watcher delete, acting on which would undo it.</summary>
    internal static WatcherDeleteAdmission AdmitWatcherDelete(LateRenameConvergence convergence,
        string fullPath, string relativePath, LocalMutationAuthorizationObservation authorization)
    {
        // The lane's own old-name move is consumed here first, so it is never treated as a user
        // delete even when unauthorized.
        if (convergence.ConsumeOwnMoveDelete(fullPath))
        {
            Console.WriteLine("[sync] Watcher delete ignored: the late-rename lane moved this old name to the recovery folder.");
            return WatcherDeleteAdmission.OwnMove;
        }

        // An unauthorized delete proceeds only if it was recorded in quarantine; otherwise it
        // stays unreconciled.
        return authorization.Authorized || AgentReaderMode.QuarantineObservedMutation(
            relativePath, "delete", authorization)
            ? WatcherDeleteAdmission.Proceed
            : WatcherDeleteAdmission.Unreconciled;
    }

    /// <summary>
    /// Publication is the per-row fence: drain-order release was what cleared the hold of an
    /// UNRELATED later row on the same source. A pre-repair hold whose source is gone means the
    /// windows copy was deleted; its destination was already preserved. Resolve as absent.
    /// </summary>
    internal static bool ReleaseRemoteRenameSourceHold(string source, string destination)
    {
        var quarantine = AgentReaderMode.GetMutationQuarantine(source);
        // The hold is cleared only when the quarantine row is a remote-rename-source row whose
        // related path equals this destination after normalizing separators and trimming slashes;
        // a hold for another destination on the same source stays.
        return quarantine is { MutationKind: "remote-rename-source" } && string.Equals(
                quarantine.RelatedPath, destination.Replace('\\', '/').Trim('/'),
                StringComparison.Ordinal) &&
            AgentReaderMode.ClearMutationAfterAuthoritativeApply(quarantine);
    }

    /// <summary>
    /// Complete a move whose drain's delete has since gone stale, running each the way a sweep
    /// does so a first drain attempt is not taken for the next owner's: its own per-path token
    /// must be free. The destination is locked too because the resume routes its marker there;
    /// the fixed lock order makes the pair deadlock-free against a crossing pair.
    /// </summary>
    internal static async Task SweepInterruptedSupersededMovesAsync(
        LateRenameConvergence convergence, PathLockRegistry pathLocks, string folderPath,
        CancellationToken token)
    {
        foreach (var (moveKey, oldName, newName) in convergence.InterruptedSupersededMoves())
        {
            var source = Path.GetFullPath(Path.Combine(folderPath,
                oldName.Replace('/', Path.DirectorySeparatorChar)));
            var target = Path.GetFullPath(Path.Combine(folderPath,
                newName.Replace('/', Path.DirectorySeparatorChar)));
            // Moves touching a profile-reserved path on either side are skipped and stay pending.
            if (ProfileSyncExclusion.Current.TryGetReason(source, folderPath, out _) ||
                ProfileSyncExclusion.Current.TryGetReason(target, folderPath, out _))
                continue;
            // Locks are taken in case-insensitive ordinal order, so two sweeps over a crossing
            // pair acquire them in the same order.
            var (first, second) = string.Compare(source, target, StringComparison.OrdinalIgnoreCase) <= 0
                ? (source, target)
                : (target, source);
            using var primaryLock = await pathLocks.AcquireAsync(first, token).ConfigureAwait(false);
            using IDisposable? secondaryLock = string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
                ? null
                : await pathLocks.AcquireAsync(second, token).ConfigureAwait(false);
            await convergence.RecoverSupersededAsync(moveKey, token).ConfigureAwait(false);
        }
        // The sweep ran after the workers accepted their first listing batch. A listing
        // that existed while a worker was still bootstrapping, or could not win its
        // recovery folder's lock a moment ago, is retried here so it reaches the OS
        // sidebar as part of this same pass (and the periodic tick after it).
        convergence.RetryPendingListings();
    }

    /// <summary>The reset's only store action. The provenance store belongs to THIS Documents
    /// folder; left behind, resolving "old" later overlays its meaning with whatever the next
    /// tree at that path holds, and a lost-side rename there is reverted by an innocent move.
    /// Caller must hold the convergence worker's gate so a run cannot write between the two.</summary>
    internal static void ForgetAfterFolderReset(LocalStateStore stateStore, long resetEpoch,
        LateRenameConvergence convergence)
    {
        // The store is cleared before the provenance so both are emptied under the same gate held
        // by the caller.
        stateStore.ClearForReset(resetEpoch);
        convergence.ClearProvenance();
    }
}
