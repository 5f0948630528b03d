namespace VellaTor.Launcher.Cross;

/// <summary>
/// Last resting state the launcher showed for one folder (for example "no-longer-shared"), kept in the
/// settings file so the row can show it before the agent reports again.
/// </summary>
public sealed record FolderRestingStateCacheEntry(
    string FolderId,
    string State);
