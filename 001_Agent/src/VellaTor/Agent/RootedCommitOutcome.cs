namespace VellaTor.Agent;

/// <summary>
/// Result of a rooted commit: the candidate's hash, the preserved path and, when
/// present, the identity of the folder that owns the recovery.
/// </summary>
internal readonly record struct RootedCommitOutcome(
    string CandidateHash,
    string PreservedPath,
    RootedPathIdentity? RecoveryOwnerIdentity = null);
