using System.Collections.Generic;

namespace VellaTor.Core.Sync;

/// <summary>A folder that still has no resolvable local path(s) to serve.</summary>
public sealed record UnseededFolder(string FolderId, string LocalPath);

/// <summary>
/// Result of seeding the agent from persisted DB folders at agent start. Surfacing the
/// unseeded folders (rather than silently dropping them) lets the agent retry as more
/// folder.dat files appear and keeps those folders visible in logs (they otherwise look
/// like they vanished).
/// </summary>
public sealed record AgentStartSeedResult(int Started, IReadOnlyList<UnseededFolder> Unseeded);
