/*
 * Declares two immutable positional records carrying rename intent data and path identity
 * checkpoints, with equality based on all their field values.
 */
namespace VellaTor.Agent;

/// <summary>
/// The last four parameters default to false or zero, so callers may omit them.
/// </summary>
internal sealed record RenameIntent(
    long Id,
    long? ParentId,
    string OldPath,
    string NewPath,
    bool Directory,
    string Cursor,
    int SourceVersion,
    string SourceHash,
    string FileIdentity,
    int AuthorizationEpoch,
    bool Authorized,
    string Origin,
    long CreatedTicks,
    long DeadlineTicks,
    string Outcome,
    bool Attempted,
    long RetryAtTicks,
    bool FenceReleased = false,
    long OnlineDeadlineTicks = 0,
    long HoldUntilTicks = 0,
    long CompletedTicks = 0);

/// <summary>
/// ObservedIntentId is zero unless a caller supplies it.
/// </summary>
internal sealed record RenameIdentityCheckpoint(string Path, string Identity, string RootIdentity, int Version, string Hash, int AuthorizationEpoch, long ObservedIntentId = 0);
