/// <summary>
/// A response body of the legacy sync handlers (Program.LegacyDeleteAndRename), a machine-named anonymous shape:
/// its members (JSON status, relativePath) are named from the values it carries, as the agent reads them
/// (status, version, renamedToRelativePath, results).
/// </summary>
internal sealed record fw<TStatus, TRelativePath>(TStatus Status, TRelativePath RelativePath);
