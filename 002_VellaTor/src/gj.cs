/// <summary>
/// A response body of the legacy sync handlers (Program.LegacyDeleteAndRename), a machine-named anonymous shape:
/// its members (JSON status, completedAtUtc, inspected, repaired) are named from the values it carries, as the agent reads them
/// (status, version, renamedToRelativePath, results).
/// </summary>
internal sealed record gj<TStatus, TCompletedAtUtc, TInspected, TRepaired>(TStatus Status, TCompletedAtUtc CompletedAtUtc, TInspected Inspected, TRepaired Repaired);
