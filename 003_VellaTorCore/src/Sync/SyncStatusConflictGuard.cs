/*
 * Works out how many conflicts still need a manual decision, and turns a verdict unverified while
 * any remain. Apply feeds its counts through DecisionsRequired and ranks local divergence against
 * the given cause.
 */
namespace VellaTor.Core.Sync;

public static class SyncStatusConflictGuard
{
    public static int DecisionsRequired(int conflicts, int savedCopies, int remoteDeleteDivergences = 0)
    {
        var conflictCount = Math.Max(0, conflicts);
        // Each saved copy settles one conflict, capped at the conflict count, so 5 conflicts and 7
        // copies leave 0, while 5 and 2 leave 3.
        var manualDecisions = conflictCount - Math.Clamp(savedCopies, 0, conflictCount);
        // The two counts are not added; the larger wins, so 3 divergences and 1 manual decision
        // give 3.
        return Math.Max(Math.Max(0, remoteDeleteDivergences), manualDecisions);
    }

    public static SyncStatusConflictVerdict Apply(
        int unresolvedConflicts,
        bool verified,
        SyncCause cause,
        int savedCopies = 0)
    {
        // Remote-delete divergences are not passed here, so only conflicts without saved copies
        // can fail the verdict.
        if (DecisionsRequired(unresolvedConflicts, savedCopies) == 0)
            return new SyncStatusConflictVerdict(verified, cause);

        return new SyncStatusConflictVerdict(
            false,
            SyncCausePriority.SelectPrimary(cause, SyncCause.LocalDivergence));
    }
}
