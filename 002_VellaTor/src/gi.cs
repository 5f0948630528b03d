/// <summary>
/// A response body of the legacy sync handlers (Program.LegacyDeleteAndRename), a machine-named anonymous shape:
/// its members (JSON status, completedAtUtc, uploadSessionsAborted, uploadSessionChunksDeleted, ackedCleanupInspected, ackedCleanupDeleted) are named from the values it carries, as the agent reads them
/// (status, version, renamedToRelativePath, results).
/// </summary>
internal sealed record gi<TStatus, TCompletedAtUtc, TUploadSessionsAborted, TUploadSessionChunksDeleted, TAckedCleanupInspected, TAckedCleanupDeleted>(TStatus Status, TCompletedAtUtc CompletedAtUtc, TUploadSessionsAborted UploadSessionsAborted, TUploadSessionChunksDeleted UploadSessionChunksDeleted, TAckedCleanupInspected AckedCleanupInspected, TAckedCleanupDeleted AckedCleanupDeleted);
