/// <summary>
/// A response body of the legacy sync handlers (Program.LegacyDeleteAndRename), a machine-named anonymous shape:
/// its members (JSON status, source, oldRelativePath, renamedToRelativePath, version, auditId) are named from the values it carries, as the agent reads them
/// (status, version, renamedToRelativePath, results).
/// </summary>
internal sealed record gg<TStatus, TSource, TOldRelativePath, TRenamedToRelativePath, TVersion, TAuditId>(TStatus Status, TSource Source, TOldRelativePath OldRelativePath, TRenamedToRelativePath RenamedToRelativePath, TVersion Version, TAuditId AuditId);
