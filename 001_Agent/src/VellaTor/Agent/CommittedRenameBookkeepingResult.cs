namespace VellaTor.Agent;

/// <summary>
/// Which rows a committed rename rewrote in the local state: the old path's row (recorded as a
/// tombstone) and the new path's row (given the renamed content). A row that had moved on since
/// the rename was observed is left alone and reported false.
/// </summary>
internal readonly record struct CommittedRenameBookkeepingResult(bool OldPathUpdated, bool NewPathUpdated);
