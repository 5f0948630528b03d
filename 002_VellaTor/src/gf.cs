/// <summary>
/// A response body of the legacy sync handlers (Program.LegacyDeleteAndRename), a machine-named anonymous shape:
/// its members (JSON status, source, relativePath, isPrefix, auditId) are named from the values it carries, as the agent reads them
/// (status, version, renamedToRelativePath, results).
/// </summary>
internal sealed record gf<TStatus, TSource, TRelativePath, TIsPrefix, TAuditId>(TStatus Status, TSource Source, TRelativePath RelativePath, TIsPrefix IsPrefix, TAuditId AuditId);
