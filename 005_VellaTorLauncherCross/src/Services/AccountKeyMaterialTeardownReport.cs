namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What purging the previous account's key material from the launcher's data folder came to: the
/// items removed, the items that could not be removed (teardown reports them as residual), and the
/// items kept on purpose, when any were.
/// </summary>
internal sealed record AccountKeyMaterialTeardownReport(
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string>? Retained = null);
