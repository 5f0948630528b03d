/*
 * Sync conflict decisions; no member is zero, so default(SyncConflictDecision) matches no name.
 */
namespace VellaTor.Core.Conflicts;

public enum SyncConflictDecision
{
    ApplyRemote = 2,
    AlreadyApplied = 1,
    CreateConflictCopy = 3
}
